/*
 * Keeps the user's settings as an in-memory XML tree addressed by slash paths and saves it per
 * user in POLYCONFIG3, and groups the application's setup and upkeep routines around the shared
 * General.Pold connection. Database upgrades run bundled SQL scripts and then reload stored XML
 * definitions, while a once-per-version XML download merges reference rows into the matching
 * tables. Installers restore a database backup, register a Windows service through generated
 * PowerShell scripts and deploy a web API to an IIS site; each prompts the user, and the service
 * and API installers need an elevated process. The rest covers translation lookup, menu visibility
 * rules, font discovery, event journaling, custom executables, and invoice checks that validate
 * VAT and SIRET numbers locally and, on request, online.
 */
using System.Text.Json.Nodes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing.Text;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;



namespace PridaRen.Appli
{
    public static partial class ConfigApplication
    {
        /// <summary>
        /// Holds the current user's settings tree. It is null until assigned through Config or
        /// created by a first SetConfigElement call, and every reader takes the document's first
        /// child node as the root.
        /// </summary>
        private static XmlDocument config;
        public static XmlDocument Config { get => config; set => config = value; }


        /// <summary>
        /// Walks each segment of path from xml. A segment reuses the first child it matches as an
        /// XPath step, or appends a new element when none matches, so missing levels are created.
        /// Example: "a/b" on an empty root yields root/a/b and returns b. Returns null if xml is
        /// null. Segments are used as given, so callers pass names already encoded by GetPathXml.
        /// </summary>
        public static XmlElement CreateXmlElement(string path, XmlElement xml)
        {
            XmlElement xe;
            foreach (string sPath in path.Split('/'))
            {
                // Skips the empty segments produced by leading, trailing or doubled slashes.
                if (sPath != "")
                {
                    xe = xml?.SelectSingleNode(sPath) as XmlElement;
                    if (xe == null)
                        xml = xml?.AppendChild(xml.OwnerDocument.CreateElement(sPath)) as XmlElement;
                    else
                        xml = xe;
                }
            }
            return xml;
        }
        /// <summary>
        /// Reads the value attribute of the element at path under the root. It returns emptyvalue
        /// when no document is loaded, when the path ends with a slash, when the XPath lookup
        /// throws, or when nothing matches. An element that exists but has no value attribute gives
        /// an empty string, not emptyvalue.
        /// </summary>
        public static string GetConfigElement(string path, string emptyvalue)
        {
            if (config == null)
                return emptyvalue;
            else if (path.EndsWith('/'))
                return emptyvalue;
            else
            {
                // Encodes and lowercases the path the same way the setters do, so reads and writes
                // reach the same element.
                path = GetPathXml(path);
                XmlElement xelt = null;
                try
                {
                    // The root is the document's first child node whatever its name, so the root
                    // named Config and the one named config both work.
                    xelt = config?.ChildNodes[0]?.SelectSingleNode(path) as XmlElement;
                }
                catch { }
                if (xelt == null)
                    return emptyvalue;
                else
                    return xelt.GetAttribute("value");
            }
        }
        /// <summary>
        /// Same lookup as GetConfigElement, but for a named attribute. It also returns emptyValue
        /// when the attribute is missing or empty. A path ending in a slash is not rejected up
        /// front here; it is left to the XPath lookup.
        /// </summary>
        public static string GetConfigElementPZ(string path, string att, string emptyValue)
        {
            if (config == null)
                return emptyValue;
            else
            {
                path = GetPathXml(path);
                XmlElement xelt = null;
                try
                {
                    xelt = config?.ChildNodes[0]?.SelectSingleNode(path) as XmlElement;
                    if (xelt == null)
                        return emptyValue;
                    else
                        return xelt.GetAttribute(att) == "" ? emptyValue : xelt.GetAttribute(att);
                }
                catch { }
                return emptyValue;
            }
        }
        /// <summary>
        /// Encodes each segment with XmlConvert.EncodeName so any text becomes a legal element
        /// name, rejoins the segments with slashes and lowercases the whole. Example: "Grid/Col
        /// Width" gives "grid/col_x0020_width". Because of the lowercasing, paths that differ only
        /// in case share one element.
        /// </summary>
        public static string GetPathXml(string path)
        {
            string sRet = "";
            foreach (string s in path.Split("/"))
                sRet += XmlConvert.EncodeName(s) + "/";
            // Drops the slash appended after the last segment.
            return sRet[..(sRet.Length - 1)].ToLower();
        }
        /// <summary>
        /// Stores the full XML of config in POLYCONFIG3 under the current user name with PARAMETRE
        /// General. It updates the row when the SELECT finds one and inserts it otherwise. Nothing
        /// is saved without a document or a connection, or when the user name is empty. Quotes are
        /// doubled so the SQL literals stay intact.
        /// </summary>
        public static void SaveConfig()
        {
            if (config == null || General.Pold == null)
                return;
            string userName = General.Pold.Username?.Replace("'", "''");
            if (userName == "") return;
            string sql = "SELECT UTILISATEUR FROM POLYCONFIG3 WHERE UTILISATEUR = '" + userName + "' AND PARAMETRE = 'General'";
            // The scalar is the user name when the row exists and null when it does not, which
            // chooses between INSERT and UPDATE.
            if (General.Pold.GetDataScalar(sql) == null)
                sql = $"INSERT POLYCONFIG3(UTILISATEUR, PARAMETRE, XML) SELECT '{userName}','General','{config.InnerXml.Replace("'", "''")}'";
            else
                sql = $"UPDATE POLYCONFIG3 SET XML = '{config.InnerXml.Replace("'", "''")}' WHERE UTILISATEUR = '{userName}' AND PARAMETRE = 'General'";
            General.Pold.ExecuteQuery(sql);
        }
        /// <summary>
        /// Writes value into the value attribute of the element at path. On first use it creates a
        /// document with a Config root, and it builds any missing elements along the path through
        /// CreateXmlElement. Changes stay in memory until SaveConfig runs.
        /// </summary>
        public static void SetConfigElement(string path, string value)
        {
            path = GetPathXml(path);
            if (config == null)
            {
                config = new XmlDocument();
                config.AppendChild(config.CreateElement("Config"));
            }
            if (config?.ChildNodes[0] is XmlElement xelt)
            {
                xelt = CreateXmlElement(path, xelt);
                if (xelt == null)
                    return;
                else
                    xelt.SetAttribute("value", value);
            }
        }
        /// <summary>
        /// Attribute-setting twin of SetConfigElement. Its first-use root is named config, which
        /// the readers ignore because they take the first child.
        /// </summary>
        public static void SetConfigElementPZ(string path, string att, string value)
        {
            path = GetPathXml(path);
            if (config == null)
            {
                config = new XmlDocument();
                config.AppendChild(config.CreateElement("config"));
            }
            if (config?.ChildNodes[0] is XmlElement xelt)
            {
                xelt = CreateXmlElement(path, xelt);
                if (xelt == null)
                    return;
                else
                    xelt.SetAttribute(att, value);
            }
        }

        /// <summary>
        /// Runs the bundled upgrade scripts only for the dbo user, on any database other than
        /// SQPX_BASE. Order matters: for SQPR databases the SQPR init script runs first, then the
        /// general update script, then the invoice script ending in PR or PX, then EXEC
        /// Sys_Security, and finally UpdatePolys.
        /// </summary>
        public static void Update_DataBase()
        {
            if ((General.Pold.Username ?? "").Equals("dbo", StringComparison.CurrentCultureIgnoreCase) && General.Pold.Database != "SQPX_BASE")
            {
                string suffix = "PX";
                // Databases whose names start with SQPR get their own init script and the PR
                // variant of the invoice script; all others get the PX variant.
                if ((General.Pold.Database ?? "").StartsWith("SQPR")) // SQPR
                {
                    General.Pold.ExecuteQueries(General.GetStringOfResource("SQPR_Init.SQL"), false, 0, "SQPR_Init.SQL");
                    suffix = "PR";
                }
                General.Pold.ExecuteQueries(General.GetStringOfResource("Update_DataBase.SQL"), false, 0, "Update_DataBase.SQL");
                General.Pold.ExecuteQueries(General.GetStringOfResource("Factur_x_" + suffix + ".SQL"), false, 0, "Factur_x_" + suffix + ".SQL");
                General.Pold.ExecuteQuery("EXEC Sys_Security", false);

                UpdatePolys();
            }
        }


        // Serveur de téléchargement (données, bases, services, API), réglable
        public static string DownloadUrl = "https://updates.example";
        /// <summary>
        /// Fetches, once per application version, an XML file of reference rows and merges it table
        /// by table into the database. The file name uses General.Version with dots turned to
        /// underscores, so 1.2.3 gives 1_2_3. It is skipped for SQPX_BASE on the two listed
        /// servers. Being async void, callers cannot await it, and exceptions raised after the
        /// download do not reach them.
        /// </summary>
        public static async void DownloadXmlDataForSequoia()
        {
            if (General.Pold.Database == "SQPX_BASE" && (General.Pold.Server == @"dbserver.example\SQL2022" || General.Pold.Server == @"192.168.10.50\SQL2022"))
                return;
            // The DownloadXmlDataForSequoia parameter holds the last version handled, so an equal
            // value means this version's data was already fetched.
            if (General.Pold.GetParameter("DownloadXmlDataForSequoia", "") == General.Version)
                return;
            string filename = General.GetTmpFile("UpdateDataForSequoia.xml");
            // Deleting any leftover file first lets the File.Exists check below tell whether this
            // download produced it.
            if (File.Exists(filename)) File.Delete(filename);
            try
            {
                // A failed or throwing download ends the method quietly and leaves the version
                // parameter unchanged, so a later call tries again.
                await Web.Http.DownloadFile(DownloadUrl + "/Sequoia_Datas/UpdateDataForSequoia_" + General.Version.Replace(".", "_") + ".xml",
                    filename, "Téléchargmeent Données Update Séquoia", false);
                // The version is recorded as soon as the file exists, before any rows are applied,
                // so a failure while merging does not trigger another download for this version.
                if (File.Exists(filename))
                    General.Pold.SetParameter("DownloadXmlDataForSequoia", General.Version);
                else
                    return;
            }
            catch { return; }
            DataSet ds = new DataSet();
            // XmlReadMode.Auto infers tables and columns from the file. Each table name must match
            // a database table for its rows to be merged.
            ds.ReadXml(filename, XmlReadMode.Auto);
            string primaryKey;
            string sWhere;
            string sResult;
            foreach (DataTable dt in ds.Tables)
            {
                // Loads the current content of the same-named table to learn its primary key.
                // Tables that do not exist or fail to load are skipped.
                DataTable dtx = General.Pold.GetDataQuery("SELECT * FROM " + dt.TableName, dt.TableName, false, true);
                if (dtx == null)
                    continue;
                // Attaches the live table under the TableMain extended property, so it travels
                // with every row of dt that is passed to SaveDataRow.
                dt.ExtendedProperties.Add("TableMain", dtx);
                // SYS_COULEUR rows whose UTILISATEUR starts with __MODELE__ are removed before the
                // file's rows are applied, so those template rows are replaced rather than merged.
                if (dt.TableName == "SYS_COULEUR") General.Pold.ExecuteQuery("DELETE SYS_COULEUR WHERE LEFT(UTILISATEUR,10) = '__MODELE__'");
                foreach (DataRow dr in dt.Rows)
                {
                    primaryKey = "";
                    // Builds a key text from the row's values in primary-key column order, each
                    // value followed by a semicolon. Keys ID=5 and CODE=A give "5;A;".
                    foreach (DataColumn dc in dtx.PrimaryKey) primaryKey += dr[dc.ColumnName] + ";";
                    sWhere = General.Pold.GetPrimaryWhere(dr, false);
                    // Selects that key text as a literal from the table, filtered by the row's
                    // primary-key WHERE clause. The result equals the key only when a matching row
                    // already exists. No match yields null, which becomes an empty string.
                    sResult = (string)(General.Pold.GetDataScalar($"SELECT '{primaryKey.Replace("'", "''")}' FROM {dtx.TableName}{sWhere}") ?? "");
                    if (sResult.Equals(primaryKey, StringComparison.CurrentCultureIgnoreCase))
                    {
                        // Existing rows whose key text starts with flash are left untouched.
                        if (!primaryKey.StartsWith("flash", StringComparison.CurrentCultureIgnoreCase))
                        {
                            // AcceptChanges marks the row as unchanged before it is saved with
                            // "*". New rows keep their Added state and are saved with an empty
                            // argument.
                            dr.AcceptChanges();
                            General.Pold.SaveDataRow(dr, false, "*");
                        }
                    }
                    else
                        General.Pold.SaveDataRow(dr, false, "");
                }
            }
        }
        /// <summary>
        /// Reloads the XML definitions bundled in the Update_Polys.txt resource, but only when that
        /// text differs from the copy last stored with SetConfig. Each child of the root names a
        /// target: the two names tested in the code map to pelsanex3 and menu, and anything else
        /// goes to polyreport.
        /// </summary>
        public static void UpdatePolys()
        {
            string sid, tabname;
            string polyRepos = General.GetStringOfResource("Update_Polys.txt");
            if (General.Pold.GetConfig("Update_Polys") != polyRepos)
            {
                // The new text is stored before it is applied, so a failure midway is not retried
                // on the next run, because the texts then match.
                General.Pold.SetConfig("Update_Polys", polyRepos);
                XmlDocument xdoc = new XmlDocument();
                xdoc.LoadXml(polyRepos);
                if (xdoc.ChildNodes[0] is XmlElement x0)
                {
                    foreach (XmlElement x1 in x0)
                    {
                        tabname = x1.Name == "sequoia_copypelsanexs" ? "pelsanex3" : x1.Name == "sequoia_copymenus" ? "menu" : "polyreport";
                        foreach (XmlElement x2 in x1)
                        {
                            // Reads the ID from an attribute named after the table without the 3:
                            // pelsanexid for pelsanex3, polyreportid for polyreport, and plain id
                            // for menu entries.
                            sid = x2.GetAttribute($"{(tabname == "menu" ? "" : tabname?.Replace("3", ""))}id").Replace("'", "''");
                            if (tabname != "menu")
                            {
                                // Replaces the row by deleting and then inserting in one batch,
                                // storing the element's inner XML.
                                General.Pold.ExecuteQuery($"DELETE {tabname} WHERE ID = '{sid}' " +
                                    $"INSERT {tabname}(ID, XML) SELECT '{sid}','{x2.InnerXml.Replace("'", "''")}'");
                                if (tabname == "pelsanex3")
                                {
                                    // A pelsanex entry that carries a polymenus element also has
                                    // that element, with its own tags, stored in POLYMENU3 under
                                    // the same ID.
                                    if (x2.SelectSingleNode("pelsanex") is XmlElement x3)
                                    {
                                        if (x3.SelectSingleNode("polymenus") is XmlElement x4)
                                        {
                                            General.Pold.ExecuteQuery($"DELETE POLYMENU3 WHERE ID = '{sid}' " +
                                                $"INSERT POLYMENU3(ID, XML) SELECT '{sid}','{x4.OuterXml.Replace("'", "''")}'");
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Menu entries are appended as actions elements to the XML of the
                                // POLYMENU3 row whose ID is Nouveautés.
                                string dest = "Nouveautés";
                                // Inserts a row with an empty polymenus document before reading
                                // back that ID, so the read below finds a document to extend.
                                General.Pold.ExecuteQuery($"INSERT POLYMENU3(ID, XML) SELECT '{dest}', '<polymenus/>'");
                                string ss2 = $"{General.Pold.GetDataScalar($"SELECT XML FROM POLYMENU3 WHERE ID = '{dest}'")}";
                                XmlDocument xd2 = new XmlDocument();
                                xd2.LoadXml(ss2);
                                XmlElement x4 = xd2.CreateElement("actions");
                                // The new actions element receives the menu entry's inner XML, not
                                // the entry element itself.
                                x4.InnerXml = x2.InnerXml;
                                if (xd2.ChildNodes[0] is XmlElement x3)
                                    x3.AppendChild(x4);
                                // Writes the extended document back over the row's XML.
                                General.Pold.ExecuteQuery($"UPDATE POLYMENU3 SET XML = '{xd2.OuterXml.Replace("'", "''")}' WHERE ID = '{dest}'");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when General.LaunchAppAdmin is true. Otherwise it offers to restart:
        /// on Yes it launches the same executable with the runas verb and ends this process. Every
        /// other outcome, including a refused elevation prompt, returns false.
        /// </summary>
        public static bool CheckAdminPrivileges()
        {
            if (General.LaunchAppAdmin == false)
            {
                if (General.MessageView("Vous devez lancer l'application en mode Administrateur afin d'installer correctement l'API\r\nVoulez-vous redémarrer", "InstallAPI", type: General.TypeMessage.YesNo) == General.MessageResponse.Yes)
                {
                    try
                    {
                        ProcessStartInfo psi = new()
                        {
                            UseShellExecute = true,
                            WorkingDirectory = Environment.CurrentDirectory,
                            FileName = Environment.ProcessPath,
                            Verb = "runas",
                        };
                        Process.Start(psi);
                        // Exits at once so the elevated copy replaces this instance. The return
                        // below is reached only if starting that copy threw.
                        Environment.Exit(0);
                    }
                    catch (Exception error)
                    {
                        General.MessageView(error.Message, "");
                    }
                    return false;
                }
                else
                    return false;
            }
            else
                return true;
        }
        /// <summary>
        /// Lists the installed runtimes with dotnet --list-runtimes and looks for the text
        /// Microsoft.AspNetCore.App followed by the version. The version must appear exactly as
        /// written, so asking for "9.0.0" is not satisfied by 9.0.1. Any failure to start dotnet or
        /// read its output returns false.
        /// </summary>
        public static bool IsAspNetCoreRuntimeInstalled(string version)
        {
            try
            {
                // Exécute la commande dotnet --list-runtimes
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = "dotnet",
                    Arguments = "--list-runtimes",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using var process = Process.Start(psi);
                if (process == null)
                    return false;
                using StreamReader reader = process.StandardOutput;
                // Reading to the end waits until dotnet closes its output.
                string output = reader.ReadToEnd();
                // Vérifie si la version d'ASP.NET Core Runtime est présente
                return output.Contains($"Microsoft.AspNetCore.App {version}");
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Creates or overwrites a database from a backup on the given server, then records the
        /// install directories in it. It connects to master, switches the instance to mixed
        /// authentication (LoginMode 2) and enables sa with the given password. It then restores
        /// the backup and reconnects as sa to store the paths. As an async void method, it reports
        /// problems only through messages.
        /// </summary>
        public static async void InstallBase(string DiretoryInstall, string restoreFileName, string server, string dataBase, string password)
        {
            PolyData pold = new PolyData(server, "master", "", "", true);
            pold.ExecuteQuery(@"EXEC xp_instance_regwrite N'HKEY_LOCAL_MACHINE', N'Software\Microsoft\MSSQLServer\MSSQLServer', N'LoginMode', REG_DWORD, 2");
            pold.ExecuteQuery("ALTER LOGIN [sa] ENABLE");
            pold.ExecuteQuery("ALTER LOGIN [sa] WITH PASSWORD=N'" + password.Replace("'", "''") + "'");
            // The name comes back empty when no such database exists, so the comparison below
            // succeeds only for an existing one.
            string name = $"{pold.GetDataScalar("SELECT name FROM sys.databases WHERE name = '" + dataBase?.Replace("'", "''") + "'")}";
            if (name.Equals(dataBase, StringComparison.CurrentCultureIgnoreCase))
            {
                if (General.MessageView("Nom de Base de données déjà existante, Voulez-vous l'écraser ?", "InstallBase", type: General.TypeMessage.YesNo) == General.MessageResponse.No)
                    return;
                General.MessageView("Déconnexion de la base de données existante, cela peut prendre quelques secondes...");
                try
                {
                    // Single-user mode with immediate rollback drops other connections so the
                    // RESTORE with REPLACE can take the database. A failure here is ignored and
                    // left for the restore to surface.
                    pold.ExecuteQuery($"ALTER DATABASE [" + dataBase?.Replace("]", "]]") + "] SET SINGLE_USER WITH ROLLBACK IMMEDIATE");
                }
                catch
                {

                }
            }
            // Creates the install root and its subfolders; the same paths are stored as parameters
            // at the end.
            General.TestDirectory(DiretoryInstall);
            General.TestDirectory(DiretoryInstall + @"\Bases");
            General.TestDirectory(DiretoryInstall + @"\Ged");
            General.TestDirectory(DiretoryInstall + @"\Api");
            General.TestDirectory(DiretoryInstall + @"\Service");
            General.TestDirectory(DiretoryInstall + @"\Sauvegarde");
            General.TestDirectory(DiretoryInstall + @"\Statistiques");
            General.TestDirectory(DiretoryInstall + @"\Factures");


            bool bDelFile = false;
            // An empty restore file name means the backup is downloaded into Bases and deleted
            // after the restore.
            if (restoreFileName == "")
            {
                bDelFile = true;
                restoreFileName = DiretoryInstall + @"\Bases\SQPX.bak";
                await PridaRen.Web.Http.DownloadFile(DownloadUrl + "/LANDEVIK//SQPX.bak", restoreFileName, "Téléchargement base de données", true);
            }
            // Base path for the data and log files. It ends in a dot so that appending mdf or ldf
            // gives, for database SQPX_TEST under C:\Install, C:\Install\Bases\SQPX_TEST.mdf.
            string fileDb = DiretoryInstall + @"\Bases\" + dataBase + ".";
            // Restores the two logical files named in the statement to those paths, replacing any
            // existing database. A result of -2 is treated as failure, with the reason in
            // LastError.
            int restored = pold.ExecuteQuery(@$"RESTORE DATABASE [{dataBase?.Replace("]", "]]")}] FILE = N'SEQUOIA_PX' FROM  DISK = N'{restoreFileName?.Replace("'", "''")}' WITH  FILE = 1,  " +
                $"MOVE N'SEQUOIA_PX' TO N'{fileDb.Replace("'", "''")}mdf', " +
                $"MOVE N'SEQUOIA_PX_log' TO N'{fileDb.Replace("'", "''")}ldf', REPLACE,  NOUNLOAD", true);
            if (bDelFile)
                File.Delete(restoreFileName);
            if (restored == -2)
            {
                General.MessageView("La restauration de la base de données a échoué : " + pold.LastError, "InstallBase", type: General.TypeMessage.Error);
                return;
            }
            // Reconnects to the restored database as sa, using the mixed authentication and
            // password set above.
            pold = new PolyData(server, dataBase, "sa", password);
            pold.SetParameter("Répertoire GED", DiretoryInstall + @"\Ged");
            pold.SetParameter("Répertoire API", DiretoryInstall + @"\Api");
            pold.SetParameter("Répertoire Service", DiretoryInstall + @"\Service");
            pold.SetParameter("Répertoire Sauvegarde", DiretoryInstall + @"\Sauvegarde");
            pold.SetParameter("Répertoire Statistiques", DiretoryInstall + @"\Statistiques");
            pold.SetParameter("Répertoire Archive Factures", DiretoryInstall + @"\Factures");
            General.MessageView("Votre base de données à été installée avec succès", "InstallBase", type: General.TypeMessage.Ok);
        }
        /// <summary>
        /// Updates this connection's line in the services config file, found in the folder given by
        /// the Répertoire Service parameter. It then stops and deletes the existing services
        /// through an elevated PowerShell script. Unless stopServiceOnly is set, it also downloads
        /// and unpacks the service package, then creates and starts it as an automatic service. It
        /// needs elevation and an SA connection, and reports each outcome by message.
        /// </summary>
        public static async Task InstallService(string connectionString, bool stopServiceOnly = false)
        {
            General.MessageView("Installation du service Windows");
            if (!CheckAdminPrivileges()) return;
            try
            {
                PolyData pold = new PolyData(connectionString);
                string path = pold.GetParameter("Répertoire Service");
                // A Windows-authenticated connection stops the process before any file is touched.
                if (pold.WinCnx)
                {
                    General.MessageView("Pour des raisons de stratégie de compte, vous devez être connecté en SA (et non en connexion Windows) pour arrêter ou lancer le service Séquoia.", "InstallService", type: General.TypeMessage.Error);
                    return;
                }
                if (path == "")
                {
                    General.MessageView("Le répertoire du service n'est pas défini dans la table des parmètres.", "InstallService", type: General.TypeMessage.Error);
                    return;
                }
                General.TestDirectory(path);
                string configFile = path + @"\LANDEVIKServices.config";
                string ps1File = path + @"\InstallService.ps1";
                string ss = File.Exists(configFile) ? File.ReadAllText(configFile) : "";
                // Each line holds server, database, sa, the encrypted password and the
                // Windows-connection flag, separated by Ð. In stop-only mode no line is written
                // for this connection, which removes it from the file.
                string newConfig = stopServiceOnly ? "" :
                    $"{pold.Server}Ð{pold.Database}ÐsaÐ{General.Crypt(pold.PassWord(), "")}Ð{pold.WinCnx}\r\n";
                foreach (string line in ss.Split("\r\n"))
                {
                    // Keeps the other lines but drops any that start with this server, Ð and the
                    // database name. That prefix test also drops databases whose names merely
                    // start with this one. The new line ends up first.
                    if (!line.StartsWith(pold.Server + "Ð" + pold.Database) && line != "")
                        newConfig += line + "\r\n";
                }
                // When no line remains, the file is removed and not rewritten.
                if (File.Exists(configFile)) File.Delete(configFile);
                if (newConfig != "")
                    File.WriteAllText(configFile, newConfig);
                // Stops and deletes both service names, so the create step below starts from a
                // clean slate.
                ss = "sc.exe stop SQPX_Services\r\nsc.exe delete SQPX_Services\r\n" +
                    "sc.exe stop LANDEVIKServices\r\nsc.exe delete LANDEVIKServices\r\n";
                File.WriteAllText(ps1File, ss);
                Process process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "powershell.exe",
                        Verb = "runas",
                        UseShellExecute = true,
                        Arguments = $"-NoProfile -ExecutionPolicy Bypass -File \"{ps1File}\"",
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    }
                };
                process.Start();
                // Waiting here makes the stop and delete finish before the files are replaced and
                // the service is created again.
                process.WaitForExit();
                if (stopServiceOnly)
                    return;
                try
                {
                    string zipFile = path + @"\LANDEVIKServices.zip";
                    if (File.Exists(zipFile))
                        File.Delete(zipFile);

                    // The old zip is removed first, so the existence check below reflects this
                    // download.
                    await Web.Http.DownloadFile(DownloadUrl + "/LANDEVIK//LANDEVIKServices.zip", zipFile, "Chargement fichier service", true);
                    if (!File.Exists(zipFile))
                    {
                        General.MessageView("Le fichier LANDEVIKServices.exe n'a pas été téléchargé.", "InstallService", type: General.TypeMessage.Alert);
                        return;
                    }
                    try
                    {
                        // Extraction errors are only shown; installation continues with whatever
                        // files are present.
                        System.IO.Compression.ZipFile.ExtractToDirectory(zipFile, path, true);
                    }
                    catch (Exception error)
                    {
                        General.MessageView(error.Message, "Erreur Dezipage", type: General.TypeMessage.Normal);
                    }
                    // The second script creates the service, pointing at the unpacked executable
                    // with automatic start, and starts it. Unlike the first script, it is not
                    // waited for.
                    ss = "sc.exe create LANDEVIKServices displayname= \"Sequoia PZ Services\" binpath= \"" + path + "\\LANDEVIKServices.exe\" start= auto\r\n" +
                      "sc.exe start LANDEVIKServices\r\n";
                    File.WriteAllText(ps1File, ss);
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "powershell.exe",
                        Verb = "runas",
                        UseShellExecute = true,
                        Arguments = $"-NoProfile -ExecutionPolicy Bypass -File \"{ps1File}\"",
                    });
                    try
                    {
                        File.Delete(zipFile);
                    }
                    catch { }
                }
                catch (Exception error)
                {
                    General.MessageView("Erreur lors de l'installation\r\n" + error.Message, "InstallService", type: General.TypeMessage.Error);
                }
                // This final message also appears after an error caught just above.
                General.MessageView("Traitement Terminé", "InstallService");
            }
            catch (Exception error)
            {
                General.MessageView(error.Message, type: General.TypeMessage.Error);
            }
        }
        // Téléchargement du runtime ASP.NET, réglable
        public static string AspNetUrl = "https://dotnet.microsoft.com/fr-fr/download/dotnet/thank-you";
        /// <summary>
        /// Deploys the web API into the folder given by the Répertoire API parameter, asking for a
        /// folder when none is stored and saving it back. When the ASP.NET Core 9.0.0 runtime is
        /// missing, it first offers the runtime and hosting bundle installers. It then creates the
        /// IIS site on port 20032 if absent, stops it, empties the folder, unpacks the downloaded
        /// package and restarts the site, opening it in the browser on success.
        /// </summary>
        public static async Task InstallAPI(string ConnectionString)
        {
            General.MessageView("Installation de l'API");
            if (!CheckAdminPrivileges()) return;
            try
            {
                PolyData pold = new PolyData(ConnectionString);
                string DirAPI = pold.GetParameter("Répertoire API");
                // When no folder is stored, General.ReplaceAcc with the {OpenDirectory} token
                // supplies one.
                if (DirAPI == "") DirAPI = General.ReplaceAcc((List<DataRow>)null, "{OpenDirectory}", false);
                General.TestDirectory(DirAPI);
                pold.SetParameter("Répertoire API", DirAPI);

                string url;
                // Installers go to the temp folder under the current directory, which ClearTemp
                // empties.
                string dest = "temp\\aspnet.exe";
                if (File.Exists(dest)) File.Delete(dest);
                if (!IsAspNetCoreRuntimeInstalled("9.0.0"))
                {
                    url = AspNetUrl + "/runtime-aspnetcore-9.0.0-windows-x64-installer";
                    await Web.Http.DownloadFile(url, dest, "Téléchargement ASP.NET", true);
                    // The user runs each installer and then confirms; Cancel stops the whole
                    // installation.
                    if (General.MessageView("Appuyer sur Ok une fois avoir installé ASP.NET\r\nEn cas de problème, vous pouvez télécharger à l'adresse suivante : \r\n" + url, "Installation API", type: General.TypeMessage.OkCancel) == General.MessageResponse.Cancel)
                        return;
                    dest = "temp\\bundles.exe";
                    url = AspNetUrl + "/runtime-aspnetcore-9.0.0-windows-hosting-bundle-installer";
                    await Web.Http.DownloadFile(url, dest, "Téléchargement AspNetCore pour IIS", true);
                    if (General.MessageView("Appuyer sur Ok une fois avoir installé Hosting Bundles\r\nEn cas de problème, vous pouvez télécharger à l'adresse suivante : \r\n" + url, "Installation API", type: General.TypeMessage.OkCancel) == General.MessageResponse.Cancel)
                        return;
                }
                string site = "LANDEVIK_API"; string sret;
                if (!Web.IIS.IIS_SiteExists(site))
                {
                    sret = Web.IIS.IIS_SiteCreate(site, DirAPI, 20032);
                    // The IIS helpers signal failure with a result starting with ERR. Here the
                    // user may create the site by hand and continue.
                    if (sret.StartsWith("ERR"))
                        if (General.MessageView(sret + "\r\nCréer manuellement le site sur IIS avant de cliquer sur OK", type: General.TypeMessage.OkCancel) == General.MessageResponse.Cancel) return;
                }
                General.MessageView("Arrêt du site ...");
                sret = Web.IIS.IIS_SiteStop(site);
                // The pauses around the stop give the site time to release its files before they
                // are deleted.
                System.Threading.Thread.Sleep(2000);
                if (sret.StartsWith("ERR")) General.MessageView(sret + "\r\nLe site n'a pas pu s'arrêter correctement", type: General.TypeMessage.Ok);
                System.Threading.Thread.Sleep(2000);
                General.MessageView("Suppression des fichiers ...");

                // Deletes every file and subfolder, so nothing from a previous deployment survives
                // alongside the new package.
                foreach (string file in Directory.GetFiles(DirAPI)) File.Delete(file);
                foreach (string dir in Directory.GetDirectories(DirAPI)) Directory.Delete(dir, true);

                dest = DirAPI + "\\api.zip";
                await Web.Http.DownloadFile(DownloadUrl + "/LANDEVIK//LANDEVIKApi.zip", dest, "Téléchargement API", true);
                System.IO.Compression.ZipFile.ExtractToDirectory(dest, DirAPI, true);
                File.Delete(dest);
                General.MessageView("Démarrage du site ...");
                sret = Web.IIS.IIS_SiteStart(site);
                if (sret.StartsWith("ERR"))
                    General.MessageView(sret + "\r\nCréer manuellement le site sur IIS", type: General.TypeMessage.Ok);
                else
                {
                    General.MessageView("L'API a été installée avec succès");
                    General.FollowHyperlink("http://localhost:20032");
                }
            }
            catch (Exception error)
            {
                General.MessageView(error.Message, type: General.TypeMessage.Error);
            }
        }


        /// <summary>
        /// Deletes the files directly inside the temp folder of the current directory, skipping any
        /// that cannot be deleted. Subfolders are left in place.
        /// </summary>
        public static void ClearTemp()
        {
            DirectoryInfo Dir = new DirectoryInfo("temp");
            if (Dir.Exists)
            {
                FileInfo[] Files = Dir.GetFiles();
                foreach (FileInfo file in Files)
                {
                    try { file.Delete(); }
                    catch { }
                }
            }
        }




        /// <summary>
        /// Matches __ERR__ in any letter case and captures in group 1 the text that follows, up to
        /// the next &lt;.
        /// </summary>
        [GeneratedRegex(@"__ERR__([^<]*)", RegexOptions.IgnoreCase, "fr-FR")]
        private static partial Regex Rg_Err_FactureX();

        /// <summary>
        /// These three labels fill the second column of each row ControlFactureX adds, naming the
        /// check that failed.
        /// </summary>
        private static readonly string ntvasoc = "N° TVA  de votre Société";
        private static readonly string ntvatiers = "N° TVA Client";
        private static readonly string nsiretsoc = "N° SIRET de votre Société";
        /// <summary>
        /// Builds General.DicTraduction from the TRADUCTION rows for the language set on the
        /// current database user's TIERS row, keyed by the lowercased word. When no language or no
        /// rows are found, the dictionary is set to null and Traduction returns words unchanged.
        /// </summary>
        public static void LoadTraduction()
        {
            string s = $"{General.Pold.GetDataScalar("SELECT LANGUE FROM TIERS WHERE UTILISATEUR_SEQUOIA = 1 AND DESIGNATION = USER")}";
            if (s != "")
            {
                DataTable dt = General.Pold.GetDataQuery("SELECT LOWER(MOT) AS MOT, RESULTAT FROM TRADUCTION WHERE LANGUE = '" + s.Replace("'", "''") + "'");

                if (dt != null && dt.Rows.Count > 0)
                {
                    Dictionary<string, string> dic = new Dictionary<string, string>();
                    foreach (DataRow dr in dt.Rows)
                    {
                        // Words repeated after lowercasing keep the first translation returned.
                        if (!dic.ContainsKey($"{dr["MOT"]}"))
                            dic.Add($"{dr["MOT"]}", $"{dr["RESULTAT"]}");
                    }
                    General.DicTraduction = dic;
                }
                else
                    General.DicTraduction = null;
            }
            else
                General.DicTraduction = null;
        }
        /// <summary>
        /// Returns the translation for word, looked up in lowercase to match the keys
        /// LoadTraduction stores, so "Client" finds the entry for "client". Null, empty or unknown
        /// words, a missing dictionary, or any error return word as given.
        /// </summary>
        public static string Traduction(string word)
        {
            try
            {
                if ((word ?? "") == "" || General.DicTraduction == null) return word;
                if (General.DicTraduction.TryGetValue(word.ToLower(), out var value))
                    return value;
                return word;
            }
            catch
            {
                return word;
            }
        }

        /// <summary>
        /// Builds a visibility table from the element's menuvisibility child and evaluates it.
        /// Without that child, the action is not visible.
        /// </summary>
        public static bool GetActionVisibility(XmlElement Elt)
        {
            DataTable dt = TablesDefinition.GetMenuVisibility();
            if (Elt.SelectSingleNode("menuvisibility") is XmlElement x0)
            {
                XmlUtilities.FillDataTableWithXml(x0, dt);
                return GetActionVisibility(dt);
            }
            else
                return false;
        }
        /// <summary>
        /// Decides visibility from rows holding UTILISATEUR and NON_VISIBLE flags; INVERSE is read
        /// from the first row only, with null treated as false. Rows for the exact user name are
        /// checked first, and the user's groups only if none of those has NON_VISIBLE = 1. With
        /// INVERSE, the action shows when no such row exists; without it, the action shows only
        /// when one does. An empty table gives false.
        /// </summary>
        public static bool GetActionVisibility(DataTable dt)
        {
            if (dt.Rows.Count == 0) return false;
            bool inverse = (bool)General.Isnull(dt.Rows[0]["INVERSE"], false);
            int userDataRows;
            // The UserAndGroups text goes straight inside IN (...), so it must already be a
            // comma-separated list of quoted names.
            string userAndGroups = General.Pold.UserAndGroups();
            if (inverse)
            {
                userDataRows = dt.Select("UTILISATEUR IN ('" + General.Pold.Username + "') AND NON_VISIBLE = 1").Length;
                if (userDataRows == 0) userDataRows = dt.Select("UTILISATEUR IN (" + userAndGroups + ") AND NON_VISIBLE = 1").Length;
                return userDataRows < 1;
            }
            else
            {
                userDataRows = dt.Select("UTILISATEUR IN ('" + General.Pold.Username + "') AND NON_VISIBLE = 1").Length;
                if (userDataRows == 0) userDataRows = dt.Select("UTILISATEUR IN (" + userAndGroups + ") AND NON_VISIBLE = 1").Length;
                return userDataRows >= 1;
            }
        }
        /// <summary>
        /// Maps lowercase font family names to their .ttf file on Windows. The per-user fonts
        /// folder is scanned before the system one, so a family found in both keeps the per-user
        /// file. Other systems get an empty map.
        /// </summary>
        public static Dictionary<string, string> GetComputerFont()
        {
            var dic = new Dictionary<string, string>();
            if (OperatingSystem.IsWindows())
            {
                // Per-user fonts
                Scrutdir(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Microsoft\\Windows\\Fonts", dic);
                // The system fonts
                Scrutdir(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), dic);
            }
            return dic;
        }
        /// <summary>
        /// Adds each .ttf file in dir to one shared PrivateFontCollection and, after each addition,
        /// records every family in it. The collection keeps earlier families and TryAdd ignores
        /// existing keys, so each family stays mapped to the first file that brought it in. Missing
        /// folders are skipped, and other font types such as .otf are not read.
        /// </summary>
        private static void Scrutdir(string dir, Dictionary<string, string> di)
        {
            PrivateFontCollection fc = new PrivateFontCollection();
            if (!Directory.Exists(dir)) return;
            string[] ls = Directory.GetFiles(dir, "*.ttf");
            foreach (string file in ls)
            {
                fc.AddFontFile(file);
                foreach (var fam in fc.Families)
                {
                    di.TryAdd(fam.Name.ToLower(), file);
                }
            }
        }


        /// <summary>
        /// Appends an audit row with the field name, old and new values, the server-side USER and
        /// GETDATE(). When SYS_JOURNAL_EVT has a LIEN column, the row also records the table name
        /// and, for a single-column primary key, that key's value. Composite or missing keys store
        /// an empty link.
        /// </summary>
        public static void InsertJournalEvt(string PelsanexID, string FieldName, string OldValue, string NewValue, DataRow dr)
        {
            if ((int)(General.Pold.GetDataScalar("SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'SYS_JOURNAL_EVT' AND COLUMN_NAME = 'LIEN'") ?? 0) == 1)
            {
                string id = "";
                if (dr.Table.PrimaryKey.Length == 1)
                    id = $"{dr[dr.Table.PrimaryKey[0].ColumnName]}".Replace("'", "''");
                General.Pold.ExecuteQuery($"INSERT SYS_JOURNAL_EVT(ID, PELSANEX_ID, NOM_CHAMP, UTILISATEUR, ANCIENNE_VALEUR, NOUVELLE_VALEUR, DATE, TABLE_PRINCIPALE, LIEN) " +
                    $"SELECT NEWID(),'{PelsanexID.Replace("'", "''")}','{FieldName?.Replace("'", "''")}', USER,'{OldValue.Replace("'", "''")}','{NewValue.Replace("'", "''")}', GETDATE(),'{dr.Table.TableName.Replace("'", "''")}','{id}'");
            }
            else
                General.Pold.ExecuteQuery($"INSERT SYS_JOURNAL_EVT(ID, PELSANEX_ID, NOM_CHAMP, UTILISATEUR, ANCIENNE_VALEUR, NOUVELLE_VALEUR, DATE) " +
                    $"SELECT NEWID(),'{PelsanexID.Replace("'", "''")}','{FieldName?.Replace("'", "''")}', USER,'{OldValue.Replace("'", "''")}','{NewValue.Replace("'", "''")}', GETDATE()");
        }

        /// <summary>
        /// Mirrors the folder named by the custom-functions directory parameter into a local
        /// Fonctions Perso folder, then sets General.PersoIsExe. The copy is refreshed when
        /// perso.exe is missing on either side or the two files' last write times differ. If the
        /// shared folder does not exist, nothing is copied and PersoIsExe keeps its value.
        /// </summary>
        public static void VerifPersoFunctions()
        {
            string pperso = $"{General.Pold.GetParameter("Répertoire Fonction Perso LANDEVIK", "")}";
            if (!Directory.Exists(pperso)) return;
            string name = "Fonctions Perso";
            string reseau = pperso + @"\perso.exe";
            string local = Path.GetFullPath($@".\{name}\perso.exe");
            if (File.Exists(reseau) && File.Exists(local))
            {
                if (File.GetLastWriteTime(reseau) != File.GetLastWriteTime(local))
                {
                    // The local folder is deleted first, so files removed from the shared copy do
                    // not linger.
                    if (Directory.Exists(name)) Directory.Delete(name, true);
                    StandardFunctions.CopyDirectory(pperso, name, true);
                }
            }
            else
            {
                if (Directory.Exists(name)) Directory.Delete(name, true);
                StandardFunctions.CopyDirectory(pperso, name, true);
            }
            General.PersoIsExe = true;
        }
        /// <summary>
        /// When enabled and present, starts the local perso.exe with the connection string and
        /// actionId as two quoted arguments, and returns without waiting for it.
        /// </summary>
        public static void ExecutePersoFunctions(string actionId)
        {
            if (General.PersoIsExe)
            {
                string exePath = System.IO.Path.GetFullPath(@".\Fonctions Perso\perso.exe");
                if (System.IO.File.Exists(exePath))
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = exePath,
                        Arguments = $"\"{General.Pold.ConnectionString}\" \"{actionId}\"",
                        UseShellExecute = true,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    };
                    Process.Start(psi);
                }
            }
        }
        /// <summary>
        /// Runs the invoice checks unless the Contrôle FactureX parameter is false. drParam[1] is a
        /// WHERE filter on Factur_X_Entete and drParam[2] an optional query of dispatch values. A
        /// filter without dispatch is expanded by ReplaceAcc and limited to TYPE = 'Facture
        /// Client'. With a query, each row's first column replaces {dispatch} for one run. Returns
        /// the problem table, or null when checks are off, the query yields no rows, or nothing was
        /// found.
        /// </summary>
        public static DataTable ControlFacturesX(List<DataRow> rDatas, DataRow drParam)
        {
            if (General.IsFalse(General.Pold.GetParameter("Contrôle FactureX", "false") ?? ""))
                return null;
            bool controlBool = false;
            string filter = $"{drParam[1]}";
            if (!filter.Contains("dispatch", StringComparison.InvariantCultureIgnoreCase))
            {
                filter = (General.ReplaceAcc(rDatas, filter ?? "", ref controlBool) ?? "") + " AND TYPE = 'Facture Client'";
            }

            string sSelect = $"{drParam[2]}";
            bool bOk = false;
            // The result table comes from TablesDefinition.ControlFactureX and is shared by every
            // run below.
            DataTable dt = PridaRen.TablesDefinition.ControlFactureX();
            if (sSelect != "")
            {
                DataTable dtx = General.Pold.GetDataQuery(General.ReplaceAcc(rDatas, sSelect ?? "", ref controlBool));
                if (dtx == null || dtx.Rows.Count == 0)
                    return null;
                foreach (DataRow d in dtx.Rows)
                {
                    // The results are ORed, so the filter counts as usable if any run's ID query
                    // succeeded. Each run gets its own substituted copy, and filter itself keeps
                    // the {dispatch} token.
                    bOk |= ControlFactureX(dt, filter.Replace("{dispatch}", $"{d[0]}".Replace("'", "''"), StringComparison.InvariantCultureIgnoreCase));
                }
            }
            else
            {
                bOk = ControlFactureX(dt, filter);
            }
            // The filter written back is the one built here, with {dispatch} still in place when
            // the query path was used.
            if (bOk)
                drParam[1] = filter;
            if (dt.Rows.Count == 0) return null;
            return dt;
        }
        /// <summary>
        /// For each invoice ID matched by filter, loads the company and client details and the
        /// address record. It adds a row to dt for each invalid company VAT number, client VAT
        /// number or company SIRET. Returns false only when the ID query itself returns null. An
        /// error on one invoice is shown and the loop goes on.
        /// </summary>
        private static bool ControlFactureX(DataTable dt, string filter)
        {
            DataTable dtx = General.Pold.GetDataQuery("SELECT ID FROM Factur_X_Entete WHERE  " + filter, "", true, false, true);
            if (dtx != null)
            {
                string sbegin, id, sInfoEntreprise; DataTable? dtf;
                foreach (DataRow dr in dtx.Rows)
                {
                    try
                    {
                        sbegin = $"{dr[0]}Ð";
                        id = $"{dr[0]}".Replace("'", "''");
                        // Joins SOCIETE, REF_INTERNE, TIERS, DESIGNATION, ADRESSE, CP and VILLE
                        // with Ð. CONCAT_WS skips NULL values without adding a separator, so a
                        // NULL moves the later values one column left.
                        DataTable dt2 = General.Pold.GetDataQuery($"SELECT CONCAT_WS('Ð', E.SOCIETE, E.REF_INTERNE, E.TIERS, T.DESIGNATION, T.ADRESSE, T.CP, T.VILLE) " +
                            $"FROM ET_GLOBAL E INNER JOIN TIERS T ON E.TIERS = T.TIERS WHERE E.ID = '{id}'");
                        // Invoices without exactly one matching header-and-client row add nothing.
                        if (dt2?.Rows.Count == 1)
                        {
                            sInfoEntreprise = $"Ð{dt2.Rows[0][0]}";
                            dtf = General.Pold.GetDataQuery("SELECT * FROM Facture_X_Ligne_Adresse_Fact WHERE ID = '" + id + "'");
                            if (dtf?.Rows.Count > 0)
                            {
                                DataRow dr2 = dtf.Rows[0];
                                // Each problem row reads: invoice ID, check label, the value
                                // checked, then the seven joined details, ten values in all.
                                if (!IsValidVatNumber($"{dr2["NO_TVA_SOCIETE"]}").Item1)
                                    Updatedt(dt, $"{sbegin}{ntvasoc}Ð{dr2["NO_TVA_SOCIETE"]}{sInfoEntreprise}");
                                if (!IsValidVatNumber($"{dr2["NO_TVA_INTRA"]}").Item1)
                                    Updatedt(dt, $"{sbegin}{ntvatiers}Ð{dr2["NO_TVA_INTRA"]}{sInfoEntreprise}");
                                if (!IsValidSiret($"{dr2["NO_SIRET_SOCIETE"]}"))
                                    Updatedt(dt, $"{sbegin}{nsiretsoc}Ð{dr2["NO_SIRET_SOCIETE"]}{sInfoEntreprise}");
                            }
                        }
                    }
                    catch (Exception error)
                    {
                        General.MessageView("Erreur dans le traitement des contrôles des factures.\r" + error.Message, "ContrôlFactureX", type: General.TypeMessage.Error);
                    }

                }
                return true;
            }
            else
                return false;
        }
        /// <summary>
        /// Splits info on Ð and adds the parts as a new row in column order. dt needs at least as
        /// many columns as there are parts, and a Ð inside any value shifts the values after it.
        /// </summary>
        private static void Updatedt(DataTable dt, string info)
        {

            string[] ss = info.Split("Ð");
            dt.Rows.Add(ss);
        }

        /// <summary>
        /// Validation simple (syntaxe) du numéro de TVA intracommunautaire.
        /// Retourne aussi le code pays détecté et la version normalisée (par ex "FR12...").
        /// </summary>
        public static (bool IsValid, string CountryCode, string Normalized) IsValidVatNumber(string vatNumber)
        {
            // Blank input returns an empty country code and empty normalized text.
            if (string.IsNullOrWhiteSpace(vatNumber))            
                return (false, "", "");
            // Normalisation : supprime espaces, tirets, points, puis met en majuscules
            string vatNormalized = Regex.Replace(vatNumber, @"[\s\.\-]", "").ToUpperInvariant();
            // Si les premiers caractères correspondent à un code pays (ex "FR", "BE", ...), on l'identifie.
            // On construit un mapping d'expressions régulières par code pays
            if (vatNormalized.StartsWith("GR")) // grece fausse preedit
                vatNormalized = "EL" + vatNormalized[2..]; // on remplace "GR" par "EL"
            // Each pattern is anchored on its own two-letter prefix, and Austria's on ATU, so at
            // most one pattern can match. Example: "fr-12 345.678.901" normalizes to
            // "FR12345678901", which matches the FR pattern and returns (true, "FR",
            // "FR12345678901").
            var patterns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["AT"] = @"^ATU\d{8}$", // Autriche                
                ["BE"] = @"^BE0?\d{10}$", // Belgique                
                ["BG"] = @"^BG\d{9,10}$", // Bulgarie                
                ["CY"] = @"^CY\d{8}[A-Z]$", // Chypre                
                ["CZ"] = @"^CZ\d{8,10}$", // République tchèque                
                ["DE"] = @"^DE\d{9}$", // Allemagne                
                ["DK"] = @"^DK\d{8}$", // Danemark                
                ["EE"] = @"^EE\d{9}$", // Estonie                
                ["EL"] = @"^EL\d{9}$", // Grèce                
                ["ES"] = @"^ES[A-Z0-9]\d{7}[A-Z0-9]$", // Espagne                
                ["FI"] = @"^FI\d{8}$", // Finlande                
                ["FR"] = @"^FR[A-Z0-9]{2}\d{9}$", // La France utilise deux caractères de clé suivis de 9 chiffres (SIREN).
                ["GB"] = @"^GB(\d{9}|\d{12}|GD\d{3}|HA\d{3})$", // Royaume‑Uni (VAT + 3‑36) - on garde large                
                ["HR"] = @"^HR\d{11}$", // Croatie                
                ["HU"] = @"^HU\d{8}$", // Hongrie                
                ["IE"] = @"^IE(\d{7}[A-Z0-9]|[A-Z]\d{7}[A-Z])$", // Irlande                
                ["IT"] = @"^IT\d{11}$", // Italie                
                ["LT"] = @"^LT(\d{9}|\d{12})$", // Lituanie                
                ["LU"] = @"^LU\d{8}$", // Luxembourg                
                ["LV"] = @"^LV\d{11}$", // Lettonie                
                ["MT"] = @"^MT\d{8}$", // Malte                
                ["NL"] = @"^NL\d{9}B\d{2}$", // Pays‑Bas (format souvent NLxxxxxxxxx B01)                
                ["PL"] = @"^PL\d{10}$", // Pologne                
                ["PT"] = @"^PT\d{9}$", // Portugal                
                ["RO"] = @"^RO\d{2,10}$", // Roumanie (2-10 derniers chiffres dépend de format)                
                ["SE"] = @"^SE\d{12}$", // Suède (12 chiffres)                
                ["SI"] = @"^SI\d{8}$", // Slovénie                
                ["SK"] = @"^SK\d{10}$"            // Slovaquie
            };

            foreach (var kv in patterns)
            {
                if (Regex.IsMatch(vatNormalized, kv.Value, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                {
                    return (true, kv.Key.ToUpperInvariant(), vatNormalized);
                }
            }

            // Si on n'a trouvé aucun pattern du tableau, on renvoie faux
            return (false, "", vatNormalized);
        }
        /// <summary> Vérifie en ligne via l'API VIES si le numéro est actuellement valide.
        /// Retourne un tuple : (IsValidSyntax, IsValidRemote, CountryCodeDetected, Normalized)
        /// - IsValidSyntax : résultat de IsValidVatNumber (rapide, local)
        /// - IsValidRemote : résultat VIES (true/false), ou null si l'API n'a pas pu répondre / inconnu
        /// - CountryCodeDetected : code pays (ISO) détecté, ou chaîne vide si inconnu
        /// - Normalized : numéro normalisé (ex "FR123...")
        /// </summary>
        public static async Task<(bool IsValidSyntax, bool? IsValidRemote, string CountryCodeDetected, string Normalized)> ValidateVatNumberAsync(
            string vatNumber, bool checkOnline = false)
        {
            // Syntax failures and offline calls return a null remote result without touching the
            // network.
            var syntaxCheck = IsValidVatNumber(vatNumber);
            if (!syntaxCheck.IsValid) return (false, null, syntaxCheck.CountryCode, syntaxCheck.Normalized);
            if (!checkOnline) return (true, null, syntaxCheck.CountryCode, syntaxCheck.Normalized);

            try
            {
                // Removes the two-letter prefix; for Austria the U stays in the number part, so
                // ATU12345678 sends U12345678.
                string numberPart = syntaxCheck.Normalized.Length > 2 ? syntaxCheck.Normalized[2..] : ""; // on prend le numéro sans le code pays
                string countryCodeForVies = syntaxCheck.CountryCode == "GR" ? "EL" : syntaxCheck.CountryCode; // VIES utilise "EL" pour la Grèce

                // Construire la requête SOAP pour le service VIES
                string soap = $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<soap:Envelope xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/"">
  <soap:Body>
    <checkVat xmlns=""urn:ec.europa.eu:taxud:vies:services:checkVat:types"">
      <countryCode>{SecurityElement.Escape(countryCodeForVies)}</countryCode>
      <vatNumber>{SecurityElement.Escape(numberPart)}</vatNumber>
    </checkVat>
  </soap:Body>
</soap:Envelope>";

                using var client = new HttpClient();
                using var content = new StringContent(soap, Encoding.UTF8, "text/xml");
                // Endpoint VIES pour checkVat
                var resp = await client.PostAsync(CompanyInfoProvider.ViesUrl + "/services/checkVatService", content).ConfigureAwait(false);
                // A non-success status throws, and the catch turns that into a null remote result.
                resp.EnsureSuccessStatusCode();
                string respStr = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);

                // Recherche l'élément valid (préfixé ou non) true/false dans la réponse SOAP
                if (respStr.Contains("valid>true<", StringComparison.InvariantCultureIgnoreCase))
                    return (true, true, syntaxCheck.CountryCode, syntaxCheck.Normalized);
                if (respStr.Contains("valid>false<", StringComparison.InvariantCultureIgnoreCase))
                    return (true, false, syntaxCheck.CountryCode, syntaxCheck.Normalized);

                // Si on n'a pas trouvé la balise valid mais la requête est réussie, renvoyer null (inconnu)
                return (true, null, syntaxCheck.CountryCode, syntaxCheck.Normalized);
            }
            catch
            {
                // Network, timeout or parsing failures keep the syntax result and report the
                // remote state as unknown.
                return (true, null, syntaxCheck.CountryCode, syntaxCheck.Normalized);
            }
        }

        /// <summary>
        /// Here \D matches any character that is not a Unicode decimal digit, so digits from other
        /// scripts survive normalization.
        /// </summary>
        [GeneratedRegex(@"\D")]
        private static partial Regex RG_NormalizeSiret();

        /// <summary>
        /// Returns only the digit characters of s, or an empty string for null; "123 456 782 00017"
        /// becomes "12345678200017".
        /// </summary>
        public static string NormalizeSiret(string s)
        {
            if (s == null) return "";
            return RG_NormalizeSiret().Replace(s, ""); // Supprime tous les caractères non-numériques
        }
        /// <summary> Vérifie le format (14 chiffres)</summary>
        public static bool IsValidSiretFormat(string s)
        {
            var digits = NormalizeSiret(s);
            if (digits.Length != 14) return false;
            // The ASCII range test rejects digits from other scripts that NormalizeSiret keeps.
            for (int i = 0; i < 14; i++)
                if (digits[i] < '0' || digits[i] > '9') return false;
            return true;
        }
        /// <summary> Vérifie le SIRET via la clé de contrôle Luhn sur les 9 premiers chiffres</summary>
        public static bool IsValidSiret(string s)
        {
            // Only the first nine digits, the SIREN, go through the Luhn check; the last five
            // count only toward the required length of 14.
            var digits = NormalizeSiret(s);
            if (digits.Length != 14) return false;
            return SirenCheck(digits[..9]);
        }
        /// <summary> Vérifie le SIREN (9 chiffres) via Luhn</summary>
        private static bool SirenCheck(string digits)
        {
            // algorithme de Luhn
            int sum = 0;
            // Working from the right, every second digit is doubled and reduced by 9 when above 9,
            // and the total must be a multiple of 10. Example: 123456782 gives 2+7+7+3+5+8+3+4+1 =
            // 40, which passes.
            int len = digits.Length;
            for (int i = len - 1; i >= 0; i--)
            {
                int v = digits[i] - '0';
                int pos = len - i; // position à partir de la droite (1-based)
                if (pos % 2 == 0)
                {
                    v *= 2;
                    if (v > 9) v -= 9;
                }
                sum += v;
            }
            return sum % 10 == 0;
        }
        /// <summary> Retourne le SIREN (9 premiers chiffres) depuis un SIRET, ou null si invalide</summary>
        public static string GetSirenFromSiret(string s)
        {
            // Returns null rather than an empty string when there are not 14 digits; the Luhn key
            // is not checked here.
            var digits = NormalizeSiret(s);
            if (digits.Length != 14) return null;
            return digits[..9];
        }
        /// <summary>
        /// Opens the public company directory search with DESIGNATION and CP, joined by +, as the
        /// search terms.
        /// </summary>
        public static void SearchInfoEntreprise(DataRow dr)
        {
            General.FollowHyperlink($"https://annuaire-entreprises.data.gouv.fr/rechercher?terme={dr["DESIGNATION"]}+{dr["CP"]}");
        }
        /// <summary>
        /// Updates identity or e-mail data of the invoiced party, taken from PAYEUR when set and
        /// from TIERS otherwise. The field edited may be NO_SIRET, NO_TVA_INTRACOMMUNAUTAIRE or
        /// E_MAIL. Returns false only when a SIRET or VAT number is rejected; any other field name
        /// changes nothing and returns true.
        /// </summary>
        public static bool UpdatePolymorphDepotPlateform(DataRow dr, string newValue, string field)
        {
            string tiersID = ($"{dr["PAYEUR"]}" != "" ? $"{dr["PAYEUR"]}" : $"{dr["TIERS"]}").Replace("'", "''");
            switch (field)
            {
                case "NO_SIRET":
                    if (newValue == "")
                    {
                        // Clearing the SIRET also clears the SIREN and VAT number, which the SIRET
                        // branch below derives from it.
                        General.Pold.ExecuteQuery("UPDATE TIERS SET NO_SIRET = NULL, NO_SIREN = NULL, NO_TVA_INTRACOMMUNAUTAIRE = NULL WHERE TIERS = '" + tiersID + "'");
                    }
                    else
                    {
                        var normalized = NormalizeSiret(newValue);
                        if (IsValidSiret(normalized))
                        {
                            // The SIREN is the first nine digits, and the VAT number is computed
                            // from it by CompanyInfoProvider.CalculateFrenchVAT.
                            var siren = normalized[..9]; string tvaInter = CompanyInfoProvider.CalculateFrenchVAT(siren);
                            General.Pold.ExecuteQuery($"UPDATE TIERS SET NO_SIRET = '{normalized}', NO_SIREN = '{siren}', NO_TVA_INTRACOMMUNAUTAIRE = '{tvaInter}' WHERE TIERS = '{tiersID}'");
                        }
                        else
                        {
                            General.MessageView("Le numéro SIRET client n'est pas valide. Il doit comporter 14 chiffres et respecter la clé de contrôle.", "Contrôle Siret", type: General.TypeMessage.Error);
                            return false;
                        }
                    }
                    break;
                case "NO_TVA_INTRACOMMUNAUTAIRE":
                    if (newValue == "")
                    {
                        General.Pold.ExecuteQuery("UPDATE TIERS SET NO_TVA_INTRACOMMUNAUTAIRE = NULL, NO_SIRET = NULL, NO_SIREN = NULL WHERE TIERS = '" + tiersID + "'");
                    }
                    else
                    {
                        // Blocks on the online check, but only the syntax result decides. The
                        // number is stored normalized, the SIREN is stored empty when the
                        // extraction gives null, and NO_SIRET is left as it is.
                        var (IsValidSyntax, _, _, Normalized) = ValidateVatNumberAsync(newValue, true).GetAwaiter().GetResult();
                        if (IsValidSyntax)
                        {
                            var siren = CompanyInfoProvider.ExtractSirenFromFrenchVat(Normalized) ?? "";
                            General.Pold.ExecuteQuery($"UPDATE TIERS SET NO_TVA_INTRACOMMUNAUTAIRE = '{Normalized}', NO_SIREN = '{siren}' WHERE TIERS = '{tiersID}'");
                        }
                        else
                        {
                            General.MessageView("Le numéro de TVA client n'est pas valide", "Contrôle N° TVA", type: General.TypeMessage.Error);
                            return false;
                        }
                    }
                    break;
                case "E_MAIL":
                    // SQPR databases keep the address in EMAIL_AD1; all others use E_MAIL.
                    var mailColumn = General.Pold.Database != null && General.Pold.Database.StartsWith("SQPR", StringComparison.CurrentCultureIgnoreCase) ? "EMAIL_AD1" : "E_MAIL";
                    var tiersColumn = ($"{dr["PAYEUR"]}" != "") ? "PAYEUR" : "TIERS";
                    // Only that party's invoice headers not yet deposited (PA_DEPOT null) take the
                    // new address.
                    General.Pold.ExecuteQuery($"UPDATE ET_GLOBAL SET {mailColumn} = '{newValue?.Replace("'", "''")}' WHERE {tiersColumn} = '{tiersID}' " +
                        $"AND TYPE LIKE 'Facture%' AND PA_DEPOT IS NULL");
                    break;
            }
            return true;
        }
        /// <summary>
        /// Validates vatNumber, waiting for the online check. When the syntax is valid, it writes
        /// into dr the normalized number, the SIREN for FR numbers, and each company field the
        /// lookup returns, then returns the normalized number. Otherwise it returns vatNumber
        /// unchanged and leaves dr untouched.
        /// </summary>
        public static string CompleteCompanyInfoFromVat(DataRow dr, string vatNumber)
        {
            var (IsValidSyntax, _, CountryCode, Normalized) = ValidateVatNumberAsync(vatNumber, true).GetAwaiter().GetResult();
            if (IsValidSyntax)
            {
                dr["NO_TVA_INTRACOMMUNAUTAIRE"] = Normalized;
                if (CountryCode == "FR") dr["NO_SIREN"] = CompanyInfoProvider.ExtractSirenFromFrenchVat(Normalized);
                // The lookup runs on the normalized number and is waited on synchronously. Fields
                // it returns as null leave dr's current values in place.
                var companyInfo = CompanyInfoProvider.GetCompanyNameAndAddressFromVatAsync(Normalized)
                        .GetAwaiter().GetResult();
                if (companyInfo != null)
                {
                    if (companyInfo.Name != null) dr["DESIGNATION"] = companyInfo.Name;
                    if (companyInfo.Address != null) dr["ADRESSE"] = companyInfo.Address;
                    if (companyInfo.ZipCode != null) dr["CP"] = companyInfo.ZipCode;
                    if (companyInfo.City != null) dr["VILLE"] = companyInfo.City;
                }
                return Normalized;
            }
            return vatNumber;
        }
    }
}
