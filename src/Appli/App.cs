/*
 * Static application services for a desktop client that works against a SQL Server database
 * through the shared Pold connection. They cover start-up initialisation, a per-user XML settings
 * document, export and import of stored XML definitions, and installers for a database, a Windows
 * service and an IIS-hosted API. They also handle login creation, translations, visibility rules
 * and VAT/SIRET checks. InitParameters sets the flags that later methods read (IdBesoinIsInt,
 * JournalEvtLien, ControlTvaSiren); anything reading them earlier sees their false defaults.
 * Settings flow through Config: SetConfig loads it from POLYCONFIG3, the Get/Set element methods
 * read and write lowercase encoded paths in memory, and SaveConfig writes it back. GetCopyPoly
 * produces the sequoia_copy…s XML that UpdatePolys consumes, and UpdatePolyInDb does the replace
 * for each item.
 */
using Microsoft.Win32;
using PridaRen.PolyReport;
using PridaRen.Web;
using System.Data;
using System.Diagnostics;
using System.Drawing.Text;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using static PridaRen.General;

namespace PridaRen.Appli {
	public static partial class App {
		/// <summary>
		/// These flags start false and are filled by InitParameters, so callers see false until
		/// then, even for ControlTvaSiren, whose stored parameter defaults to true.
		/// </summary>
		private static bool controlTvaSiren = false;
		public static bool ControlTvaSiren {
			get { return controlTvaSiren; }
			set { controlTvaSiren = value; }
		}

		/// <summary>
		/// True when BESOIN.ID is an int column; GetInitValueToConfigurateur uses it to choose
		/// between the numeric key and the Guid key.
		/// </summary>
		private static bool idBesoinIsInt = false;
		public static bool IdBesoinIsInt {
			get { return idBesoinIsInt; }
			set { idBesoinIsInt = value; }
		}

		private static bool configurateurAutoOpen = false;
		public static bool ConfigurateurAutoOpen {
			get { return configurateurAutoOpen; }
			set { configurateurAutoOpen = value; }
		}
		public static void InitParameters() {
			// Runs first so that the INFORMATION_SCHEMA checks below see any columns the update
			// scripts add; it only acts for dbo.
			Update_DataBase();
			// A missing parameter counts as "true", so the check stays on unless the parameter
			// says otherwise; the comparison ignores case.
			ControlTvaSiren = (Pold.GetParameter("Controle TVA - Siret", "true") ?? "").Equals("true", StringComparison.CurrentCultureIgnoreCase);
			// The scalar is turned into text, so a missing column gives an empty string and the
			// flag stays false.
			IdBesoinIsInt = $"{Pold.GetDataScalar("SELECT DATA_TYPE FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'BESOIN' AND COLUMN_NAME = 'ID'")}".Equals("int", StringComparison.CurrentCultureIgnoreCase);
			ConfigurateurAutoOpen = (Pold.GetParameter("Configurateur:Ouverture Auto", "False") ?? "").Equals("true", StringComparison.CurrentCultureIgnoreCase);
			// The COUNT(*) text equals "1" only when SYS_JOURNAL_EVT has a LIEN column;
			// InsertJournalEvt then writes the extra table and link columns.
			JournalEvtLien = $"{Pold.GetDataScalar("SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'SYS_JOURNAL_EVT' AND COLUMN_NAME = 'LIEN'")}" == "1";
			ApiUrl = Pold.GetParameter("API Adresse", "");
			General.LoadTraduction("", "");
			// Makes sure the temp folder under the current working directory exists.
			TestDirectory(Path.GetFullPath("temp"));
			// Start-up does not wait for AutoStart or the data import; DownloadXmlDataForSequoia
			// is async void, so this task ends at its first await, not when the import finishes.
			Task.Run(() => { Pold.ExecuteQuery("EXEC AutoStart"); DownloadXmlDataForSequoia(); });
		}
		//Detecte si on a les droits admin
		public static bool RunAsAdmin() {
			// Non-Windows platforms report false; on Windows the result is membership of the
			// built-in Administrators role for the current process identity.
			if (!OperatingSystem.IsWindows()) return false;
			var identity = WindowsIdentity.GetCurrent();
			var principal = new WindowsPrincipal(identity);
			return principal.IsInRole(WindowsBuiltInRole.Administrator);
		}
		/// <summary>
		/// Parsed on first use by Xelt, or earlier by an explicit LoadXElements call.
		/// </summary>
		private static XDocument? XElements;
		/// <summary>
		/// Reads the embedded XElements.xml resource; calling it again reparses and replaces the
		/// document.
		/// </summary>
		public static void LoadXElements() {
			XElements = XDocument.Parse(GetStringOfResource("XElements.xml"));
		}
		/// <summary>
		/// Finds the first child of the resource root whose name equals name and returns that
		/// child's first node as an XElement, so each named entry wraps one template element. A
		/// missing name or an empty entry yields a new &lt;empty/&gt; element.
		/// </summary>
		public static XElement Xelt(string name) {
			if (XElements == null) LoadXElements();
			return (XElement?)XElements?.Root?.Elements()?.FirstOrDefault(e => e.Name == name)?.FirstNode ?? new XElement("empty");
		}

		/// <summary>
		/// Per-user settings document; every getter and setter below treats its first child node as
		/// the root.
		/// </summary>
		private static XmlDocument? config;
		public static XmlDocument? Config { get => config; set => config = value; }

		private static bool journalEvtLien;
		public static bool JournalEvtLien { get => journalEvtLien; set => journalEvtLien = value; }

		/// <summary>
		/// Relative to the current working directory; VerifPersoFunctions copies into it and
		/// ExecutePersoFunctions launches from it.
		/// </summary>
		private static string fonctionsPersoDir = "Fonctions Perso";
		public static string FonctionsPersoDir { get => fonctionsPersoDir; set => fonctionsPersoDir = value; }

		/// <summary>
		/// Walks path one segment at a time from xml, reusing the first matching child or appending
		/// a new element, and returns the deepest element. Empty segments from leading, trailing or
		/// doubled slashes are skipped. Example: "grid/col" on &lt;config/&gt; yields
		/// &lt;config&gt;&lt;grid&gt;&lt;col/&gt;&lt;/grid&gt;&lt;/config&gt; and returns col; a
		/// second call reuses both. A null xml stays null and the result is null.
		/// </summary>
		public static XmlElement? CreateXmlElement(string path, XmlElement? xml) {
			XmlElement? el;
			foreach (var item in path.Split('/')) {
				if (item != "") {
					// Each segment is evaluated as an XPath expression relative to the current
					// element, which is why callers pass names already encoded by GetPathXml.
					el = xml?.SelectSingleNode(item) as XmlElement;
					if (el == null) xml = xml?.AppendChild(xml.OwnerDocument.CreateElement(item)) as XmlElement;
					else xml = el;
				}
			}
			return xml;
		}

		/// <summary>
		/// Reads the value attribute of the element at path. No document, a path ending in '/', a
		/// missing element or an XPath that cannot be evaluated all give emptyvalue. An element
		/// that has no value attribute returns "" rather than emptyvalue, because GetAttribute
		/// returns an empty string.
		/// </summary>
		public static string GetConfigElement(string path, string emptyvalue) {
			if (Config == null) return emptyvalue;
			if (path.EndsWith('/')) return emptyvalue;
			path = GetPathXml(path);
			XmlElement? el = null;
			try {
				el = Config?.ChildNodes[0]?.SelectSingleNode(path) as XmlElement;
			}
			catch { }
			if (el == null) return emptyvalue;
			return el.GetAttribute("value");
		}
		/// <summary>
		/// Same lookup as GetConfigElement but for any attribute, and here an empty or absent
		/// attribute also falls back to emptyValue.
		/// </summary>
		public static string GetConfigElementPZ(string path, string att, string emptyValue) {
			if (Config == null) return emptyValue;
			path = GetPathXml(path);
			try {
				XmlElement? el = Config?.ChildNodes[0]?.SelectSingleNode(path) as XmlElement;
				if (el == null) return emptyValue;
				return el.GetAttribute(att) == "" ? emptyValue : el.GetAttribute(att);
			}
			catch { }
			return emptyValue;
		}

		//Encode le PATH pour xml
		public static string GetPathXml(string path) {
			// Encodes each segment with XmlConvert.EncodeName so spaces and other invalid name
			// characters become escape sequences, rejoins with '/', drops the trailing slash and
			// lowercases. Example: "Grid/My Col" becomes "grid/my_x0020_col". Lowercasing happens
			// after encoding, so paths that differ only in case address the same element.
			string xml = "";
			foreach (var item in path.Split("/")) {
				xml += XmlConvert.EncodeName(item) + "/";
			}
			return xml[..^1].ToLower();
		}
		/// <summary>
		/// Replaces Config with the General row of the connected database user that has the lowest
		/// ID, or with an empty &lt;config/&gt; root when there is none.
		/// </summary>
		public static void SetConfig() {
			string xml = "";
			if (xml == "") {
				xml = $"{Pold.GetDataScalar("SELECT TOP 1 XML FROM POLYCONFIG3 WHERE UTILISATEUR = USER AND PARAMETRE LIKE 'General' ORDER BY ID")}";
				if (xml == "") xml = "<config/>";
			}
			Config = new XmlDocument();
			Config.LoadXml(xml);
		}
		/// <summary>
		/// Writes the whole InnerXml of Config as the General row of Pold.Username, inserting the
		/// row the first time and updating it afterwards. Nothing is saved without a loaded
		/// document or with an empty user name. Quotes are doubled so the XML can sit inside a SQL
		/// string literal.
		/// </summary>
		public static void SaveConfig() {
			if (config == null || Pold == null) return;
			string user = Pold.Username;
			if (user == "") return;
			string userSql = $"{user}".Replace("'", "''");
			string par = "General";
			string sql = $"SELECT UTILISATEUR FROM POLYCONFIG3 WHERE UTILISATEUR = '{userSql}' AND PARAMETRE = '{par}'";
			// A null scalar means no row exists yet for this user and parameter.
			if (Pold.GetDataScalar(sql) == null) {
				sql = $"INSERT POLYCONFIG3(UTILISATEUR, PARAMETRE, XML) SELECT '{userSql}','{par}','{config.InnerXml.Replace("'", "''")}'";
			}
			else {
				sql = $"UPDATE POLYCONFIG3 SET XML = '{config.InnerXml.Replace("'", "''")}' WHERE UTILISATEUR = '{userSql}' AND PARAMETRE = '{par}'";
			}
			Pold.ExecuteQuery(sql);
		}

		/// <summary>
		/// Creates a document with a Config root if none is loaded, then creates the encoded path
		/// under the first child node and sets its value attribute; the change stays in memory
		/// until SaveConfig.
		/// </summary>
		public static void SetConfigElement(string path, string value) {
			path = GetPathXml(path);
			if (config == null) {
				config = new XmlDocument();
				config.AppendChild(config.CreateElement("Config"));
			}
			XmlElement? el = config?.ChildNodes[0] as XmlElement;
			if (el != null) {
				el = CreateXmlElement(path, el);
				if (el != null) el.SetAttribute("value", value);
			}
		}
		/// <summary>
		/// Like SetConfigElement but sets the named attribute; the root created when nothing is
		/// loaded is named config.
		/// </summary>
		public static void SetConfigElementPZ(string path, string att, string value) {
			path = GetPathXml(path);
			if (config == null) {
				config = new XmlDocument();
				config.AppendChild(config.CreateElement("config"));
			}
			XmlElement? el = config?.ChildNodes[0] as XmlElement;
			if (el != null) {
				el = CreateXmlElement(path, el);
				if (el != null) el.SetAttribute(att, value);
			}
		}

		/// <summary>
		/// Serialises a stored definition, and optionally its children, into the copy format that
		/// UpdatePolys reads back.
		/// </summary>
		public static string GetCopyPoly(string type, string id, bool copyChild, XDocument? doc = null) {
			// Recursive calls pass the same doc, so every child copy is appended under one root
			// such as <sequoia_copypelsanexs>.
			if (doc == null) doc = XDocument.Parse($"<sequoia_copy" + type + "s/>");
			// Each copied item is wrapped as <new{type} {type}id="id">; UpdatePolys reads the ID
			// back from that attribute.
			XElement xel = XElement.Parse(@$"<new{type} {type}id=""{id}""/>");
			doc.Root?.Add(xel);
			string ID = id.Replace("'", "''");
			if (type == "pelsanex") {
				// The stored definition becomes a child of the wrapper, and any menu stored under
				// the same ID is added inside that definition, where UpdatePolys detaches a
				// polymenus element again.
				string xml = Pold.GetDataScalar(@"SELECT XML FROM PELSANEX3 WHERE ID = '" + ID + "'")?.ToString() ?? "";
				xel.Add(XElement.Parse(xml));
				xml = Pold.GetDataScalar(@"SELECT XML FROM POLYMENU3 WHERE ID = '" + ID + "'")?.ToString() ?? "";
				if (xml != "") xel.Element(type)?.Add(XElement.Parse(xml));
				if (copyChild) {
					// Child definitions are found through attachment actions of type "Pelsanex
					// Secondaire", whose PARAMETERS text holds the child ID before the first '¶'.
					// Example: "Sub1¶x" copies Sub1; a '¶' at position 0 would leave an empty ID
					// and is skipped.
					XElement? xAttachs = xel.XPathSelectElement("pelsanex/head/attachpol");
					if (xAttachs != null) {
						foreach (var xAttach in xAttachs.Elements()) {
							XElement? xaction = xAttach.XPathSelectElement("Action/actionlist/DocumentElement/actionlist");
							if (xaction != null) {
								if (xaction.Element("ACTION")?.Value == "Pelsanex Secondaire") {
									string? param_poly = xaction.Element("PARAMETERS")?.Value;
									if (param_poly != null && param_poly.IndexOf("¶") > 0) {
										GetCopyPoly(type, param_poly[..param_poly.IndexOf("¶")], copyChild, doc);
									}
								}
							}
						}
					}
				}
			}
			else { //polyreport
				// Every type other than pelsanex reads from POLYREPORT.
				xel.Add(XElement.Parse(Pold.GetDataScalar(@"SELECT XML FROM POLYREPORT WHERE ID = '" + ID + "'")?.ToString() ?? ""));
				if (copyChild) {
					// Records subreport names already copied from this report, so a subreport used
					// several times is fetched once per parent; the list is not shared with the
					// recursive calls.
					List<string> reports = new();
					// The subreports are collected into a list before the recursive calls add to
					// the same document.
					foreach (XElement xSubReport in xel.Descendants("subreport").ToList()) {
						string reportname = xSubReport.Attribute("reportname")?.Value ?? "";
						if (!reports.Contains(reportname)) {
							reports.Add(reportname);
							GetCopyPoly(type, reportname, copyChild, doc);
						}
					}
				}
			}
			// Returns the whole shared document, so a nested call's return value also contains
			// everything copied so far.
			return doc.ToString();
		}

		/// <summary>
		/// The schema update runs only for the dbo user and never on SQPX_BASE. SQPR databases get
		/// the SQPR_Init script before the general update script, then Sys_Security and the generic
		/// definitions run.
		/// </summary>
		public static void Update_DataBase() {
			if ((Pold.Username ?? "").Equals("dbo", StringComparison.CurrentCultureIgnoreCase) && Pold.Database != "SQPX_BASE") {
				//SQPR_Init est appelé dans UPDATE_DATABASE mais uniquement dans le cadre de SQPR!!
				if ((Pold.Database ?? "").StartsWith("SQPR")) Pold.ExecuteQueries(GetStringOfResource("SQPR_Init.SQL"), false, 0, "SQPR_Init.SQL");
				Pold.ExecuteQueries(GetStringOfResource("Update_DataBase.SQL"), false, 0, "Update_DataBase.SQL");
				Pold.ExecuteQuery("EXEC Sys_Security");
				//Installe les polyréports génériques à chaque update
				UpdateGenericPolys();
			}
		}

		// Serveur de téléchargement (données, bases, services, API, TeamViewer), réglable
		public static string DownloadUrl = "https://downloads.example";
		/// <summary>
		/// Imports reference rows published for the running General.Version. It downloads an XML
		/// DataSet once per version, then for each table updates existing rows or inserts new ones
		/// through Pold. Because it is async void, callers cannot await it or observe when it
		/// completes.
		/// </summary>
		public static async void DownloadXmlDataForSequoia() {
			//Sauf pour les SQPX
			if (Pold.Database == "SQPX_BASE") {
				// SQPX_BASE on these two servers is skipped; SQPX_BASE elsewhere is still
				// processed.
				if (Pold.Server == "dbhost.example\\SQL2022" || Pold.Server == "192.168.10.50\\SQL2022") return;
			}
			//Déjà téléchargé ?
			if (Pold.GetParameter("DownloadXmlDataForSequoia", "") == General.Version) return;
			// Any earlier temp file is removed so the File.Exists test after the download reflects
			// this download only.
			string filename = GetTmpFile("UpdateDataForSequoia.xml");
			if (File.Exists(filename)) File.Delete(filename);
			try {
				// The file name carries the version with dots replaced, so version 3.2.1 requests
				// UpdateDataForSequoia_3_2_1.xml.
				await PridaRen.Web.Http.DownloadFile($"{DownloadUrl}/Sequoia_Datas/UpdateDataForSequoia_{General.Version.Replace(".", "_")}.xml", filename, "Téléchargmeent Données Update Séquoia", false);
				if (!File.Exists(filename)) return;
				//Variable connexion à config pour ne pas relancer à chaque ouverture de base de données
				Pold.SetParameter("DownloadXmlDataForSequoia", General.Version);
			}
			catch { return; }
			//--------
			DataSet ds = new();
			// XmlReadMode.Auto takes the schema from the file when present or infers one; each
			// resulting DataTable is named after a database table.
			ds.ReadXml(filename, XmlReadMode.Auto);
			foreach (DataTable dt in ds.Tables) {
				// Loads the current database table so that its PrimaryKey defines which columns
				// make up the row key below.
				DataTable dtMain = Pold.GetDataQuery("SELECT * FROM " + dt.TableName, dt.TableName, false, true);
				if (dtMain != null) {
					// Attached so that the database table can be reached from each row through
					// dr.Table.ExtendedProperties.
					dt.ExtendedProperties.Add("TableMain", dtMain);
					if (dt.TableName == "SYS_COULEUR") {
						// Model colour rows, whose user starts with __MODELE__, are removed before
						// the import adds them again.
						Pold.ExecuteQuery("DELETE SYS_COULEUR WHERE LEFT(UTILISATEUR,10) = '__MODELE__'");
					}
					foreach (DataRow dr in dt.Rows) {
						// Builds the key as each primary-key value followed by ';', so values A
						// and 12 give "A;12;".
						string? primaryKey = "";
						foreach (DataColumn dc in dtMain.PrimaryKey) {
							primaryKey += $"{dr[dc.ColumnName]};";
						}
						string w = Pold.GetPrimaryWhere(dr);
						// Selects the key text itself as a literal from the rows matching the
						// primary-key filter. Getting the same text back (ignoring case) means the
						// row already exists; otherwise the result is empty and the row is
						// inserted.
						if ($"{Pold.GetDataScalar($"SELECT '{primaryKey.Replace("'", "''")}' FROM {dtMain.TableName}{w}")}".Equals(primaryKey, StringComparison.CurrentCultureIgnoreCase)) {
							// Existing rows whose key text starts with "flash" are left as they
							// are; other existing rows are overwritten.
							if (!primaryKey.StartsWith("flash", StringComparison.CurrentCultureIgnoreCase)) {
								// AcceptChanges puts the loaded row in the Unchanged state before
								// it is saved with the update options.
								dr.AcceptChanges();
								Pold.SaveDataRow(dr, false, "*");
							}
						}
						else {
							Pold.SaveDataRow(dr);
						}
					}
				}
			}
		}

		//Installe les Polyréports qui doivent être dispo pour tous à chaque nouvelle DLL
		public static void UpdateGenericPolys() {
			// The first four characters of the database name, uppercased, select the embedded
			// resource, so database Sqpr_Demo reads Update_Polys_SQPR.txt.
			string p = (Pold.Database?.Substring(0, 4) ?? "").ToUpper();
			string polyRepos = GetStringOfResource("Update_Polys_" + p + ".txt");
			// The resource's first line is a version string and the rest, after its CRLF, is the
			// XML; installation runs only when that version differs from the stored Update_Polys
			// value.
			string ver = polyRepos.Split("\r\n")[0];
			polyRepos = polyRepos[(ver.Length + 2)..];
			if (Pold.GetConfig("Update_Polys") != ver) {
				// SQPR databases collect the menus under General and others under Nouveautés; that
				// menu row is recreated empty on each run.
				string dest = p == "SQPR" ? "General" : "Nouveautés";
				Pold.ExecuteQuery($"DELETE POLYMENU3 WHERE ID = '{dest}'; INSERT POLYMENU3(ID, XML) SELECT '{dest}', '<polymenus/>'");
				XDocument mainpolym = XDocument.Parse($"{Pold.GetDataScalar("SELECT XML FROM POLYMENU3 WHERE ID = '" + dest + "'")}");
				// The version is stored before the definitions themselves are installed.
				Pold.SetConfig("Update_Polys", ver);
				XDocument xd = XDocument.Parse(polyRepos);
				string type;
				if (xd.Root == null) return;
				foreach (var x in xd.Root.Elements()) {
					// The group name decides the type: sequoia_copypelsanexs gives pelsanex,
					// sequoia_copymenus gives menu, and anything else gives polyreport.
					type = x.Name == "sequoia_copypelsanexs" ? "pelsanex" : (x.Name == "sequoia_copymenus" ? "menu" : "polyreport");
					foreach (var y in x.Elements()) {
						if (type == "menu") {
							// Menu entries are gathered into the single destination menu, which is
							// written once at the end.
							mainpolym.Root?.Add(XElement.Parse($"{y}"));
						}
						else {
							// Each item is wrapped alone in its group element so that UpdatePolys
							// stores it under its own ID without prompting.
							UpdatePolys(type, $"<{x.Name}>{y}</{x.Name}>", true);
						}
					}
				}
				Pold.ExecuteQuery($"UPDATE POLYMENU3 SET XML = '{$"{mainpolym}".Replace("'", "''")}' WHERE ID = '{dest}'");
			}
		}

		/// <summary>Duplique un ou plusieurs pelsanex(s)</summary>
		/// <param name="type">pelsanex ou polyreport</param>
		/// <param name="xml">fragment xml</param>
		/// <return>l'ID du poly </return>
		public static string UpdatePolys(string type, string xml, bool WithoutInteraction) {
			// Imports the sequoia_copy…s XML produced by GetCopyPoly. Each wrapper's {type}id
			// attribute gives the ID, its {type} child is stored through UpdatePolyInDb, and a
			// polymenus child is split off and stored as a menu under the same ID. Returns the
			// first ID written, or "" when the XML is empty, has another root or the user cancels.
			string? firstId = null;
			//Synchro XML like
			if (string.IsNullOrEmpty(xml)) return "";
			// Only the two copy roots are accepted, and the test is on the raw text, so leading
			// whitespace or an XML declaration also fails it.
			if (!(xml.StartsWith("<sequoia_copypelsanexs") || xml.StartsWith("<sequoia_copypolyreports"))) {
				if (!WithoutInteraction) ShowMsg("Les données dans votre presse-papier ne sont pas conforme");
				return "";
			}

			XDocument xd = XDocument.Parse(xml);
			if (xd.Root == null) return "";
			foreach (var x in xd.Root.Elements()) {
				// type must match the wrapper's attribute prefix, for example pelsanexid for
				// pelsanex; a missing attribute gives an empty ID.
				string id = x.Attribute(type + "id")?.Value ?? "";
				XElement? xel = x.Element(type);
				if (xel != null) {
					XElement? menus = xel.Element("polymenus");
					if (!WithoutInteraction) {
						// Asks again while a row with that ID exists (pelsanex is looked up in
						// pelsanex3) and the user refuses replacement. An empty answer ends the
						// whole import, and items already stored stay in place.
						do {
							id = ShowMsg("Nom de votre " + type, TypeMessage.Question, id, "Duplication de " + type)?.Result ?? "";
							if (id == "") return "";
						} while ((int)(Pold.GetDataScalar($"SELECT COUNT(*) FROM {type.Replace("pelsanex", "pelsanex3")} WHERE ID = '{id.Replace("'", "''")}'") ?? 0) > 0 && ShowMsg("Attention, ce " + type + " existe déjà, voulez-vous le remplacer", TypeMessage.YesNo).Response == MessageResponse.No);
					}
					firstId ??= id;
					// Removing polymenus first keeps the menu out of the definition XML that is
					// stored.
					menus?.Remove(); UpdatePolyInDb(type, id, xel);
					if (menus != null) UpdatePolyInDb("menu", id, menus);
				}
			}
			return firstId ?? "";
		}

		/// <summary>
		/// Replaces the row with this ID by deleting and inserting in one batch. pelsanex maps to
		/// table pelsanex3, menu to POLYMENU3, and any other type is used as the table name. A
		/// wrapper whose name starts with "new" is unwrapped to its first child, or to
		/// &lt;empty/&gt; if it has none.
		/// </summary>
		public static void UpdatePolyInDb(string type, string id, XElement e) {
			if (type != "menu") {
				type = type == "pelsanex" ? "pelsanex3" : type;
				if (e.Name.LocalName.StartsWith("new", StringComparison.CurrentCultureIgnoreCase))
					e = e.Elements().FirstOrDefault() ?? new XElement("empty");
				Pold.ExecuteQuery($"DELETE {type} WHERE ID = '{id.Replace("'", "''")}' INSERT {type}(ID, XML) SELECT '{id.Replace("'", "''")}','{e.ToString().Replace("'", "''")}'");
			}
			else {
				Pold.ExecuteQuery($"DELETE POLYMENU3 WHERE ID = '{id.Replace("'", "''")}' INSERT POLYMENU3(ID, XML) SELECT '{id.Replace("'", "''")}','{e.ToString().Replace("'", "''")}'");
			}
		}
		/// <summary>
		/// Returns true when LaunchAppAdmin is set; otherwise it offers to restart elevated.
		/// Accepting starts the same executable with the runas verb and exits this process. If
		/// starting fails, for instance when the elevation prompt is refused, the error is shown
		/// and false is returned.
		/// </summary>
		public static bool CheckAdminPrivileges() {
			if (!LaunchAppAdmin) {
				if (ShowMsg("Vous devez lancer l'application en mode Administrateur afin d'installer correctement l'API\r\nVoulez-vous redémarrer", TypeMessage.YesNo).Response == MessageResponse.Yes) {
					try {
						// UseShellExecute is required for the runas verb to request elevation.
						Process.Start(new ProcessStartInfo { UseShellExecute = true, WorkingDirectory = Environment.CurrentDirectory, FileName = Environment.ProcessPath, Verb = "runas" });
						Environment.Exit(0);
					}
					catch (Exception ex) { ShowMsg(ex.Message); }
					return false;
				}
				return false;
			}
			return true; // déjà admin elevé
		}

		/// <summary>
		/// Runs dotnet --list-runtimes and looks for the exact text "Microsoft.AspNetCore.App "
		/// plus version, so 9.0.0 does not match an installed 9.0.1. If dotnet cannot be started,
		/// the result is false.
		/// </summary>
		public static bool IsAspNetCoreRuntimeInstalled(string version) {
			try {
				var process = Process.Start(new ProcessStartInfo {
					FileName = "dotnet",
					Arguments = "--list-runtimes",
					RedirectStandardOutput = true,
					UseShellExecute = false,
					CreateNoWindow = true,
				});
				// ReadToEnd blocks until the process closes its output.
				var output = process?.StandardOutput.ReadToEnd() ?? "";
				return output.Contains("Microsoft.AspNetCore.App " + version);
			}
			catch { }
			return false;
		}

		/// <summary>
		/// Sets up a database from a backup. Through master it enables SQL logins and the sa
		/// password, asks before overwriting an existing database, creates the working folders,
		/// restores the backup (downloading it first when none is given) and stores the folder
		/// paths as parameters in the new database. It is async void, so callers regain control at
		/// the first await.
		/// </summary>
		public static async void InstallBase(string DiretoryInstall, string restoreFileName, string server, string dataBase, string password) {
			//VERIF SI BASE EXISTANTE
			PolyData pold = new(server, "master", "", "", true);
			//AUTORISER SQL SERVER EN CONNEXION SQL (même si la BASE doit être SA)
			pold.ExecuteQuery(@"EXEC xp_instance_regwrite N'HKEY_LOCAL_MACHINE', N'Software\Microsoft\MSSQLServer\MSSQLServer', N'LoginMode', REG_DWORD, 2");
			// sa is enabled and given the supplied password because the restored database is
			// opened as sa afterwards.
			pold.ExecuteQuery("ALTER LOGIN [sa] ENABLE");
			pold.ExecuteQuery("ALTER LOGIN [sa] WITH PASSWORD=N'" + password.Replace("'", "''") + "'");
			//Nom Base
			if ($"{pold.GetDataScalar("SELECT name FROM sys.databases WHERE name = '" + dataBase.Replace("'", "''") + "'")}".Equals(dataBase, StringComparison.CurrentCultureIgnoreCase)) {
				if (ShowMsg("Nom de Base de données déjà existante, Voulez-vous l'écraser ?", TypeMessage.YesNo).Response == MessageResponse.No) return;
				ShowMsg("Déconnexion de la base de données existante, cela peut prendre quelques secondes...");
				//tue les connexions existantes
				try { pold.ExecuteQuery("ALTER DATABASE [" + dataBase.Replace("]", "]]") + "] SET SINGLE_USER WITH ROLLBACK IMMEDIATE"); } catch { }
			}
			//CREE LES REPERTOIRES LOCAUX EN FONCTION DE LA BASE
			TestDirectory(DiretoryInstall);
			TestDirectory(DiretoryInstall + "\\Bases");
			TestDirectory(DiretoryInstall + "\\Ged");
			TestDirectory(DiretoryInstall + "\\Api");
			TestDirectory(DiretoryInstall + "\\Service");
			TestDirectory(DiretoryInstall + "\\Sauvegarde");
			TestDirectory(DiretoryInstall + "\\Statistiques");
			TestDirectory(DiretoryInstall + "\\Factures");
			//CHARGER LA BASE
			bool delFile = false;
			// An empty restoreFileName means the backup is downloaded into Bases and deleted after
			// the restore.
			if (restoreFileName == "") {
				delFile = true;
				restoreFileName = DiretoryInstall + "\\Bases\\SQPX.bak";
				//RESTAURATION ONLINE
				await PridaRen.Web.Http.DownloadFile(DownloadUrl + "/LANDEVIK//SQPX.bak", restoreFileName, "Téléchargement base de données");
			}
			// The data and log files take the database name, so database Demo under C:\Inst gives
			// C:\Inst\Bases\Demo.mdf and Demo.ldf.
			string restorePath = DiretoryInstall + "\\Bases\\" + dataBase + ".";
			// The logical file names in the MOVE clauses must exist in the backup being restored.
			int restored = pold.ExecuteQuery(@$"RESTORE DATABASE [{dataBase.Replace("]", "]]")}] FILE = N'SEQUOIA_PX' FROM  DISK = N'{restoreFileName.Replace("'", "''")}' WITH  FILE = 1,  MOVE N'SEQUOIA_PX' TO N'{restorePath.Replace("'", "''")}mdf', MOVE N'SEQUOIA_PX_log' TO N'{restorePath.Replace("'", "''")}ldf', REPLACE, NOUNLOAD",
				true);
			if (delFile) File.Delete(restoreFileName);
			// A -2 result from ExecuteQuery is treated as failure and LastError is shown.
			if (restored == -2) { ShowMsg("La restauration de la base de données a échoué : " + pold.LastError, TypeMessage.Error); return; }
			//Création table
			pold = new PolyData(server, dataBase, "sa", password, false);
			pold.SetParameter("Répertoire GED", DiretoryInstall + "\\Ged");
			pold.SetParameter("Répertoire API", DiretoryInstall + "\\Api");
			pold.SetParameter("Répertoire Service", DiretoryInstall + "\\Service");
			pold.SetParameter("Répertoire Sauvegarde", DiretoryInstall + "\\Sauvegarde");
			pold.SetParameter("Répertoire Statistiques", DiretoryInstall + "\\Statistiques");
			pold.SetParameter("Répertoire Archive Factures", DiretoryInstall + "\\Factures");
			ShowMsg("Votre base de données à été installée avec succès", TypeMessage.Ok);
		}

		/// <summary>
		/// Reinstalls the Windows service for this connection. It records the connection in the
		/// service's config file, removes both known service names through an elevated script,
		/// downloads and extracts the service package, then creates and starts an auto-start
		/// service. With stopServiceOnly it only drops this connection from the config and removes
		/// the services.
		/// </summary>
		public static async Task InstallService(string connectionString, bool stopServiceOnly = false) {
			ShowMsg("Installation du service Windows");
			if (!CheckAdminPrivileges()) return;
			try {
				PolyData pold = new(connectionString);
				string dirApi = pold.GetParameter("Répertoire Service", "");
				// Windows-authenticated connections are refused because the config line stores an
				// sa login with its password.
				if (pold.WinCnx) {
					ShowMsg("Pour des raisons de stratégie de compte, vous devez être connecté en SA (et non en connexion Windows) pour arrêter ou lancer le service Séquoia.", TypeMessage.Error);
					return;
				}
				if (dirApi == "") {
					ShowMsg("Le répertoire du service n'est pas défini dans la table des paramètres.", TypeMessage.Error);
					return;
				}

				TestDirectory(dirApi);
				//MAJ Config
				string ini = dirApi + "\\LANDEVIKServices.config";
				string ps1File = dirApi + "\\InstallService.ps1";
				string cfg1 = "";
				if (File.Exists(ini)) cfg1 = File.ReadAllText(ini);
				// Each config line holds server, database, sa, the encrypted password and the
				// WinCnx flag, separated by 'Ð'; the line for this connection goes first.
				string newCfg = stopServiceOnly ? "" : $"{pold.Server}Ð{pold.Database}ÐsaÐ{Crypt(pold.PassWord(), "")}Ð{pold.WinCnx}\r\n";

				//Supprime cette connexion du fichier
				foreach (var rg in cfg1.Split("\r\n")) {
					// Lines of other connections are kept; lines beginning with this server and
					// database are dropped, so the current connection appears once.
					if (!rg.StartsWith(pold.Server + "Ð" + pold.Database) && rg != "") newCfg += rg + "\r\n";
				}
				//réécrit le fichier
				if (File.Exists(ini)) File.Delete(ini);
				// When no line is left, the file stays deleted.
				if (newCfg != "") File.WriteAllText(ini, newCfg);

				//Suppression des services en cours
				cfg1 = "sc.exe stop SQPX_Services\r\n" +
						 "sc.exe delete SQPX_Services\r\n" +
						 "sc.exe stop LANDEVIKServices\r\n" +
						 "sc.exe delete LANDEVIKServices\r\n";

				// The stop/delete script covers both the older and the current service name.
				File.WriteAllText(ps1File, cfg1);

				Process p = new() //elevation
				{
					StartInfo = new ProcessStartInfo {
						FileName = "powershell.exe",
						Verb = "runas",
						UseShellExecute = true,
						Arguments = "-NoProfile -ExecutionPolicy Bypass -File \"" + ps1File + "\"",
						CreateNoWindow = true,
						WindowStyle = ProcessWindowStyle.Hidden
					}
				};
				p.Start();
				// Waiting lets the removal finish before the same script file is overwritten and
				// the binaries are replaced.
				p.WaitForExit();

				if (stopServiceOnly) return;
				try {
					//Téléchargement du fichier
					string zipFile = dirApi + "\\LANDEVIKServices.zip";
					if (File.Exists(zipFile)) File.Delete(zipFile);
					await PridaRen.Web.Http.DownloadFile(DownloadUrl + "/LANDEVIK//LANDEVIKServices.zip", zipFile, "Chargement fichier service");
					if (!File.Exists(zipFile)) { ShowMsg("Le fichier LANDEVIKServices.exe n'a pas été téléchargé.", TypeMessage.Alert); return; }
					try {
						// Existing files are overwritten; an extraction error is shown but the
						// service is still created.
						ZipFile.ExtractToDirectory(zipFile, dirApi, true);
					}
					catch (Exception ex) { ShowMsg(ex.Message); }

					//Nouveaux services
					cfg1 = $"sc.exe create LANDEVIKServices displayname= \"Sequoia PZ Services\" binpath= \"" + dirApi + "\\LANDEVIKServices.exe\" start= auto\r\n" +
							 "sc.exe start LANDEVIKServices\r\n";
					File.WriteAllText(ps1File, cfg1);

					// This second elevated script is not waited for, so the zip is deleted and the
					// completion message shown while the service may still be starting.
					Process.Start(new ProcessStartInfo //elevation
					{
						FileName = "powershell.exe",
						Verb = "runas",
						UseShellExecute = true,
						Arguments = "-NoProfile -ExecutionPolicy Bypass -File \"" + ps1File + "\""
					});
					try {
						File.Delete(zipFile);
					}
					catch { }
				}
				catch (Exception ex) {
					ShowMsg("Erreur lors de l'installation\r\n" + ex.Message, TypeMessage.Error);
				}
				ShowMsg("Traitement Terminé");
			}
			catch (Exception ex) {
				ShowMsg(ex.Message, TypeMessage.Error);
			}
		}
		// Téléchargement du runtime ASP.NET, réglable
		public static string AspNetUrl = "https://dotnet.microsoft.com/fr-fr/download/dotnet/thank-you";
		/// <summary>
		/// Deploys the web API into an IIS site on port 20032. It resolves and saves the API folder
		/// and fetches the ASP.NET Core 9.0.0 runtime and hosting bundle installers when that
		/// runtime is missing, with the user confirming after each. It then creates the site if
		/// needed, stops it, empties the folder, extracts the downloaded package and starts the
		/// site again.
		/// </summary>
		public static async Task InstallAPI(string ConnectionString) {
			ShowMsg("Installation de l'API");
			if (!CheckAdminPrivileges()) return;
			try {
				PolyData pold = new(ConnectionString);
				string DirAPI = pold.GetParameter("Répertoire API", "");
				// When no folder is stored, the {OpenDirectory:} placeholder is resolved by
				// ReplaceAcc and its result becomes the folder.
				if (DirAPI == "") DirAPI = ReplaceAcc((List<DataRow>?)null, "{OpenDirectory:}");
				TestDirectory(DirAPI);
				pold.SetParameter("Répertoire API", DirAPI);


				string filename = GetTmpFile("aspnet.exe");
				if (File.Exists(filename)) File.Delete(filename);
				// Only the exact 9.0.0 runtime counts; see IsAspNetCoreRuntimeInstalled.
				if (!IsAspNetCoreRuntimeInstalled("9.0.0")) {
					string url = AspNetUrl + "/runtime-aspnetcore-9.0.0-windows-x64-installer";
					await PridaRen.Web.Http.DownloadFile(url, filename, "Téléchargement ASP.NET");
					if (ShowMsg("Appuyer sur Ok une fois avoir installé ASP.NET\r\nEn cas de problème, vous pouvez télécharger à l'adresse suivante : \r\n" + url, TypeMessage.OkCancel).Response == MessageResponse.Cancel) return;
					filename = GetTmpFile("bundles.exe");
					url = AspNetUrl + "/runtime-aspnetcore-9.0.0-windows-hosting-bundle-installer";
					await PridaRen.Web.Http.DownloadFile(url, filename, "Téléchargement AspNetCore pour IIS");
					if (ShowMsg("Appuyer sur Ok une fois avoir installé Hosting Bundles\r\nEn cas de problème, vous pouvez télécharger à l'adresse suivante : \r\n" + url, TypeMessage.OkCancel).Response == MessageResponse.Cancel) return;
				}
				//CREATION SITE
				const string site = "LANDEVIK_API";
				string res;
				if (!Web.IIS.IIS_SiteExists(site)) {
					res = Web.IIS.IIS_SiteCreate(site, DirAPI, 20032);
					// A failed creation stops the install only if the user cancels; OK continues
					// on the basis that the site was created by hand.
					if (res.StartsWith("ERR") && ShowMsg(res + "\r\nCréer manuellement le site sur IIS avant de cliquer sur OK", TypeMessage.OkCancel).Response == MessageResponse.Cancel) return;
				}
				ShowMsg("Arrêt du site ...");
				res = Web.IIS.IIS_SiteStop(site);
				// The pauses around the stop check give the site time to release its files before
				// they are deleted.
				Thread.Sleep(2000);
				if (res.StartsWith("ERR")) {
					ShowMsg(res + "\r\nLe site n'a pas pu s'arrêter correctement", TypeMessage.Ok);
				}
				Thread.Sleep(2000);
				ShowMsg("Suppression des fichiers ...");
				// Everything in the API folder, including subfolders, is removed so no file from
				// the previous deployment remains.
				foreach (var item in Directory.GetFiles(DirAPI)) { File.Delete(item); }
				foreach (var item in Directory.GetDirectories(DirAPI)) { Directory.Delete(item, true); }

				filename = DirAPI + "\\api.zip";
				await PridaRen.Web.Http.DownloadFile(DownloadUrl + "/LANDEVIK//LANDEVIKApi.zip", filename, "Téléchargement API");
				ZipFile.ExtractToDirectory(filename, DirAPI, true);
				File.Delete(filename);

				ShowMsg("Démarrage du site ...");
				res = Web.IIS.IIS_SiteStart(site);
				if (res.StartsWith("ERR")) {
					ShowMsg(res + "\r\nCréer manuellement le site sur IIS", TypeMessage.Ok);
					return;
				}
				ShowMsg("L'API a été installée avec succès");
				// Opens the same port the site was created on.
				FollowHyperlink("http://localhost:20032");
			}
			catch (Exception ex) { ShowMsg(ex.Message, TypeMessage.Error); }
		}

		/// <summary>
		/// Creates a database user with its server login, or only resets the password when the user
		/// already exists. For a new name it asks for confirmation, creates the login and user,
		/// grants rights, copies dbo's POLYCONFIG3 settings the user lacks, and sets the default
		/// database and language. It returns true on every path, including when the user declines.
		/// </summary>
		public static bool CreateUser(string user, string password, bool checkPolicy) {
			// Closing brackets are doubled so the name can sit inside [...] identifiers; quotes
			// are doubled separately wherever the name is a string literal.
			string login = user.Replace("]", "]]");
			if ($"{Pold.GetDataScalar($"SELECT name FROM sysusers WHERE name = '{user.Replace("'", "''")}'")}" == "") {
				if (ShowMsg("Etes-vous certain de vouloir créer l'utilisateur " + user, TypeMessage.YesNo).Response == MessageResponse.Yes) {
					if ($"{Pold.GetDataScalar("SELECT COUNT(*) FROM SYS.SYSLOGINS WHERE NAME = '" + user.Replace("'", "''") + "'")}" == "0") {
						if (user.IndexOf('\\') > 0) Pold.ExecuteQuery("CREATE LOGIN [" + login + "] FROM WINDOWS", true);
						else Pold.ExecuteQuery($"CREATE LOGIN [{login}] WITH PASSWORD = '{password.Replace("'", "''")}',DEFAULT_DATABASE=[{Pold.Database}], CHECK_EXPIRATION={(checkPolicy ? "ON" : "OFF")}, CHECK_POLICY={(checkPolicy ? "ON" : "OFF")}", true);
					}
					Pold.ExecuteQuery($"CREATE USER [{login}] FOR LOGIN [{login}]", true);
					Pold.AuthorizationForUser(user);

					// Settings are copied only if the user now exists, and only for parameters it
					// has no row for, so running this again adds no duplicates.
					if ($"{Pold.GetDataScalar("SELECT Name FROM sysusers WHERE Name ='" + user.Replace("'", "''") + "'")}" == user) {
						Pold.ExecuteQuery($"INSERT POLYCONFIG3(UTILISATEUR, PARAMETRE, XML) SELECT '{user.Replace("'", "''")}',PARAMETRE, XML FROM POLYCONFIG3 WHERE UTILISATEUR = 'dbo' AND PARAMETRE NOT IN(SELECT PARAMETRE FROM POLYCONFIG3 WHERE UTILISATEUR = '{user.Replace("'", "''")}')");
					}
					// Password policy options are appended only for SQL logins, since Windows
					// logins take none.
					Pold.ExecuteQuery($"ALTER LOGIN [{login}] WITH DEFAULT_DATABASE=[{Pold.Database}], DEFAULT_LANGUAGE=[Français]" + (user.IndexOf('\\') > 0 ? "" : $", CHECK_POLICY={(checkPolicy ? "ON" : "OFF")}, CHECK_EXPIRATION={(checkPolicy ? "ON" : "OFF")}"));
				}
			}
			else {
				Pold.ExecuteQuery($"ALTER LOGIN [{login}] WITH PASSWORD = '{password.Replace("'", "''")}'", true);
			}
			return true;
		}

		/// <summary>
		/// Loads translations for the language of the TIERS row that marks the current database
		/// user. Keys are lowercased by the query, and for a duplicated word the first row wins. No
		/// language or no rows leaves DicTraduction null, which makes Traduction return words
		/// unchanged.
		/// </summary>
		public static void LoadTraduction() {
			string lg = $"{Pold.GetDataScalar("SELECT LANGUE FROM TIERS WHERE UTILISATEUR_SEQUOIA = 1 AND DESIGNATION = USER")}";
			if (lg != "") {
				DataTable? dt = Pold.GetDataQuery("SELECT LOWER(MOT) AS MOT, RESULTAT FROM TRADUCTION WHERE LANGUE = '" + lg.Replace("'", "''") + "'");
				if (dt != null && dt.Rows.Count > 0) {
					Dictionary<string, string> dic = new();
					foreach (DataRow dr in dt.Rows) {
						if (!dic.ContainsKey($"{dr["MOT"]}")) {
							dic.Add($"{dr["MOT"]}", $"{dr["RESULTAT"]}");
						}
					}
					DicTraduction = dic;
				}
				else DicTraduction = null;
			}
			else DicTraduction = null;
		}

		/// <summary>
		/// Key of a row linked to the configurator: Id carries a Guid key and IdNum an int key (-1
		/// when unused), together with the table the call came from.
		/// </summary>
		public class Configurateur_InitValue {
			public readonly Guid? Id;
			public readonly int IdNum;
			public readonly string CallTable;
			public Configurateur_InitValue(Guid? id, int idNum, string callTable) {
				Id = id;
				IdNum = idNum;
				CallTable = callTable;
			}
		}
		/// <summary>
		/// Only LG_GLOBALE and BESOIN rows can have a configuration; the result is null for other
		/// tables or when LG_GLOBALE_CONFIGURE has no row for the key.
		/// </summary>
		public static Configurateur_InitValue? GetInitValueToConfigurateur(string callTable, DataRow dr) {
			//Retourne la clé correspondant au configurateur, null sinon
			if (callTable is "LG_GLOBALE" or "BESOIN") {
				Guid? newId = Guid.NewGuid();
				int i = -1;
				// With int BESOIN keys, IdNum holds the ID and Id keeps a fresh Guid that the
				// lookup does not use; otherwise the row's ID is read as a Guid.
				if (callTable == "BESOIN" && IdBesoinIsInt) {
					i = (int)dr["ID"];
				}
				else {
					newId = (Guid?)dr["ID"];
				}
				// Column and literal follow the same rule: an int BESOIN key gives ID_BESOIN = 42,
				// and every other case gives ID_LG = '<guid>', including BESOIN rows with Guid
				// IDs.
				if ((int)(Pold.GetDataScalar("SELECT COUNT(*) FROM LG_GLOBALE_CONFIGURE WHERE ID_" + (callTable == "LG_GLOBALE" || !IdBesoinIsInt ? "LG" : "BESOIN") + " = " + (callTable == "LG_GLOBALE" || !IdBesoinIsInt ? $"'{newId}'" : i)) ?? 0) <= 0)
					return null;
				return new(newId, i, callTable);
			}
			return null;
		}

		/// <summary>
		/// Looks the lowercased word up in DicTraduction and returns the translation. The word
		/// comes back unchanged when it is empty, no dictionary is loaded, there is no entry or the
		/// lookup throws.
		/// </summary>
		public static string Traduction(string word) {
			try {
				if ((word ?? "") == "" || DicTraduction == null) return word;
				if (DicTraduction.TryGetValue(word.ToLower(), out string? r))
					return r;
				else return word;
			}
			catch { return word; }
		}

		/// <summary>
		/// Set while a download of the tool is in progress, so concurrent calls wait instead of
		/// downloading again.
		/// </summary>
		static bool TvOnLoad = false;
		/// <summary>
		/// Launches an installed copy of the tool found through its local-machine registry key.
		/// Otherwise it keeps a copy under the user's local application data folder, downloading it
		/// when missing or when the server's Content-Length differs from the local file size, and
		/// opens it when open is true. With open false it only refreshes the copy and reports no
		/// errors.
		/// </summary>
		public static async void ShowTeamViewer(bool open) {

			try {
				RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\TeamViewer")!;
				if (key != null) {
					if (open) FollowHyperlink($"{key.GetValue("InstallationDirectory")}\\TeamViewer.exe");
					return;
				}
			}
			catch { }

			try {
				string source = DownloadUrl + "/CRRuntime/TV.exe";
				string dest = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sequoia");
				TestDirectory(dest);
				dest += "\\Tv.Exe";
				bool doit = false;
				if (File.Exists(dest)) {
					HttpResponseMessage r = await PridaRen.Web.Api.GetAsync(source, "");
					if (r.IsSuccessStatusCode) {
						if (r.Content.Headers.ContentLength > 0 && r.Content.Headers.ContentLength != new FileInfo(dest).Length) {
							doit = true;
						}
					}
				}
				else {
					doit = true;
				}
				if (doit) {
					// A call that arrives during another download polls every 500 ms until that
					// download ends, then uses the file it wrote.
					if (TvOnLoad) while (TvOnLoad) await Task.Delay(500);
					else {
						TvOnLoad = true;
						await PridaRen.Web.Http.DownloadFile(source, dest, null, open, open);
						TvOnLoad = false;
					}
				}
				if (open)
					FollowHyperlink(dest);
			}
			catch (Exception ex) {
				if (open) ShowMsg(ex.Message, TypeMessage.Error);
			}
		}

		/// <summary>
		/// Reads the menuvisibility child into a visibility table and evaluates it; an element
		/// without that child returns false.
		/// </summary>
		public static bool GetActionVisibility(XmlElement Elt) {
			DataTable dt = TablesDefinition.GetMenuVisibility();
			XmlElement? xEl = Elt.SelectSingleNode("menuvisibility") as XmlElement;
			if (xEl != null) {
				XmlUtilities.FillDataTableWithXml(xEl, dt);
				return GetActionVisibility(dt);
			}
			return false;
		}

		/// <summary>
		/// On a background task, counts the current user's follow-ups whose reminder date has
		/// passed and whose SOLDE is null or 0, and stores the number in NewAction; an error leaves
		/// the previous value.
		/// </summary>
		public static void TestActionForUser() {
			Task.Run(async () => {
				try {
					NewAction = (int?)Pold.GetDataScalar("SELECT COUNT(*) FROM TIERS_SUIVI WHERE UTILISATEUR = USER AND DATE_RAPPEL <= GETDATE() AND (SOLDE IS NULL OR SOLDE = 0)") ?? 0;
				}
				catch { }
			});
		}

		/// <summary>
		/// INVERSE on the first row flips the rule for the whole table. Rows with NON_VISIBLE = 1
		/// are looked up for the user name first, then for the user-and-groups list; without
		/// INVERSE a match returns true, and with INVERSE a match returns false. Example: a single
		/// row for userA with NON_VISIBLE 1 gives true for userA, and false once INVERSE is set. An
		/// empty table gives false.
		/// </summary>
		public static bool GetActionVisibility(DataTable dt) {
			if (dt.Rows.Count > 0) {
				bool inv = (bool)Isnull(dt.Rows[0]["INVERSE"], false);
				int count;
				// The result is spliced directly into an IN list, so it must already be quoted and
				// comma-separated.
				string userGroup = Pold.UserAndGroups();
				if (!inv) {
					count = dt.Select("UTILISATEUR IN ('" + Pold.Username + "') AND NON_VISIBLE = 1").Length;
					if (count == 0) count = dt.Select("UTILISATEUR IN (" + userGroup + ") AND NON_VISIBLE = 1").Length;
					return count >= 1;
				}
				else {
					count = dt.Select("UTILISATEUR IN ('" + Pold.Username + "') AND NON_VISIBLE = 1").Length;
					if (count == 0) count = dt.Select("UTILISATEUR IN (" + userGroup + ") AND NON_VISIBLE = 1").Length;
					return count < 1;
				}
			}
			return false;
		}

		/// <summary>
		/// Maps lowercased font family names to their .ttf file. Per-user fonts are scanned before
		/// system fonts, so TryAdd keeps the per-user file when a family exists in both. Off
		/// Windows the map is empty.
		/// </summary>
		public static Dictionary<string, string> GetComputerFont() {
			Dictionary<string, string> result = new();
			if (OperatingSystem.IsWindows()) {
				Scrutdir(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Microsoft\\Windows\\Fonts", result);
				Scrutdir(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), result);
			}
			return result;
		}
		/// <summary>
		/// Only *.ttf files are read, and a missing folder adds nothing.
		/// </summary>
		private static void Scrutdir(string dir, Dictionary<string, string> di) {
			// One collection accumulates every file in the folder, so Families also lists earlier
			// files' families; TryAdd leaves those mapped to the first file that introduced them.
			PrivateFontCollection pfc = new();
			if (!Directory.Exists(dir)) return;
			foreach (var file in Directory.GetFiles(dir, "*.ttf")) {
				pfc.AddFontFile(file);
				foreach (var item in pfc.Families) {
					di.TryAdd(item.Name.ToLower(), file);
				}
			}
		}

		/// <summary>
		/// Writes one audit row per field change, with the current database user and server time.
		/// When the LIEN column exists, the row also records the table name and, for a
		/// single-column primary key, that key's value; composite keys leave LIEN empty. Null texts
		/// are written as empty strings, since interpolating null yields nothing.
		/// </summary>
		public static void InsertJournalEvt(string? PelsanexID, string FieldName, string? OldValue, string? NewValue, DataRow dr) {
			if (JournalEvtLien) {
				string ev = "";
				//Etude du lien de l'évènement avec la clé primaire de la table principale SEULEMENT SI UNE SEULE PK
				if (dr.Table.PrimaryKey.Length == 1) {
					ev = $"{dr[dr.Table.PrimaryKey[0].ColumnName]}";
				}
				Pold.ExecuteQuery($"INSERT SYS_JOURNAL_EVT(ID, PELSANEX_ID, NOM_CHAMP, UTILISATEUR, ANCIENNE_VALEUR, NOUVELLE_VALEUR, DATE, TABLE_PRINCIPALE, LIEN) " +
				$"SELECT NEWID(),'{PelsanexID?.Replace("'", "''")}','{FieldName?.Replace("'", "''")}', USER,'{OldValue?.Replace("'", "''")}','{NewValue?.Replace("'", "''")}', GETDATE(),'{dr.Table.TableName.Replace("'", "''")}','{ev.Replace("'", "''")}'");
			}
			else {
				Pold.ExecuteQuery($"INSERT SYS_JOURNAL_EVT(ID, PELSANEX_ID, NOM_CHAMP, UTILISATEUR, ANCIENNE_VALEUR, NOUVELLE_VALEUR, DATE) " +
				$"SELECT NEWID(),'{PelsanexID?.Replace("'", "''")}','{FieldName?.Replace("'", "''")}', USER,'{OldValue?.Replace("'", "''")}','{NewValue?.Replace("'", "''")}', GETDATE()");
			}
		}
		/// <summary>
		/// Sert à mettre à jour les fonctions perso qui sont dans le répertoire paramétré ( Répertoire Fonction Perso LANDEVIK)
		/// </summary>
		public static void VerifPersoFunctions() {
			// The local copy is refreshed, by replacing the whole folder, when either perso.exe is
			// missing or the two files' last write times differ. An unset or missing parameter
			// folder returns before PersoIsExe is touched.
			string dirPerso = Pold.GetParameter("Répertoire Fonction Perso LANDEVIK", "") ?? "";
			if (!Directory.Exists(dirPerso)) return;
			string rep = dirPerso + "\\perso.exe";
			//copie le répertoire dirPerso dans le répertoire debug 'Fonctions Perso'
			string curPerso = Path.GetFullPath(".\\" + FonctionsPersoDir + "\\perso.exe");
			if (File.Exists(rep) && File.Exists(curPerso)) {
				// Any difference counts, including when the local copy is the newer one.
				if (File.GetLastWriteTime(rep) != File.GetLastWriteTime(curPerso)) {
					if (Directory.Exists(FonctionsPersoDir))
						Directory.Delete(FonctionsPersoDir, true);
					StandardFunctions.CopyDirectory(dirPerso, FonctionsPersoDir, true);
				}
			}
			else {
				if (Directory.Exists(FonctionsPersoDir))
					Directory.Delete(FonctionsPersoDir, true);
				StandardFunctions.CopyDirectory(dirPerso, FonctionsPersoDir, true);
			}
			// Set after a refresh and also when the copy was already current, which enables
			// ExecutePersoFunctions.
			PersoIsExe = true;
		}
		/// <summary>
		/// Passes the connection string and action ID, joined by 'Ð', through a current-user
		/// registry value that is written before the program is launched. Nothing happens unless
		/// VerifPersoFunctions has set PersoIsExe and the exe is present.
		/// </summary>
		public static void ExecutePersoFunctions(string actionId) {
			if (PersoIsExe) {
				string rep = Path.GetFullPath(".\\" + FonctionsPersoDir + "\\perso.exe");
				if (File.Exists(rep)) {
					var key = Registry.CurrentUser.CreateSubKey("Software\\Velbetor Informatique");
					key.SetValue("Perso", Pold.ConnectionString + "Ð" + actionId, Microsoft.Win32.RegistryValueKind.String);
					FollowHyperlink(rep);
				}
			}
		}

		// ---------------------- Single control ----------------------

		public static (bool ok, string CountryCode, string Normalized) IsValidVatNumber(string? vatNumber) {
			// Checks the shape of an EU VAT number after removing whitespace, dots and hyphens and
			// uppercasing, with GR rewritten to EL. A prefix outside the table is accepted as
			// non-EU with an empty country code; a known prefix must match its pattern. Example:
			// "fr 12-345678901" becomes FR12345678901 and returns (true, "FR", "FR12345678901");
			// "DE12345" returns (false, "", "DE12345").
			if (string.IsNullOrWhiteSpace(vatNumber)) return (false, "", "");

			// Normalisation : supprime espaces et tirets, met en majuscules
			string s = Rg_NormVatNumber().Replace(vatNumber, "").ToUpperInvariant();

			// Cas particulier : la Grèce utilise "GR" localement, mais EL dans VAT (VIES=EL)
			if (s.StartsWith("GR"))
				s = "EL" + s[2..];

			// Dictionnaire des formats par pays officiel (aligné sur validation EU)
			var vatPatterns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
				["AT"] = @"^ATU\d{8}$",
				["BE"] = @"^BE0?\d{10}$",
				["BG"] = @"^BG\d{9,10}$",
				["CY"] = @"^CY\d{8}[A-Z]$",
				["CZ"] = @"^CZ\d{8,10}$",
				["DE"] = @"^DE\d{9}$",
				["DK"] = @"^DK\d{8}$",
				["EE"] = @"^EE\d{9}$",
				["EL"] = @"^EL\d{9}$",
				["ES"] = @"^ES[A-Z0-9]\d{7}[A-Z0-9]$",
				["FI"] = @"^FI\d{8}$",
				["FR"] = @"^FR[A-Z0-9]{2}\d{9}$",
				["GB"] = @"^GB(\d{9}|\d{12}|GD\d{3}|HA\d{3})$",
				["HR"] = @"^HR\d{11}$",
				["HU"] = @"^HU\d{8}$",
				["IE"] = @"^IE(\d{7}[A-Z0-9]|[A-Z]\d{7}[A-Z])$",
				["IT"] = @"^IT\d{11}$",
				["LT"] = @"^LT(\d{9}|\d{12})$",
				["LU"] = @"^LU\d{8}$",
				["LV"] = @"^LV\d{11}$",
				["MT"] = @"^MT\d{8}$",
				["NL"] = @"^NL\d{9}B\d{2}$",
				["PL"] = @"^PL\d{10}$",
				["PT"] = @"^PT\d{9}$",
				["RO"] = @"^RO\d{2,10}$",
				["SE"] = @"^SE\d{12}$",
				["SI"] = @"^SI\d{8}$",
				["SK"] = @"^SK\d{10}$"
			};

			// Vérifie le préfixe
			string prefix = s[..2];
			if (!vatPatterns.ContainsKey(prefix))
				return (true, "", s); // pays hors UE

			// Vérifie correspondance
			foreach (var kv in vatPatterns) {
				// Each pattern is anchored on its own prefix, so the first match is the entry for
				// the number's prefix and that key is returned.
				if (Regex.IsMatch(s, kv.Value, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
					return (true, kv.Key.ToUpperInvariant(), s);
			}

			return (false, "", s); // format invalide
		}

		/// <summary>
		/// Adds an optional online existence check on top of IsValidVatNumber. ok is the format
		/// result; exists is true or false only when the service answers with a valid flag, and
		/// null when no check was requested, the answer has neither flag or the request fails.
		/// </summary>
		public static async Task<(bool ok, bool? exists, string CountryCode, string Normalized)> ValidateVatNumberAsync(string? vatNumber, bool checkOnline = false) {
			var (formatOk, cc, normalized) = IsValidVatNumber(vatNumber);
			if (!formatOk)
				return (false, null, cc, normalized);

			// Pas de contrôle d’existence demandé
			if (!checkOnline)
				return (true, null, cc, normalized);

			try {
				// Contrôle VIES / EU
				var vat = normalized.Length > 2 ? normalized[2..] : ""; // identifiant sans prefixe
				var country = cc == "GR" ? "EL" : cc;

				// Both values are XML-escaped before they are placed in the envelope.
				var soapBody = $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<soap:Envelope xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/"">
  <soap:Body>
    <checkVat xmlns=""urn:ec.europa.eu:taxud:vies:services:checkVat:types"">
      <countryCode>{System.Security.SecurityElement.Escape(country)}</countryCode>
      <vatNumber>{System.Security.SecurityElement.Escape(vat)}</vatNumber>
    </checkVat>
  </soap:Body>
</soap:Envelope>";

				using var client = new HttpClient();
				using var content = new StringContent(soapBody, Encoding.UTF8, "text/xml");
				var resp = await client.PostAsync(CompanyInfoProvider.ViesUrl + "/services/checkVatService", content).ConfigureAwait(false);
				resp.EnsureSuccessStatusCode();
				var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);

				// The answer is read as plain text, looking for an element ending in valid whose
				// content is true or false.
				if (body.Contains("valid>true<", StringComparison.InvariantCultureIgnoreCase))
					return (true, true, cc, normalized);
				if (body.Contains("valid>false<", StringComparison.InvariantCultureIgnoreCase))
					return (true, false, cc, normalized);

				return (true, null, cc, normalized);
			}
			catch {
				// Erreur réseau ou indispo VIES
				return (true, null, cc, normalized);
			}
		}

		// Normalise un SIRET : retire tout sauf les chiffres
		public static string NormalizeSiret(string? s) {
			// Strips every non-digit, so "123 456 782 00017" gives "12345678200017"; null gives an
			// empty string.
			if (s == null) return "";
			return RG_NormalizeSiret().Replace(s, "");
		}

		// Validation rapide d’un SIRET (14 chiffres + clé de contrôle)
		public static bool IsValidSiret(string? s) {
			// Requires exactly 14 digits after normalisation, then runs SirenCheck on the first
			// nine only; the last five digits take part only in the length test. Example:
			// 12345678200017 passes because 123456782 passes.
			var x = NormalizeSiret(s);
			if (x.Length != 14) return false;
			// Luhn algorithm for SIREN/SIRET
			// 1) somme des 9 premiers chiffres
			return SirenCheck(x[..9]);
		}

		// Luhn adapted to a digit string
		public static bool SirenCheck(string digits) {
			// Luhn test read from the right. The rightmost digit is kept as is, every second digit
			// is doubled and reduced by 9 when above 9, and the total must be a multiple of 10.
			// Example: 123456782 gives 2+7+7+3+5+8+3+4+1 = 40, so the result is true.
			int sum = 0;
			int len = digits.Length;
			// On boucle de droite à gauche
			for (int i = len - 1; i >= 0; i--) {
				int d = digits[i] - '0';
				// positions inversées depuis la droite
				if (((len - i) % 2) == 0) {
					d *= 2;
					if (d > 9) d -= 9;
				}
				sum += d;
			}
			return (sum % 10) == 0;
		}

		/// <summary>
		/// Opens the public company directory search, using the row's DESIGNATION and CP joined by
		/// '+' as the search term.
		/// </summary>
		public static void SearchInfoEntreprise(DataRow dr) {
			FollowHyperlink($"https://annuaire-entreprises.data.gouv.fr/rechercher?terme={dr["DESIGNATION"]}+{dr["CP"]}");
		}

		/// <summary>
		/// Validates an edited VAT or SIRET field of a TIERS row and fills related columns,
		/// returning false only when the value is rejected, after a message is shown. Other fields
		/// pass through unchecked, as do SIRETs on rows whose PAYS names another country and rows
		/// without a PAYS column.
		/// </summary>
		public static async Task<bool> UpdatePelsanexTiers(DataRow dr, string newValue, string field) {
			switch (field) {
				case "NO_TVA_INTRACOMMUNAUTAIRE":
					if (newValue != "") {
						var (formatOk, cc, n) = IsValidVatNumber(newValue);
						if (formatOk == false) {
							ShowMsg("Erreur dans le numéro de TVA Intracommunautaire.", TypeMessage.Error);
							return false;
						}
						// The raw newValue is passed on; CompleteCompanyInfoFromVat normalises it
						// itself and overwrites the name and address fields the lookup returns.
						CompleteCompanyInfoFromVat(dr, newValue);
					}
					break;

				case "NO_SIRET":
					// Clearing the SIRET also clears NO_SIREN when that column exists.
					if (newValue == "") {
						if (dr.Table.Columns.Contains("NO_SIREN")) dr["NO_SIREN"] = DBNull.Value;

					}
					else {
						//Uniquement pour la France (st pas vide ou française)
						if (newValue != "" && dr.Table.Columns.Contains("PAYS"))
							if ($"{dr["PAYS"]}" == "" || $"{dr["PAYS"]}".Equals("FRANCE", StringComparison.CurrentCultureIgnoreCase)) {
								newValue = NormalizeSiret(newValue);
								if (!IsValidSiret(newValue)) {
									ShowMsg("Erreur dans le numéro de SIRET.", TypeMessage.Error);
									return false;
								}
								//il est valdie
								dr["NO_SIRET"] = newValue;
								// The SIREN is the first nine digits of the SIRET, so
								// 12345678200017 gives 123456782; the VAT column is then set from
								// it whether or not it already held a value.
								string siren = newValue[..9];
								if (dr.Table.Columns.Contains("NO_SIREN"))
									dr["NO_SIREN"] = siren;
								//si la TVA n'est pas encore entrée on calcule à partir du SIREN!!!
								if (dr.Table.Columns.Contains("NO_TVA_INTRACOMMUNAUTAIRE"))
									dr["NO_TVA_INTRACOMMUNAUTAIRE"] = CompanyInfoProvider.CalculateFrenchVAT(siren);
								//en plus on complete avec les information complémentaires depuis PA_Proxy si dispo
								try {
									//On utilise l'info de TIERS qui est défini comme la PA de la SOCIETE
									string pa = $"{Pold.GetDataScalar("SELECT TOP 1 TIERS, IIF(TIERS = 'Société', 1, 2) FROM TIERS WHERE TYPE = 'Société' AND ISNULL(PA_HORS_SEQUOIA, 0) = 0 ORDER BY 2")}";
									//on met à jour uniquement les champs vides
									string result = await EFacture.GetSocietyInfos(pa, siren, false);
									// The platform answer is read as name;address;postcode;city,
									// and only empty columns are filled from it; any failure
									// leaves the row as set above. The platform comes from a TIERS
									// row of type Société, preferring the one whose TIERS is
									// 'Société'.
									if (result != "") {
										string[] tb = result.Split(";");
										if (dr.Table.Columns.Contains("DESIGNATION")) {
											if ($"{dr["DESIGNATION"]}" == "") dr["DESIGNATION"] = tb[0];
										}
										if (dr.Table.Columns.Contains("ADRESSE")) {
											if ($"{dr["ADRESSE"]}" == "") dr["ADRESSE"] = tb[1];
										}
										if (dr.Table.Columns.Contains("CP")) {
											if ($"{dr["CP"]}" == "") dr["CP"] = tb[2];
										}
										if (dr.Table.Columns.Contains("VILLE")) {
											if ($"{dr["VILLE"]}" == "") dr["VILLE"] = tb[3];
										}
									}
								}
								catch { }
							}
					}

					break;
			}
			return true;
		}

		/// <summary>
		/// Writes SIRET, SIREN and VAT directly into the TIERS row of the payer, or of TIERS when
		/// PAYEUR is empty; clearing either field clears all three. Returns false for an invalid
		/// value or for any other field.
		/// </summary>
		public static bool UpdatePolymorphDepotPlateform(DataRow dr, string newValue, string field) {
			string tiers = ($"{dr["PAYEUR"]}" != "" ? $"{dr["PAYEUR"]}" : $"{dr["TIERS"]}").Replace("'", "''");
			switch (field) {
				case "NO_SIRET":
					if (newValue == "") { Pold.ExecuteQuery("UPDATE TIERS SET NO_SIRET = NULL, NO_SIREN = NULL, NO_TVA_INTRACOMMUNAUTAIRE = NULL WHERE TIERS = '" + tiers + "'"); }
					else {
						newValue = NormalizeSiret(newValue);
						// A valid SIRET also sets the SIREN (its first nine digits) and the French
						// VAT computed from it, replacing any stored VAT.
						if (IsValidSiret(newValue)) {
							//il est valdie
							string siren = newValue[..9];
							string vat = CompanyInfoProvider.CalculateFrenchVAT(siren);
							Pold.ExecuteQuery(@$"UPDATE TIERS SET NO_SIRET = '{newValue}', NO_SIREN = '{siren}', NO_TVA_INTRACOMMUNAUTAIRE = '{vat}' WHERE TIERS = '{tiers}'");
						}
						else {
							ShowMsg("Le numéro SIRET client n'est pas valide. Il doit comporter 14 chiffres et respecter la clé de contrôle.", TypeMessage.Error);
							return false;
						}
					}
					break;

				case "NO_TVA_INTRACOMMUNAUTAIRE":
					if (newValue == "") {
						Pold.ExecuteQuery("UPDATE TIERS SET NO_TVA_INTRACOMMUNAUTAIRE = NULL, NO_SIRET = NULL, NO_SIREN = NULL WHERE TIERS = '" + tiers + "'");
					}
					else {
						// Blocks on the online check, but only the format result gates the update;
						// the exists answer is not consulted. The stored SIREN is extracted from
						// the normalised VAT and is empty when none can be extracted.
						var (ok, exists, cc, normalized) = ValidateVatNumberAsync(newValue, true).GetAwaiter().GetResult();
						if (ok) {
							string siren = CompanyInfoProvider.ExtractSirenFromFrenchVat(normalized) ?? "";
							Pold.ExecuteQuery(@$"UPDATE TIERS SET NO_TVA_INTRACOMMUNAUTAIRE = '{normalized.Replace("'", "''")}', NO_SIREN = '{siren.Replace("'", "''")}' WHERE TIERS = '{tiers}'");
						}
						else {
							ShowMsg("Le numéro de TVA client n'est pas valide", TypeMessage.Error);
							return false;
						}
					}
					break;

				default:
					return false;
			}
			return true;
		}

		/// <summary>
		/// Blocks on the online VAT check and on a company lookup. It then writes the normalised
		/// number, the SIREN for French numbers, and every non-null name, address, postcode and
		/// city returned, replacing existing values. Returns the normalised number, or the input
		/// unchanged when its format is invalid.
		/// </summary>
		public static string CompleteCompanyInfoFromVat(DataRow dr, string vatNumber) {
			var (ok, exists, cc, normalized) = ValidateVatNumberAsync(vatNumber, true).GetAwaiter().GetResult();
			if (ok) {
				dr["NO_TVA_INTRACOMMUNAUTAIRE"] = normalized;
				if (cc == "FR")
					dr["NO_SIREN"] = CompanyInfoProvider.ExtractSirenFromFrenchVat(normalized);
				var companyInfo = CompanyInfoProvider.GetCompanyNameAndAddressFromVatAsync(normalized).GetAwaiter().GetResult();
				if (companyInfo != null)
				{
					if (companyInfo.Name != null)
						dr["DESIGNATION"] = companyInfo.Name;
					if (companyInfo.Address != null)
						dr["ADRESSE"] = companyInfo.Address;
					if (companyInfo.ZipCode != null)
						dr["CP"] = companyInfo.ZipCode;
					if (companyInfo.City != null)
						dr["VILLE"] = companyInfo.City;
				}
				return normalized;
			}
			return vatNumber;
		}

		/// <summary>
		/// Runs the e-invoicing action named by the row's PARAMETERS value, feeding each call with
		/// values resolved through ReplaceAcc placeholders such as {TIERS}; an unknown name does
		/// nothing.
		/// </summary>
		public static void Action_SystemFunctions(DataRow dr) {
			string s = $"{dr["PARAMETERS"]}";
			switch (s) {
				case "PA_UploadInvoices":
					EFacture.UploadInvoices(ReplaceAcc((List<DataRow>?)null, "{ID$}"));
					break;
				case "PA_UploadEReportingB2c":
					EReporting("B2C");
					break;
				case "PA_UploadEReportingExport":
					EReporting("Export");
					break;
				case "PA_UploadEReportingPayments":
					EReporting("Payments");
					break;
				case "PA_SynchronizeEvents":
					EFacture.SynchronizeEvents();
					break;
				case "PA_DownloadInvoices":
					EFacture.DownloadInvoices();
					break;
				case "PA_DownloadEReporting":
					EFacture.DownloadEReporting();
					break;
				case "PA_Inscription":
					EFacture.InscriptionSuperPdp(ReplaceAcc((List<DataRow>?)null, "{TIERS}"));
					break;
				case "PA_ParamDownload":
					// The file path comes from the {ET_GLOBAL.XML} placeholder, and its text is
					// passed on only when the file exists.
					string filename = ReplaceAcc((List<DataRow>?)null, "{ET_GLOBAL.XML}");
					if (File.Exists(filename))
						EFacture.GetXmlInfo(File.ReadAllText(filename));
					break;
				case "PA_CreateNewEntryInPPF":
					{
						var tiers = ReplaceAcc((List<DataRow>?)null, "{TIERS}");
						var siren = $"{Pold.GetDataScalar("SELECT NO_SIREN FROM TIERS WHERE TIERS = '" + tiers.Replace("'", "''") + "'")}";
						// The new entry is named SIREN, underscore, suffix, so 123456782 and A1
						// give 123456782_A1.
						var suffixe = ReplaceAcc((List<DataRow>?)null, "{Quel suffixe souhaitez vous ajouter à votre n° Siren (" + siren + ")}");
						EFacture.CreateNewEntryInPPF(tiers, siren + "_" + suffixe);
						break;
					}
				case "PA_DeleteEntryFromPPF":
					EFacture.DeleteEntryFromPPF(ReplaceAcc((List<DataRow>?)null, "{TIERS}"));
					break;
			}
		}

		/// <summary>
		/// Expects {Dates} to resolve to "start;end", with both parsed by DateTime.Parse in the
		/// current culture, and {SOCIETE} to resolve to a company; if either is empty, nothing is
		/// uploaded and false is returned.
		/// </summary>
		private static bool EReporting(string type) {
			string dates = ReplaceAcc((List<DataRow>?)null, "{Dates}");
			var socId = ReplaceAcc((List<DataRow>?)null, "{SOCIETE}");
			if ((dates ?? "") == "" || (socId ?? "") == "") return false;
			EFacture.UploadEReporting(socId, type, DateTime.Parse(dates.Split(";")[0]), DateTime.Parse(dates.Split(";")[1]));
			return true;
		}

		/// <summary>
		/// Captures the text after __ERR__ up to the next '&lt;', so "__ERR__Bad total&lt;/x&gt;"
		/// gives "Bad total".
		/// </summary>
		[GeneratedRegex(@"__ERR__([^<]*)", RegexOptions.IgnoreCase, "fr-FR")]
		private static partial Regex Rg_Err_FactureX();

		/// <summary>
		/// Matches any non-digit; NormalizeSiret removes every match.
		/// </summary>
		[GeneratedRegex(@"\D")]
		private static partial Regex RG_NormalizeSiret();

		/// <summary>
		/// Matches whitespace, dots and hyphens, which IsValidVatNumber removes from VAT numbers.
		/// </summary>
		[GeneratedRegex(@"[\s\.\-]")]
		private static partial Regex Rg_NormVatNumber();
	}
}
