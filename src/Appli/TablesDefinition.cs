/*
 * Builds the empty in-memory table schemas the application fills and binds to: each static method
 * returns a new DataTable with a fixed name and column list and no rows. Columns given only a name
 * are typed as string by DataColumnCollection.Add, the others take the listed type, and the
 * listing order sets the column ordinals. Every call creates a fresh instance, so a caller can add
 * rows or columns without affecting any other caller. Several tables reuse the same column names,
 * so values can be moved between them by name, and only GetTableStructure sets a primary key.
 */
using System;
using System.Data;

namespace PridaRen.Appli;
public static class TablesDefinition
{
	#region Tables Utilisées 
	/// <summary>
	/// Produces the same table name and columns, in the same order, as GetActionListDatatable, so a
	/// change to one schema has to be repeated in the other to keep the two interchangeable.
	/// </summary>
	public static DataTable GetActionListDt() => new DataTable("actionlist") { Columns = { "ACTION", "CONDITION", "PARAMETERS", "__DynamicOrder", { "INACTIF", typeof(bool) }, "ID" } };
	/// <summary>
	/// ID is a Guid, and the weekday flags, HEURE and the two dates are typed, so on a new row they
	/// hold DBNull until set rather than false or a default date; TYPE_FREQUENCE stays a string.
	/// </summary>
	public static DataTable GetProgAction() => new DataTable("ProgAction") { Columns = { { "ID", typeof(Guid) }, { "LUNDI", typeof(bool) }, { "MARDI", typeof(bool) }, { "MERCREDI", typeof(bool) }, { "JEUDI", typeof(bool) }, { "VENDREDI", typeof(bool) }, { "SAMEDI", typeof(bool) }, { "DIMANCHE", typeof(bool) }, "TYPE_FREQUENCE", { "FREQUENCE", typeof(int) }, { "HEURE", typeof(DateTime) }, { "DATE_APPLICATION", typeof(DateTime) }, { "DATE_EXPIRATION", typeof(DateTime) }} };
	/// <summary>
	/// Every column of GetMailParams, and every MAIL_ and ACCUSE_ column of GetXlsFusionParams,
	/// appears here with the same name and type, so mail settings can be copied across by column
	/// name. GELEE and HAUTEUR_LIGNE are int, so assigning non-numeric text to them throws.
	/// </summary>
	public static DataTable GetQueryParams() => new DataTable("query") { Columns = { "TITLE", "SQL", { "PARALLEL", typeof(bool) },
			"TYPE","FILENAME","FILE_ENCODING", { "FILE_HEADER", typeof(bool) }, { "FILE_APPEND", typeof(bool) },
			"FILE_SEPARATOR","FILE_ROOTXML","FILE_CHILDXML", { "FILE_WITHSCHEMA", typeof(bool) }, { "FILE_OPEN", typeof(bool) }, { "MAIL_DIRECTSEND", typeof(bool) },
			{ "MAIL_DISPATCH", typeof(bool) }, "MAIL_AD","MAIL_CC","MAIL_CCI",
			"MAIL_SUBJECT","MAIL_BODY", { "SECONDPANEL", typeof(bool) }, { "TEXTBRUT", typeof(bool) }, "MAIL_FROM", "DOC", { "SANS_TOTAL", typeof(bool) },
			"TC_COLONNES","TC_VALEURS", { "TC_TOTAL_LIGNE", typeof(bool) }, { "HAUTEUR_LIGNE", typeof(int) }, { "ACCUSE_RECEPTION_MAIL", typeof(bool) },
			{ "ACCUSE_LECTURE_MAIL", typeof(bool) },"IMPORTANCE_MAIL", { "GELEE", typeof(int) } } };
	public static DataTable GetActionIA() => new DataTable("IA") { Columns = { "IA", "API_KEY", "PROMPT", "PROC" } };
	/// <summary>
	/// Only CONFIRM and SUBMENU are bool and ICON holds raw bytes; HIDDEN and DEMARRAGE_AUTO are
	/// plain strings here, so they hold whatever text is stored rather than a typed flag.
	/// </summary>
	public static DataTable GetActionParams() => new DataTable("actionparams") { Columns = { "TITLE", "HELP", { "CONFIRM", typeof(bool) }, "HIDDEN", "SHORTCUT", { "ICON", typeof(byte[]) }, "BACKCOLOR", "FORECOLOR", { "SUBMENU", typeof(bool) }, "DEMARRAGE_AUTO", "ID" } };
	public static DataTable GetActionListDatatable()
	{ return new DataTable("actionlist") {
		Columns =
		{ "ACTION", "CONDITION", "PARAMETERS", "__DynamicOrder", { "INACTIF", typeof(bool) }, "ID"
		} }; }
	/// <summary>
	/// REFRESH_FREQUENCY and ARBO_LEVEL are int and the ten flags are bool, all DBNull on a new
	/// row; PELSANEXID, FILTER, LINK and DYNAMICFILTER are strings.
	/// </summary>
	public static DataTable GetPelsanexParams()
	{
		return new DataTable("pelsanexparams")
		{ Columns =
		{
			"PELSANEXID", "FILTER", "LINK", "DYNAMICFILTER", { "READONLY", typeof(bool) },
			{ "INSERTFORBIDDEN", typeof(bool) }, { "DELETEFORBIDDEN", typeof(bool) }, { "FILTERHIDDEN", typeof(bool) }, { "VIEWTOTALBAR", typeof(bool) },
			{ "SECONDPANEL", typeof(bool) }, { "NO3D", typeof(bool) }, { "NOTCASCADELOCK", typeof(bool) }, { "REFRESH_FREQUENCY", typeof(int) },
			{ "EXPORTFORBIDDEN", typeof(bool) }, { "INSERT_WITHOUT_ORDER", typeof(bool) }, { "ARBO_LEVEL", typeof(int) }
		}
		};
	}
	/// <summary>
	/// PRINTER_SETTINGS is a byte array with the same name and type as in GetPrintsUser, as is the
	/// string IMP, so a per-user printer setting can be copied into a report row by column name.
	/// </summary>
	public static DataTable GetPolyReportParams() => new DataTable("polyreportparams") {
		Columns =
		{ "ID", "FILTER", "DISPATCH", "IMP", "TYPE",
			"COPY", { "ASSCOPY", typeof(bool) }, "TRACE", "IMG", "DOC",
			"EMAIL", "CC","CCI",
			"PDFNAME","SUBJECT","BODY", { "DIRECTSEND", typeof(bool) }, "MAILFROM",
			{ "SECONDPANEL", typeof(bool) }, "TRACE_ENVOI", "COPY_PDF", { "PRINTER_SETTINGS", typeof(byte[]) },
			{ "ACCUSE_RECEPTION_MAIL", typeof(bool) }, { "ACCUSE_LECTURE_MAIL", typeof(bool) },
			"IMPORTANCE_MAIL","PARAMETRE","FUSION", "ATTACH"
		}
	};
	public static DataTable GetMailParams() => new DataTable("mail")
	{ Columns =
	{ { "MAIL_DIRECTSEND", typeof(bool) }, "MAIL_AD","MAIL_CC","MAIL_CCI","MAIL_SUBJECT","MAIL_BODY",
	{ "TEXTBRUT", typeof(bool) }, "MAIL_FROM", "DOC", { "ACCUSE_RECEPTION_MAIL", typeof(bool) },
	{ "ACCUSE_LECTURE_MAIL", typeof(bool) }, "IMPORTANCE_MAIL"} };
	public static DataTable GetXlsFusionParams() => new DataTable("xlsfusion") {
		Columns = { "FILENAME", "DESTINATION", { "NOT_OPEN", typeof(bool) }, { "PARALLEL", typeof(bool) },
		{ "MAIL_DIRECTSEND", typeof(bool) }, { "MAIL_DISPATCH", typeof(bool) }, "MAIL_AD","MAIL_CC","MAIL_CCI","MAIL_SUBJECT","MAIL_BODY",
		{ "ACCUSE_RECEPTION_MAIL", typeof(bool) }, { "ACCUSE_LECTURE_MAIL", typeof(bool) }, "IMPORTANCE_MAIL"
		} };
	public static DataTable GetXlsFusionLinks() => new DataTable("xlsfusionlinks") {
		Columns = { "SHEET", "CELL", "QUERY",
		{ "PIVOT", typeof(bool) }, { "WITH_FORMAT", typeof(bool) } } };
	/// <summary>
	/// XML holds an XmlElement object in the cell. ORDRE is int, so sorting on it is numeric: 9
	/// comes before 10, where a text sort would put "10" first.
	/// </summary>
	public static DataTable GetFieldSearch() {
		return new DataTable("fieldsearch") { Columns = {"FIELD","TITLE",
			{"SELECTED",typeof(bool)},{"XML",typeof(System.Xml.XmlElement)},"PELSANEX_ID","__BackColor__All",
			{"__ReadOnly__SELECTED",typeof(bool)}, { "ORDRE", typeof(int)}, { "__IsImage", typeof(bool) } } };
	}
	public static DataTable GetActionStandard() => new DataTable("actionstandard") {
		Columns = { "PARAMETER", "TYPE", "VALUE"
		} };
	/// <summary>
	/// ELT and RACCOURCI hold XmlElement objects, while ORDER is int, so a DataView sorted on it
	/// puts 2 before 10.
	/// </summary>
	public static DataTable GetMenu()
	{
		return new DataTable("menu")
		{
			Columns =
				{ { "ELT", typeof(System.Xml.XmlElement) }, { "ORDER", typeof(int)}, { "HIDDEN", typeof(bool) }, {"SELECTED", typeof(bool)}, { "RACCOURCI", typeof(System.Xml.XmlElement) } }
		};
	}
	public static DataTable GetComplexFilter()
	{
		return new DataTable("filter")
		{
			Columns = {"ANDOR", "CONDITION", "VALUE" }
		};
	}

	/// <summary>
	/// Every column is a string, so the font and colour settings are kept as text.
	/// </summary>
	public static DataTable GetParamColor() => new DataTable("paramcolor") { Columns = { "DefaultFontTitleColumn", "DefaultFontCreateModeTitle", "DefaultFontCreateModeSubTitle", "DefaultFontReadOnlyCell", "DefaultFontGroup", "DefaultFontHeader", "CellFontHeader", "DefaultFont3D", "DefaultToolTipTitle", "DefaultToolTipHelp", "DefaultUnderlineColor", "DefaultForeColorAction", "BackColorComboPolyList", "DefaultBackColorAction", "DefaultBackColorTitleColumn", "DefaultBackColorFixedCell", "DefaultBackColorFilterBar", "CellDefaultBackColor", "CellReadOnlyBackColor", "CellSelectedBackColor", "CellSelectedHeaderBackColor", "TpDefaultBackColor", "HeaderSelector", "HeaderColor1", "HeaderColor2", "DefaultColorArboView", "DefaultColorArboViewExpand" } };
	public static DataTable GetPasteData()
	{
		return new DataTable("pastedata")
		{
			Columns =
			{ "COLUMN", "VALUE", "DESTINATION", { "PRIMARYKEY", typeof(bool) }, "FIELD", "__ReadOnly__DESTINATION" }
		};
	}

	public static DataTable GetScDemand()
	{
		return new DataTable("scdemand")
		{
			Columns =
			{ "PSEUDO", "CATEGORIE", "__BackColor__All", { "SELECTED", typeof(bool) } }
		};
	}
	public static DataTable GetPrintsUser()
	{
		return new DataTable("printsuser")
		{
			Columns = { "UTILISATEUR", "IMP", { "PRINTER_SETTINGS", typeof(byte[]) }
			}
		};
	}
	/// <summary>
	/// Shares the "userlist" table name and its first seven columns with GetUserProperty; INACTIF
	/// is a string here, unlike the bool INACTIF of the actionlist tables, so moving values between
	/// them needs a conversion.
	/// </summary>
	public static DataTable GetMenuVisibility()
	{
		return new DataTable("userlist")
		{
			Columns =
			{ "UTILISATEUR",
				"TYPE","INACTIF",
				{ "NON_VISIBLE", typeof(bool)}, { "INVERSE", typeof(bool)}, "__BackColor__UTILISATEUR", "GROUPE"
			}
		};
	}
	/// <summary>
	/// Repeats the GetMenuVisibility columns in the same order and appends LECTURE_SEULE,
	/// TOUJOURS_ACTIF and VALEUR_DEFAUT, so the first seven ordinals match between the two tables.
	/// </summary>
	public static DataTable GetUserProperty()
	{
		return new DataTable("userlist")
		{
			Columns =
			{ "UTILISATEUR",
				"TYPE","INACTIF",
				{ "NON_VISIBLE", typeof(bool)}, { "INVERSE", typeof(bool)}, "__BackColor__UTILISATEUR", "GROUPE",
				{ "LECTURE_SEULE", typeof(bool)}, { "TOUJOURS_ACTIF", typeof(bool)}, "VALEUR_DEFAUT" 
			}
		};
	}
	public static DataTable GetGraph() => new DataTable("graph") {
		Columns = {
			"TITRE","SQL","TITRE_X","TITRE_Y","TYPE_GRAPHIQUE","TITRE_POLICE","TITRE_X_POLICE",
			"TITRE_Y_POLICE","TITRE_POLICE_COULEUR","TITRE_X_POLICE_COULEUR","TITRE_Y_POLICE_COULEUR",{"3D",typeof(bool)},"PALETTE"
		} };
	public static DataTable GetGraphSeries() => new DataTable("graphseries") {
		Columns = {
			"COLONNE","VALEUR","COULEUR",{ "TITRE", typeof(bool) },{ "INFO", typeof(bool) },{"ELT",typeof(System.Xml.XmlElement)}
		} };

	public static DataTable GetPivot() => new DataTable("pivot") { Columns = { "CHAMP", "DESCRIPTION", "SOURCE" } };
	public static DataTable GetPivotDef() => new DataTable("pivotdef") { Columns = { "CHAMP" } };
	/// <summary>
	/// __LEN is a short, so a stored length must lie between -32768 and 32767 or the assignment
	/// throws.
	/// </summary>
	public static DataTable GetSQLWordList() => new DataTable("sqlwordlist") { Columns = { "WORD", "__ForeColor__All", {"__LEN",typeof(short)} } };
	public static DataTable GetPolyQuery2Parameters() => new DataTable("PolyQuery2Parameters") {
		Columns =
		{
			"POLICE","TAILLE_TAB","TAILLE_MARGE",
			"COULEUR_FOND","COULEUR_MARGE","COULEUR_POLICE_MARGE","COULEUR_POLICE1",
			"COULEUR_POLICE2","COULEUR_POLICE3","COULEUR_POLICE4","COULEUR_POLICE5",
			"COULEUR_POLICE6","COULEUR_SELECTION"
		}
	};
	public static DataTable GetTableStructure()
	{
		DataTable tb = new DataTable("TableStructure");
		tb.Columns.Add("FIELDNAME");
		tb.Columns.Add("DATATYPE");
		tb.Columns.Add("NULLAUTHORIZED", typeof(bool));
		tb.Columns.Add("DEFAULTVALUE");
		tb.Columns.Add("IDENTITY", typeof(bool));
		tb.Columns.Add("PRIMARYKEY", typeof(bool));
		tb.Columns.Add("__ReadOnly__All", typeof(bool));
		tb.Columns.Add("__Modify__", typeof(bool));
		// Makes FIELDNAME the key, which makes the column unique and non-null: adding a second row
		// with the same name throws ConstraintException, and Rows.Find(name) can look a row up.
		// This relies on FIELDNAME being the first column added.
		tb.PrimaryKey = new DataColumn[] { tb.Columns[0] };
		return tb;
	}
	/// <summary>
	/// TAILLE is int, so a size above 2,147,483,647 cannot be stored; the two dates are DateTime,
	/// and the __ columns are text except the bool __ReadOnly__All.
	/// </summary>
	public static DataTable GetGED() => new DataTable("GED")
	{
		Columns =
		{
			"NOM_COMPLET", { "ICONE", typeof(byte[]) },
			"NOM", { "DATE_CREATION", typeof(DateTime) },{ "DATE_MODIFICATION", typeof(DateTime) },
			"EXTENSION", { "TAILLE", typeof(int) }, "__Format__TAILLE", "__ForeColor__NOM", "__Font__NOM", { "__ReadOnly__All",typeof(bool) }
		}
	};
	public static DataTable GetColumnsProp()
	{
		return new DataTable("COLUMNSPROP")
		{
			Columns =
					{ "FIELDNAME", "TITLE", { "HIDDEN", typeof(bool) }
					}
		};
	}

	/// <summary>
	/// ACC_RECEPT and ACC_READ are bool, while IMPORTANCE is text, like the string IMPORTANCE_MAIL
	/// columns in the other mail tables.
	/// </summary>
	public static DataTable GetSendMail() => new DataTable("sendmail") { Columns = { "MAILTO", "CC", "CCI", "SUBJECT", "BODY", "IMPORTANCE", { "ACC_RECEPT", typeof(bool) }, { "ACC_READ", typeof(bool) } } };
	public static DataTable GetSendMailAttachFiles() => new DataTable("sendmailattachfiles") { Columns = { "FILE" } };

	/// <summary>
	/// The POST and GET schemas share URL, CLIENT_ID, KEY and TOKEN; POST adds CONTENT and
	/// CONTENT_FILE, GET adds PROCEDURE and FILENAME, and every column is a string.
	/// </summary>
	public static DataTable GetActionApiPost() => new DataTable("ApiPost") { Columns = { "URL", "CLIENT_ID", "KEY", "TOKEN", "CONTENT", "CONTENT_FILE" } };
	public static DataTable GetActionApiGet() => new DataTable("ApiGet") { Columns = { "URL", "CLIENT_ID", "KEY", "TOKEN", "PROCEDURE", "FILENAME" } };
	#endregion
}
