/*
 * Builds the empty, typed DataTable schemas used as parameter and display tables. Each static
 * method creates a new named table, adds a fixed list of typed columns and returns it with no
 * rows. Nothing is cached or shared, so every call yields an independent table the caller can fill
 * and change, in any order of calls. Typed columns reject values that cannot be converted to their
 * type, and new rows start with DBNull in every column because no default values are set. Several
 * schemas repeat the same mail column names and types, so values can be copied between them by
 * column name.
 */
using System;
using System.Data;

namespace PridaRen
{
    public static class TablesDefinition
    {
        /// <summary>
        /// Action list schema: ACTION, CONDITION and PARAMETERS as text, INACTIF as bool and ID as
        /// string.
        /// </summary>
        public static DataTable GetActionListDt()
        {
            DataTable dt = new DataTable("actionlist");
            dt.Columns.Add("ACTION", typeof(string));
            dt.Columns.Add("CONDITION", typeof(string));
            dt.Columns.Add("PARAMETERS", typeof(string));
            // __DynamicOrder is typed string, so sorting on it compares text, and "10" sorts
            // before "9".
            dt.Columns.Add("__DynamicOrder", typeof(string));
            dt.Columns.Add("INACTIF", typeof(bool));
            // ID here is a string, whereas GetProgAction and GetActionParams type ID as Guid.
            dt.Columns.Add("ID", typeof(string));
            return dt;
        }
        /// <summary>
        /// Schedule schema with one bool flag per day from LUNDI through DIMANCHE, a TYPE_FREQUENCE
        /// string beside an int FREQUENCE, and the DateTime columns HEURE, DATE_APPLICATION and
        /// DATE_EXPIRATION. A day flag left unset reads as DBNull, not false, so a direct (bool)
        /// cast of it throws.
        /// </summary>
        public static DataTable GetProgAction()
        {
            DataTable dt = new DataTable("ProgAction");
            dt.Columns.Add("ID", typeof(Guid));
            dt.Columns.Add("LUNDI", typeof(bool));
            dt.Columns.Add("MARDI", typeof(bool));
            dt.Columns.Add("MERCREDI", typeof(bool));
            dt.Columns.Add("JEUDI", typeof(bool));
            dt.Columns.Add("VENDREDI", typeof(bool));
            dt.Columns.Add("SAMEDI", typeof(bool));
            dt.Columns.Add("DIMANCHE", typeof(bool));
            dt.Columns.Add("TYPE_FREQUENCE", typeof(string));
            // FREQUENCE is an int column: assigning the string "15" is converted to 15, while a
            // non-numeric string makes the assignment throw.
            dt.Columns.Add("FREQUENCE", typeof(int));
            dt.Columns.Add("HEURE", typeof(DateTime));
            dt.Columns.Add("DATE_APPLICATION", typeof(DateTime));
            dt.Columns.Add("DATE_EXPIRATION", typeof(DateTime));
            return dt;
        }
        /// <summary>
        /// Query settings in 33 columns: the SQL text, the FILE_ output options, the MAIL_ options
        /// and display flags. HAUTEUR_LIGNE and GELEE are the only int columns.
        /// </summary>
        public static DataTable GetQueryParams()
        {
            DataTable dt = new DataTable("query");
            dt.Columns.Add("TITLE", typeof(string));
            dt.Columns.Add("SQL", typeof(string));
            dt.Columns.Add("PARALLEL", typeof(bool));
            dt.Columns.Add("TYPE", typeof(string));
            dt.Columns.Add("FILENAME", typeof(string));
            dt.Columns.Add("FILE_ENCODING", typeof(string));
            dt.Columns.Add("FILE_HEADER", typeof(bool));
            dt.Columns.Add("FILE_APPEND", typeof(bool));
            dt.Columns.Add("FILE_SEPARATOR", typeof(string));
            dt.Columns.Add("FILE_ROOTXML", typeof(string));
            dt.Columns.Add("FILE_CHILDXML", typeof(string));
            dt.Columns.Add("FILE_WITHSCHEMA", typeof(bool));
            dt.Columns.Add("FILE_OPEN", typeof(bool));
            // These MAIL_ names and types match those in GetMailParams and GetXlsFusionParams, so
            // the values can move between those tables by column name.
            dt.Columns.Add("MAIL_DIRECTSEND", typeof(bool));
            dt.Columns.Add("MAIL_DISPATCH", typeof(bool));
            dt.Columns.Add("MAIL_AD", typeof(string));
            dt.Columns.Add("MAIL_CC", typeof(string));
            dt.Columns.Add("MAIL_CCI", typeof(string));
            dt.Columns.Add("MAIL_SUBJECT", typeof(string));
            dt.Columns.Add("MAIL_BODY", typeof(string));
            dt.Columns.Add("SECONDPANEL", typeof(bool));
            dt.Columns.Add("TEXTBRUT", typeof(bool));
            dt.Columns.Add("MAIL_FROM", typeof(string));
            dt.Columns.Add("DOC", typeof(string));
            dt.Columns.Add("SANS_TOTAL", typeof(bool));
            dt.Columns.Add("TC_COLONNES", typeof(string));
            dt.Columns.Add("TC_VALEURS", typeof(string));
            dt.Columns.Add("TC_TOTAL_LIGNE", typeof(bool));
            dt.Columns.Add("HAUTEUR_LIGNE", typeof(int));
            dt.Columns.Add("ACCUSE_RECEPTION_MAIL", typeof(bool));
            dt.Columns.Add("ACCUSE_LECTURE_MAIL", typeof(bool));
            dt.Columns.Add("IMPORTANCE_MAIL", typeof(string));
            dt.Columns.Add("GELEE", typeof(int));
            return dt;
        }
        /// <summary>
        /// Four columns, IA, API_KEY, PROMPT and PROC, all typed string.
        /// </summary>
        public static DataTable GetActionIA()
        {
            DataTable dt = new DataTable("IA");
            dt.Columns.Add("IA", typeof(string));
            dt.Columns.Add("API_KEY", typeof(string));
            dt.Columns.Add("PROMPT", typeof(string));
            dt.Columns.Add("PROC", typeof(string));
            return dt;
        }
        /// <summary>
        /// Display settings for an action: text TITLE and HELP, colours as strings, ICON as raw
        /// bytes, and CONFIRM and SUBMENU as bool. HIDDEN and DEMARRAGE_AUTO are strings rather
        /// than bool, and ID is a Guid.
        /// </summary>
        public static DataTable GetActionParams()
        {
            DataTable dt = new DataTable("actionparams");
            dt.Columns.Add("TITLE", typeof(string));
            dt.Columns.Add("HELP", typeof(string));
            dt.Columns.Add("CONFIRM", typeof(bool));
            dt.Columns.Add("HIDDEN", typeof(string));
            dt.Columns.Add("SHORTCUT", typeof(string));
            dt.Columns.Add("ICON", typeof(byte[]));
            dt.Columns.Add("BACKCOLOR", typeof(string));
            dt.Columns.Add("FORECOLOR", typeof(string));
            dt.Columns.Add("SUBMENU", typeof(bool));
            dt.Columns.Add("DEMARRAGE_AUTO", typeof(string));
            dt.Columns.Add("ID", typeof(Guid));
            return dt;
        }
        /// <summary>
        /// Builds the same table as GetActionListDt: the same name "actionlist" and the same six
        /// columns in the same order with the same types. Tables from either method can therefore
        /// be merged or imported into each other without schema conflicts.
        /// </summary>
        public static DataTable GetActionListDatatable()
        {
            DataTable dt = new DataTable("actionlist");
            dt.Columns.Add("ACTION", typeof(string));
            dt.Columns.Add("CONDITION", typeof(string));
            dt.Columns.Add("PARAMETERS", typeof(string));
            dt.Columns.Add("__DynamicOrder", typeof(string));
            dt.Columns.Add("INACTIF", typeof(bool));
            dt.Columns.Add("ID", typeof(string));
            return dt;
        }
        /// <summary>
        /// Settings keyed by PELSANEXID: FILTER, LINK and DYNAMICFILTER text, a run of bool
        /// permission and display flags, and two int columns, REFRESH_FREQUENCY and ARBO_LEVEL.
        /// </summary>
        public static DataTable GetPelsanexParams()
        {
            DataTable dt = new DataTable("pelsanexparams");
            dt.Columns.Add("PELSANEXID", typeof(string));
            dt.Columns.Add("FILTER", typeof(string));
            dt.Columns.Add("LINK", typeof(string));
            dt.Columns.Add("DYNAMICFILTER", typeof(string));
            dt.Columns.Add("READONLY", typeof(bool));
            dt.Columns.Add("INSERTFORBIDDEN", typeof(bool));
            dt.Columns.Add("DELETEFORBIDDEN", typeof(bool));
            dt.Columns.Add("FILTERHIDDEN", typeof(bool));
            dt.Columns.Add("VIEWTOTALBAR", typeof(bool));
            dt.Columns.Add("SECONDPANEL", typeof(bool));
            dt.Columns.Add("NO3D", typeof(bool));
            dt.Columns.Add("NOTCASCADELOCK", typeof(bool));
            dt.Columns.Add("REFRESH_FREQUENCY", typeof(int));
            dt.Columns.Add("EXPORTFORBIDDEN", typeof(bool));
            dt.Columns.Add("INSERT_WITHOUT_ORDER", typeof(bool));
            dt.Columns.Add("ARBO_LEVEL", typeof(int));
            return dt;
        }
        /// <summary>
        /// Report settings in 28 columns, with PRINTER_SETTINGS as bytes and ASSCOPY, DIRECTSEND
        /// and SECONDPANEL as bool. The mail fields are named EMAIL, CC, CCI, SUBJECT, BODY and
        /// MAILFROM rather than the MAIL_ names of the query and mail tables. Copying to or from
        /// those tables therefore needs a name mapping, except for the ACCUSE_ and IMPORTANCE_MAIL
        /// columns, which share names.
        /// </summary>
        public static DataTable GetPolyReportParams()
        {
            DataTable dt = new DataTable("polyreportparams");
            dt.Columns.Add("ID", typeof(string));
            dt.Columns.Add("FILTER", typeof(string));
            dt.Columns.Add("DISPATCH", typeof(string));
            dt.Columns.Add("IMP", typeof(string));
            dt.Columns.Add("TYPE", typeof(string));
            dt.Columns.Add("COPY", typeof(string));
            dt.Columns.Add("ASSCOPY", typeof(bool));
            dt.Columns.Add("TRACE", typeof(string));
            dt.Columns.Add("IMG", typeof(string));
            dt.Columns.Add("DOC", typeof(string));
            dt.Columns.Add("EMAIL", typeof(string));
            dt.Columns.Add("CC", typeof(string));
            dt.Columns.Add("CCI", typeof(string));
            dt.Columns.Add("PDFNAME", typeof(string));
            dt.Columns.Add("SUBJECT", typeof(string));
            dt.Columns.Add("BODY", typeof(string));
            dt.Columns.Add("DIRECTSEND", typeof(bool));
            dt.Columns.Add("MAILFROM", typeof(string));
            dt.Columns.Add("SECONDPANEL", typeof(bool));
            dt.Columns.Add("TRACE_ENVOI", typeof(string));
            dt.Columns.Add("COPY_PDF", typeof(string));
            dt.Columns.Add("PRINTER_SETTINGS", typeof(byte[]));
            dt.Columns.Add("ACCUSE_RECEPTION_MAIL", typeof(bool));
            dt.Columns.Add("ACCUSE_LECTURE_MAIL", typeof(bool));
            dt.Columns.Add("IMPORTANCE_MAIL", typeof(string));
            dt.Columns.Add("PARAMETRE", typeof(string));
            dt.Columns.Add("FUSION", typeof(string));
            dt.Columns.Add("ATTACH", typeof(string));
            return dt;
        }
        /// <summary>
        /// Every column here also exists in GetQueryParams with the same name and type, so a row
        /// can be filled from a query row column by column. GetXlsFusionParams lacks TEXTBRUT,
        /// MAIL_FROM and DOC.
        /// </summary>
        public static DataTable GetMailParams()
        {
            DataTable dt = new DataTable("mail");
            dt.Columns.Add("MAIL_DIRECTSEND", typeof(bool));
            dt.Columns.Add("MAIL_AD", typeof(string));
            dt.Columns.Add("MAIL_CC", typeof(string));
            dt.Columns.Add("MAIL_CCI", typeof(string));
            dt.Columns.Add("MAIL_SUBJECT", typeof(string));
            dt.Columns.Add("MAIL_BODY", typeof(string));
            dt.Columns.Add("TEXTBRUT", typeof(bool));
            dt.Columns.Add("MAIL_FROM", typeof(string));
            dt.Columns.Add("DOC", typeof(string));
            dt.Columns.Add("ACCUSE_RECEPTION_MAIL", typeof(bool));
            dt.Columns.Add("ACCUSE_LECTURE_MAIL", typeof(bool));
            dt.Columns.Add("IMPORTANCE_MAIL", typeof(string));
            return dt;
        }        
        /// <summary>
        /// Combines FILENAME and DESTINATION with the NOT_OPEN and PARALLEL flags and a set of mail
        /// columns. Apart from DESTINATION and NOT_OPEN, every column matches a GetQueryParams
        /// column in name and type.
        /// </summary>
        public static DataTable GetXlsFusionParams()
        {
            DataTable dt = new DataTable("xlsfusion");
            dt.Columns.Add("FILENAME", typeof(string));
            dt.Columns.Add("DESTINATION", typeof(string));
            dt.Columns.Add("NOT_OPEN", typeof(bool));
            dt.Columns.Add("PARALLEL", typeof(bool));
            dt.Columns.Add("MAIL_DIRECTSEND", typeof(bool));
            dt.Columns.Add("MAIL_DISPATCH", typeof(bool));
            dt.Columns.Add("MAIL_AD", typeof(string));
            dt.Columns.Add("MAIL_CC", typeof(string));
            dt.Columns.Add("MAIL_CCI", typeof(string));
            dt.Columns.Add("MAIL_SUBJECT", typeof(string));
            dt.Columns.Add("MAIL_BODY", typeof(string));
            dt.Columns.Add("ACCUSE_RECEPTION_MAIL", typeof(bool));
            dt.Columns.Add("ACCUSE_LECTURE_MAIL", typeof(bool));
            dt.Columns.Add("IMPORTANCE_MAIL", typeof(string));
            return dt;
        }
        /// <summary>
        /// SHEET, CELL and QUERY are free text with no format check here, so a CELL of "B2" is
        /// stored exactly as given. PIVOT is a bool flag.
        /// </summary>
        public static DataTable GetXlsFusionLinks()
        {
            DataTable dt = new DataTable("xlsfusionlinks");
            dt.Columns.Add("SHEET", typeof(string));
            dt.Columns.Add("CELL", typeof(string));
            dt.Columns.Add("QUERY", typeof(string));
            dt.Columns.Add("PIVOT", typeof(bool));
            return dt;
        }
        /// <summary>
        /// Field picker rows: FIELD and TITLE, a SELECTED flag, an XmlElement stored as an object
        /// in XML, PELSANEX_ID, an int ORDRE and styling columns. __BackColor__All and
        /// __ReadOnly__SELECTED follow the __Keyword__Target naming, where the target is All or
        /// another column of this table, here SELECTED.
        /// </summary>
        public static DataTable GetFieldSearch()
        {
            DataTable dt = new DataTable("fieldsearch");
            dt.Columns.Add("FIELD", typeof(string));
            dt.Columns.Add("TITLE", typeof(string));
            dt.Columns.Add("SELECTED", typeof(bool));
            dt.Columns.Add("XML", typeof(System.Xml.XmlElement));
            dt.Columns.Add("PELSANEX_ID", typeof(string));
            dt.Columns.Add("__BackColor__All", typeof(string));
            dt.Columns.Add("__ReadOnly__SELECTED", typeof(bool));
            // ORDRE is int, so sorting on it is numeric and 9 comes before 10, unlike with a
            // string column.
            dt.Columns.Add("ORDRE", typeof(int));
            dt.Columns.Add("__IsImage", typeof(bool));
            return dt;
        }
        /// <summary>
        /// Three text columns: PARAMETER, TYPE and VALUE. The value is kept as text whatever TYPE
        /// says.
        /// </summary>
        public static DataTable GetActionStandard()
        {
            DataTable dt = new DataTable("actionstandard");
            dt.Columns.Add("PARAMETER", typeof(string));
            dt.Columns.Add("TYPE", typeof(string));
            dt.Columns.Add("VALUE", typeof(string));
            return dt;
        }
        /// <summary>
        /// ELT and RACCOURCI hold XmlElement objects rather than text, beside an int ORDER and the
        /// bool flags HIDDEN and SELECTED.
        /// </summary>
        public static DataTable GetMenu()
        {
            DataTable dt = new DataTable("menu");
            dt.Columns.Add("ELT", typeof(System.Xml.XmlElement));
            dt.Columns.Add("ORDER", typeof(int));
            dt.Columns.Add("HIDDEN", typeof(bool));
            dt.Columns.Add("SELECTED", typeof(bool));
            dt.Columns.Add("RACCOURCI", typeof(System.Xml.XmlElement));
            return dt;
        }
        /// <summary>
        /// Three text columns, ANDOR, CONDITION and VALUE. Nothing here restricts ANDOR to
        /// particular values.
        /// </summary>
        public static DataTable GetComplexFilter()
        {
            DataTable dt = new DataTable("filter");
            dt.Columns.Add("ANDOR", typeof(string));
            dt.Columns.Add("CONDITION", typeof(string));
            dt.Columns.Add("VALUE", typeof(string));
            return dt;
        }
        /// <summary>
        /// 27 string columns of font and colour settings, one column per setting, so a single row
        /// holds a full set. Values stay text with no conversion.
        /// </summary>
        public static DataTable GetParamColor()
        {
            DataTable dt = new DataTable("paramcolor");
            dt.Columns.Add("DefaultFontTitleColumn", typeof(string));
            dt.Columns.Add("DefaultFontCreateModeTitle", typeof(string));
            dt.Columns.Add("DefaultFontCreateModeSubTitle", typeof(string));
            dt.Columns.Add("DefaultFontReadOnlyCell", typeof(string));
            dt.Columns.Add("DefaultFontGroup", typeof(string));
            dt.Columns.Add("DefaultFontHeader", typeof(string));
            dt.Columns.Add("CellFontHeader", typeof(string));
            dt.Columns.Add("DefaultFont3D", typeof(string));
            dt.Columns.Add("DefaultToolTipTitle", typeof(string));
            dt.Columns.Add("DefaultToolTipHelp", typeof(string));
            dt.Columns.Add("DefaultUnderlineColor", typeof(string));
            dt.Columns.Add("DefaultForeColorAction", typeof(string));
            dt.Columns.Add("BackColorComboPolyList", typeof(string));
            dt.Columns.Add("DefaultBackColorAction", typeof(string));
            dt.Columns.Add("DefaultBackColorTitleColumn", typeof(string));
            dt.Columns.Add("DefaultBackColorFixedCell", typeof(string));
            dt.Columns.Add("DefaultBackColorFilterBar", typeof(string));
            dt.Columns.Add("CellDefaultBackColor", typeof(string));
            dt.Columns.Add("CellReadOnlyBackColor", typeof(string));
            dt.Columns.Add("CellSelectedBackColor", typeof(string));
            dt.Columns.Add("CellSelectedHeaderBackColor", typeof(string));
            dt.Columns.Add("TpDefaultBackColor", typeof(string));
            dt.Columns.Add("HeaderSelector", typeof(string));
            dt.Columns.Add("HeaderColor1", typeof(string));
            dt.Columns.Add("HeaderColor2", typeof(string));
            dt.Columns.Add("DefaultColorArboView", typeof(string));
            dt.Columns.Add("DefaultColorArboViewExpand", typeof(string));
            return dt;
        }
        public static DataTable GetPasteData()
        {
            DataTable dt = new DataTable("pastedata");
            dt.Columns.Add("COLUMN", typeof(string));
            dt.Columns.Add("VALUE", typeof(string));
            dt.Columns.Add("DESTINATION", typeof(string));
            dt.Columns.Add("PRIMARYKEY", typeof(bool));
            // Added without a type, so FIELD becomes a string column, the default of
            // DataColumnCollection.Add(string).
            dt.Columns.Add("FIELD");
            // __ReadOnly__DESTINATION is typed string here, whereas the other __ReadOnly__ columns
            // in this class are bool.
            dt.Columns.Add("__ReadOnly__DESTINATION", typeof(string));
            return dt;
        }
        /// <summary>
        /// Rows of PSEUDO and CATEGORIE with a bool SELECTED flag and a per-row __BackColor__All
        /// string.
        /// </summary>
        public static DataTable GetScDemand()
        {
            DataTable dt = new DataTable("scdemand");
            dt.Columns.Add("PSEUDO", typeof(string));
            dt.Columns.Add("CATEGORIE", typeof(string));
            dt.Columns.Add("__BackColor__All", typeof(string));
            dt.Columns.Add("SELECTED", typeof(bool));
            return dt;
        }
        /// <summary>
        /// One row per UTILISATEUR and IMP pair, with the settings as raw bytes. IMP and
        /// PRINTER_SETTINGS have the same names and types as in GetPolyReportParams.
        /// </summary>
        public static DataTable GetPrintsUser()
        {
            DataTable dt = new DataTable("printsuser");
            dt.Columns.Add("UTILISATEUR", typeof(string));
            dt.Columns.Add("IMP", typeof(string));
            dt.Columns.Add("PRINTER_SETTINGS", typeof(byte[]));
            return dt;
        }
        /// <summary>
        /// Named "userlist" like GetUserProperty, which repeats these seven columns in the same
        /// order and adds three more. INACTIF is a string here, unlike the bool INACTIF of the
        /// action list, so it is compared as text.
        /// </summary>
        public static DataTable GetMenuVisibility()
        {
            DataTable dt = new DataTable("userlist");
            dt.Columns.Add("UTILISATEUR", typeof(string));
            dt.Columns.Add("TYPE", typeof(string));
            dt.Columns.Add("INACTIF", typeof(string));
            dt.Columns.Add("NON_VISIBLE", typeof(bool));
            dt.Columns.Add("INVERSE", typeof(bool));
            dt.Columns.Add("__BackColor__UTILISATEUR", typeof(string));
            dt.Columns.Add("GROUPE", typeof(string));
            return dt;
        }
        /// <summary>
        /// Extends the GetMenuVisibility columns with the LECTURE_SEULE and TOUJOURS_ACTIF bools
        /// and a VALEUR_DEFAUT string. Because the shared names and types match, ImportRow can
        /// bring visibility rows in, leaving the three extra columns as DBNull.
        /// </summary>
        public static DataTable GetUserProperty()
        {
            DataTable dt = new DataTable("userlist");
            dt.Columns.Add("UTILISATEUR", typeof(string));
            dt.Columns.Add("TYPE", typeof(string));
            dt.Columns.Add("INACTIF", typeof(string));
            dt.Columns.Add("NON_VISIBLE", typeof(bool));
            dt.Columns.Add("INVERSE", typeof(bool));
            dt.Columns.Add("__BackColor__UTILISATEUR", typeof(string));
            dt.Columns.Add("GROUPE", typeof(string));
            dt.Columns.Add("LECTURE_SEULE", typeof(bool));
            dt.Columns.Add("TOUJOURS_ACTIF", typeof(bool));
            dt.Columns.Add("VALEUR_DEFAUT", typeof(string));
            return dt;
        }
        /// <summary>
        /// Chart definition: TITRE, the title fonts and their colours as text, a SQL source,
        /// TYPE_GRAPHIQUE and PALETTE as strings, and one bool column named "3D".
        /// </summary>
        public static DataTable GetGraph()
        {
            DataTable dt = new DataTable("graph");
            dt.Columns.Add("TITRE", typeof(string));
            dt.Columns.Add("SQL", typeof(string));
            dt.Columns.Add("TITRE_X", typeof(string));
            dt.Columns.Add("TITRE_Y", typeof(string));
            dt.Columns.Add("TYPE_GRAPHIQUE", typeof(string));
            dt.Columns.Add("TITRE_POLICE", typeof(string));
            dt.Columns.Add("TITRE_X_POLICE", typeof(string));
            dt.Columns.Add("TITRE_Y_POLICE", typeof(string));
            dt.Columns.Add("TITRE_POLICE_COULEUR", typeof(string));
            dt.Columns.Add("TITRE_X_POLICE_COULEUR", typeof(string));
            dt.Columns.Add("TITRE_Y_POLICE_COULEUR", typeof(string));
            // A column name beginning with a digit must be written in brackets, as [3D], inside
            // DataColumn expressions, Select filters and Sort strings.
            dt.Columns.Add("3D", typeof(bool));
            dt.Columns.Add("PALETTE", typeof(string));
            return dt;
        }
        /// <summary>
        /// Series rows with COLONNE, VALEUR and COULEUR text and an XmlElement in ELT. TITRE is a
        /// bool here, while TITRE in GetGraph is a string.
        /// </summary>
        public static DataTable GetGraphSeries()
        {
            DataTable dt = new DataTable("graphseries");
            dt.Columns.Add("COLONNE", typeof(string));
            dt.Columns.Add("VALEUR", typeof(string));
            dt.Columns.Add("COULEUR", typeof(string));
            dt.Columns.Add("TITRE", typeof(bool));
            dt.Columns.Add("INFO", typeof(bool));
            dt.Columns.Add("ELT", typeof(System.Xml.XmlElement));
            return dt;
        }
        public static DataTable GetPivot()
        {
            DataTable dt = new DataTable("pivot");
            dt.Columns.Add("CHAMP", typeof(string));
            dt.Columns.Add("DESCRIPTION", typeof(string));
            dt.Columns.Add("SOURCE", typeof(string));
            return dt;
        }
        /// <summary>
        /// Holds only the CHAMP column of GetPivot, with the same type, so pivot rows can be
        /// imported here without DESCRIPTION and SOURCE.
        /// </summary>
        public static DataTable GetPivotDef()
        {
            DataTable dt = new DataTable("pivotdef");
            dt.Columns.Add("CHAMP", typeof(string));
            return dt;
        }
        /// <summary>
        /// WORD text with a __ForeColor__All colour string per row.
        /// </summary>
        public static DataTable GetSQLWordList()
        {
            DataTable dt = new DataTable("sqlwordlist");
            dt.Columns.Add("WORD", typeof(string));
            dt.Columns.Add("__ForeColor__All", typeof(string));
            // __LEN is Int16, so it holds values up to 32767, and a larger value makes the
            // assignment throw.
            dt.Columns.Add("__LEN", typeof(Int16));
            return dt;
        }       
        /// <summary>
        /// Thirteen string columns. TAILLE_TAB and TAILLE_MARGE are strings too, so a value like
        /// "4" stays text and is not checked as a number here.
        /// </summary>
        public static DataTable GetPolyQuery2Parameters()
        {
            DataTable dt = new DataTable("PolyQuery2Parameters");
            dt.Columns.Add("POLICE", typeof(string));
            dt.Columns.Add("TAILLE_TAB", typeof(string));
            dt.Columns.Add("TAILLE_MARGE", typeof(string));
            dt.Columns.Add("COULEUR_FOND", typeof(string));
            dt.Columns.Add("COULEUR_MARGE", typeof(string));
            dt.Columns.Add("COULEUR_POLICE_MARGE", typeof(string));
            dt.Columns.Add("COULEUR_POLICE1", typeof(string));
            dt.Columns.Add("COULEUR_POLICE2", typeof(string));
            dt.Columns.Add("COULEUR_POLICE3", typeof(string));
            dt.Columns.Add("COULEUR_POLICE4", typeof(string));
            dt.Columns.Add("COULEUR_POLICE5", typeof(string));
            dt.Columns.Add("COULEUR_POLICE6", typeof(string));
            dt.Columns.Add("COULEUR_SELECTION", typeof(string));
            return dt;
        }
        public static DataTable GetTableStructure()
        {
            DataTable dt = new DataTable("TableStructure");
            dt.Columns.Add("FIELDNAME", typeof(string));
            dt.Columns.Add("DATATYPE", typeof(string));
            dt.Columns.Add("NULLAUTHORIZED", typeof(bool));
            dt.Columns.Add("DEFAULTVALUE", typeof(string));
            dt.Columns.Add("IDENTITY", typeof(bool));
            dt.Columns.Add("PRIMARYKEY", typeof(bool));
            dt.Columns.Add("__ReadOnly__All", typeof(bool));
            dt.Columns.Add("__Modify__", typeof(bool));
            // FIELDNAME is the primary key, so it is unique and non-null. With a row for "ID"
            // already present, Rows.Find("ID") returns it, and adding another "ID" throws a
            // ConstraintException. Under the table's default case-insensitive comparison, "id"
            // collides as well.
            dt.PrimaryKey = new DataColumn[] { dt.Columns["FIELDNAME"] };
            return dt;
        }
        /// <summary>
        /// Rows of NOM_COMPLET, ICONE bytes, NOM, two DateTime columns, EXTENSION and an int
        /// TAILLE. TAILLE is Int32, so values above 2147483647 do not fit and the assignment
        /// throws.
        /// </summary>
        public static DataTable GetGED()
        {
            DataTable dt = new DataTable("GED");
            dt.Columns.Add("NOM_COMPLET", typeof(string));
            dt.Columns.Add("ICONE", typeof(byte[]));
            dt.Columns.Add("NOM", typeof(string));
            dt.Columns.Add("DATE_CREATION", typeof(DateTime));
            dt.Columns.Add("DATE_MODIFICATION", typeof(DateTime));
            dt.Columns.Add("EXTENSION", typeof(string));
            dt.Columns.Add("TAILLE", typeof(int));
            // __Format__TAILLE, __ForeColor__NOM and __Font__NOM are strings following the
            // __Keyword__Target naming, each aimed at one column of this table.
            dt.Columns.Add("__Format__TAILLE", typeof(string));
            dt.Columns.Add("__ForeColor__NOM", typeof(string));
            dt.Columns.Add("__Font__NOM", typeof(string));
            dt.Columns.Add("__ReadOnly__All", typeof(bool));
            return dt;
        }
        /// <summary>
        /// Per-column rows: FIELDNAME, TITLE and a bool HIDDEN. No primary key is set, so one
        /// FIELDNAME may appear twice.
        /// </summary>
        public static DataTable GetColumnsProp()
        {
            DataTable dt = new DataTable("COLUMNSPROP");
            dt.Columns.Add("FIELDNAME", typeof(string));
            dt.Columns.Add("TITLE", typeof(string));
            dt.Columns.Add("HIDDEN", typeof(bool));
            return dt;
        }
        /// <summary>
        /// Mail fields named MAILTO, CC, CCI, SUBJECT, BODY, IMPORTANCE, ACC_RECEPT and ACC_READ,
        /// which differ from the MAIL_ names elsewhere. Moving values to or from GetMailParams
        /// therefore needs a name mapping.
        /// </summary>
        public static DataTable GetSendMail()
        {
            DataTable dt = new DataTable("sendmail");
            dt.Columns.Add("MAILTO", typeof(string));
            dt.Columns.Add("CC", typeof(string));
            dt.Columns.Add("CCI", typeof(string));
            dt.Columns.Add("SUBJECT", typeof(string));
            dt.Columns.Add("BODY", typeof(string));
            dt.Columns.Add("IMPORTANCE", typeof(string));
            dt.Columns.Add("ACC_RECEPT", typeof(bool));
            dt.Columns.Add("ACC_READ", typeof(bool));
            return dt;
        }
        /// <summary>
        /// A single string column FILE, one row per attached file, since GetSendMail has no column
        /// for attachments.
        /// </summary>
        public static DataTable GetSendMailAttachFiles()
        {
            DataTable dt = new DataTable("sendmailattachfiles");
            dt.Columns.Add("FILE", typeof(string));
            return dt;
        }
        /// <summary>
        /// Eleven columns, every one typed string, including ID and CP.
        /// </summary>
        public static DataTable ControlFactureX()
        {
            DataTable dt = new DataTable("ControlFactureX");
            dt.Columns.Add("ID", typeof(string));
            dt.Columns.Add("ERR", typeof(string));
            dt.Columns.Add("REP", typeof(string));
            dt.Columns.Add("SOCIETE", typeof(string));
            dt.Columns.Add("REF_INTERNE", typeof(string));
            dt.Columns.Add("TIERS", typeof(string));
            dt.Columns.Add("DESIGNATION", typeof(string));
            dt.Columns.Add("ADRESSE", typeof(string));
            dt.Columns.Add("CP", typeof(string));
            dt.Columns.Add("VILLE", typeof(string));
            dt.Columns.Add("__ForeColor_All", typeof(string));
            return dt;
        }
    }
}
