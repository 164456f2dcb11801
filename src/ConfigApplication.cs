/*
 * Keeps a per-user XML settings document in memory, reads and writes values in it by
 * slash-separated paths, and saves it as one row per user in the POLYCONFIG3 table. It also runs
 * install and update jobs against General.Pold or a connection it opens itself: merging downloaded
 * reference data into tables, re-importing stored XML definitions from a local file, restoring a
 * database backup, installing a Windows service and an IIS-hosted API, and relaunching elevated
 * when needed. Smaller helpers load a translation dictionary, decide menu visibility by user or
 * group, list installed fonts, write the event journal and launch a custom executable. Invoice
 * checks validate VAT and SIRET numbers and collect failures in a table that ValidControlFactureX
 * can later write back as UPDATE statements. The static config document and General.Pold are the
 * shared state: getters return their defaults until a document exists, and setters create one on
 * first use.
 */
using System.Data;
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace PridaRen
{
    public static partial class ConfigApplication
    {
        /// <summary>
        /// The whole settings document, or null until it is assigned or a setter creates it. Every
        /// getter and setter works under its first child node, ChildNodes[0], whatever that root
        /// element is named.
        /// </summary>
        private static XmlDocument? config;
        public static XmlDocument? Config { get => config; set => config = value; }

        /// <summary>
        /// Walks the path one segment at a time and reuses the first child that matches each
        /// segment, or appends a new element of that name. Empty segments are skipped, so a
        /// leading, trailing or doubled slash adds no level. Example: "ui/grid" on a root with no
        /// children creates &lt;ui&gt;&lt;grid/&gt;&lt;/ui&gt; and returns grid. Each segment is
        /// evaluated as an XPath expression, so callers pass names already encoded by GetPathXml. A
        /// null starting element gives null.
        /// </summary>
        public static XmlElement? CreateXmlElement(string path, XmlElement? xml)
        {
            foreach (var v in path.Split("/"))
            {
                if (v != "")
                {
                    // A match that is not an element, or no match at all, leads to a new child
                    // element being appended.
                    if (xml?.SelectSingleNode(v) is not XmlElement XmlE)
                        xml = xml?.AppendChild(xml.OwnerDocument.CreateElement(v)) as XmlElement;
                    else
                        xml = XmlE;
                }
            }
            return xml;
        }
        /// <summary>
        /// Returns the "value" attribute of the element at the path, or emptyvalue when there is no
        /// document, the path ends with "/", the element is missing or the XPath fails. An element
        /// that exists but has no value attribute gives an empty string, not emptyvalue.
        /// </summary>
        public static string GetConfigElement(string path, string emptyvalue)
        {
            if (config == null)
                return emptyvalue;
            if (path.EndsWith("/"))
                return emptyvalue;
            // Encoded the same way as the setters encode it, so lookups match the names they
            // created.
            path = GetPathXml(path);
            XmlElement? xml = null;
            try
            {
                // Invalid XPath throws here; the empty catch below turns that into the default
                // result.
                xml = config?.ChildNodes[0]?.SelectSingleNode(path) as XmlElement;
            }
            catch
            {
            }
            if (xml == null)
                return emptyvalue;
            return xml.GetAttribute("value");
        }
        /// <summary>
        /// Reads any named attribute. Unlike GetConfigElement, an empty or missing attribute also
        /// returns emptyValue, and there is no trailing-slash check; any exception also yields
        /// emptyValue.
        /// </summary>
        public static string GetConfigElementPZ( string path, string att, string emptyValue)
        {
            if (config == null)
                return emptyValue;

            path = GetPathXml(path);
            XmlElement? xml = null;
            try
            {
                xml = config?.ChildNodes[0]?.SelectSingleNode(path) as XmlElement;
                if (xml == null)
                    return emptyValue;
                // GetAttribute gives an empty string for a missing attribute, so both the missing
                // and the empty case end up as emptyValue.
                return xml.GetAttribute(att) == "" ? emptyValue : xml.GetAttribute(att);
            }
            catch
            {
            }
            return emptyValue;
        }
        /// <summary>
        /// Encodes each segment with XmlConvert.EncodeName, so characters not allowed in XML names
        /// become _xHHHH_ escapes, then joins the segments with "/" and lowercases the result.
        /// Example: "Grid Options/Width" gives "grid_x0020_options/width". Since every getter and
        /// setter passes through here, paths that differ only in letter case reach the same
        /// element.
        /// </summary>
        public static string GetPathXml(string path)
        {
            string s = "";
            foreach (var v in path.Split("/"))
                s += XmlConvert.EncodeName(v) + "/";
            string x = s;
            // Drops the "/" added after the last segment.
            return x[..^1].ToLower();
        }
        /// <summary>
        /// Stores the document's InnerXml under the current username with PARAMETRE 'General',
        /// inserting a row the first time and updating it after that. Nothing is written when there
        /// is no document, no connection or an empty username. Single quotes are doubled before the
        /// values go into the SQL text.
        /// </summary>
        public static void SaveConfig()
        {
            if (config == null || General.Pold == null) return;
            string user = General.Pold.Username;
            if (user == "") return;
            user = user.Replace("'", "''");
            string sql = "SELECT UTILISATEUR FROM POLYCONFIG3 WHERE UTILISATEUR = '" + user + "' AND PARAMETRE = 'General'";
            // A DBNull.Value result is treated as meaning that this user has no row yet.
            if (General.Pold.GetDataScalar(sql) == DBNull.Value)
                sql = $"INSERT POLYCONFIG3(UTILISATEUR, PARAMETRE, XML) SELECT '{user}','General','{config.InnerXml.Replace("'", "''")}'";
            else
                sql = $"UPDATE POLYCONFIG3 SET XML = '{config.InnerXml.Replace("'", "''")}' WHERE UTILISATEUR = '{user}' AND PARAMETRE = 'General'";
            General.Pold.ExecuteQuery(sql);
        }
        /// <summary>
        /// Creates a document with a "Config" root when there is none, builds any missing path
        /// elements and sets their "value" attribute. The getters read this back through
        /// GetConfigElement.
        /// </summary>
        public static void SetConfigElement(string path, string value)
        {
            path = GetPathXml(path);
            if (config == null)
            {
                config = new XmlDocument();
                _ = config.AppendChild(config.CreateElement("Config"));
            }
            // Nothing is set when the first child of the document is not an element.
            if (config?.ChildNodes[0] is XmlElement)
            {
                // The path passed here is already encoded, as CreateXmlElement expects.
                var xml = CreateXmlElement(path, config.ChildNodes[0] as XmlElement);
                xml?.SetAttribute("value", value);
            }
        }
        /// <summary>
        /// Same as SetConfigElement but sets the named attribute; a document created here gets a
        /// root named "config", which the getters accept because they only use ChildNodes[0].
        /// </summary>
        public static void SetConfigElementPZ( string path, string att, string value)
        {
            path = GetPathXml(path);
            if (config == null)
            {
                config = new XmlDocument();
                // The root name differs in case from SetConfigElement's; reads do not depend on
                // it.
                _ = config.AppendChild(config.CreateElement("config"));
            }
            if (config?.ChildNodes[0] is XmlElement)
            {
                var xml = CreateXmlElement(path, config.ChildNodes[0] as XmlElement);
                xml?.SetAttribute(att, value);
            }
        }
        /// <summary>
        /// Merges a version-specific XML data file from the server into matching database tables.
        /// Being async void, callers cannot await it or see when it ends.
        /// </summary>
        public static async void DownloadXmlDataForSequoia()
        {
            // Skipped for one particular database and server pair.
            if (General.Pold.Database == "SQPX_BASE" && (General.Pold.Server == "DEVSERVER.example\\SQL2022" || General.Pold.Server == "192.168.10.50\\SQL2022"))
                return;
            // Runs once per application version: the parameter holds the last version processed.
            if (General.Pold.GetParameter("DownloadXmlDataForSequoia", "") == General.Version) return;

            string FileName = ".\\Temp\\UpdateDataForSequoia.xml";
            // Removes any earlier copy so the File.Exists check below reflects this download only.
            if (File.Exists(FileName)) File.Delete(FileName);
            try
            {
                await Http.DownloadFile($"https://sequoia.bercelinformatique.example/Sequoia_Datas/UpdateDataForSequoia_{General.Version.Replace(".", "_")}.xml", FileName, "Téléchargmeent Données Update Séquoia", false);
                if (!File.Exists(FileName)) return;
                // The version is recorded as soon as the file arrives, before any rows are merged
                // below.
                _ = General.Pold.SetParameter("DownloadXmlDataForSequoia", General.Version);
            }
            catch { return; }

            // ReadXml infers one DataTable per repeated element; each table name must be a
            // database table name.
            DataSet ds = new();
            _ = ds.ReadXml(FileName);

            foreach (DataTable dt in ds.Tables)
            {
                // Loads the current database table, mainly for its primary key. Tables it cannot
                // load are skipped.
                DataTable? dtx = General.Pold.GetDataQuery("SELECT * FROM " + dt.TableName, dt.TableName, false, true);
                if (dtx == null) continue;
                // The loaded table is attached to the downloaded one under the key "TableMain".
                dt.ExtendedProperties.Add("TableMain", dtx);
                // Template colour rows, whose user starts with __MODELE__, are deleted first so
                // the downloaded set replaces them.
                if (dt.TableName == "SYS_COULEUR")
                    General.Pold.ExecuteQuery("DELETE SYS_COULEUR WHERE LEFT(UTILISATEUR,10) = '__MODELE__'");
                foreach (DataRow dr in dt.Rows)
                {
                    // Builds a key text from the downloaded row's values in the database key
                    // columns. Example: key ID=42 gives "42;".
                    string pr = "";
                    foreach (DataColumn dc in dtx.PrimaryKey)
                        pr += dr[dc.ColumnName] + ";";
                    string where = General.Pold.GetPrimaryWhere(dr);
                    // Selects that key text as a literal from rows matching the row's primary-key
                    // filter. If the row exists the result is the same text, here "42;"; otherwise
                    // the result is null, which becomes "".
                    string w = (string)(General.Pold.GetDataScalar($"SELECT '{pr.Replace("'", "''")}' FROM {dtx.TableName}{where}") ?? "");
                    if (w.Equals(pr, StringComparison.CurrentCultureIgnoreCase))
                    {
                        // Existing rows whose key text starts with "flash" are left unchanged.
                        // Other existing rows are set to Unchanged by AcceptChanges and saved with
                        // "*", while new rows keep their Added state and are saved with an empty
                        // string.
                        if (!pr.StartsWith("flash", StringComparison.CurrentCultureIgnoreCase))
                        {
                            dr.AcceptChanges();
                            _ = General.Pold.SaveDataRow(dr, false, "*");
                        }
                    }
                    else
                        _ = General.Pold.SaveDataRow(dr, false, "");
                }
            }
        }
        /// <summary>
        /// Re-imports UpdatePolys.XML from the working folder whenever its text differs from the
        /// copy stored under the Update_Pelsanex config key. Nothing happens for the SQPX_BASE
        /// database or when the file is missing.
        /// </summary>
        public static void UpdatePolys()
        {
            if (General.Pold.Database == "SQPX_BASE") return;
            string Fn = $"UpdatePolys.XML";
            if (!File.Exists(Fn)) return;
            string xml = File.ReadAllText(Fn);
            if (General.Pold.GetConfig("Update_Pelsanex") != xml)
            {
                string t, ID;
                // Saved before the import runs, so later calls skip this exact content.
                General.Pold.SetConfig("Update_Pelsanex", xml);
                XmlDocument doc = new();
                doc.LoadXml(xml);
                if (doc.ChildNodes[0] is XmlElement config)
                {
                    foreach (XmlElement elt in config)
                    {
                        // Each child of the root is a group: one element name targets the
                        // pelsanex3 table, and every other name targets polyreport.
                        if (elt.Name == "sequoia_copypelsanexs")
                            t = "pelsanex3";
                        else
                            t = "polyreport";
                        foreach (XmlElement poly in elt)
                        {
                            // The ID attribute name comes from the table name without "3":
                            // "pelsanex3" gives "pelsanexid", and "polyreport" gives
                            // "polyreportid".
                            ID = poly.GetAttribute(t.Replace("3", "") + "id").Replace("'", "''");
                            // One batch deletes the row with this ID and inserts the element's
                            // InnerXml, so a re-import replaces rather than duplicates.
                            General.Pold.ExecuteQuery($"DELETE {t} WHERE ID = '{ID}' INSERT {t}(ID, XML) SELECT '{ID}','{poly.InnerXml.Replace("'", "''")}'");
                            if (t == "pelsanex3")
                            {
                                // For pelsanex3 items, a pelsanex/polymenus element is also
                                // stored, as its OuterXml, in POLYMENU3 under the same ID.
                                if (poly.SelectSingleNode("pelsanex") is XmlElement pl)
                                {
                                    if (pl.SelectSingleNode("polymenus") is XmlElement pm)
                                    {
                                        General.Pold.ExecuteQuery($"DELETE POLYMENU3 WHERE ID = '{ID}' INSERT POLYMENU3(ID, XML) SELECT '{ID}','{pm.OuterXml.Replace("'", "''")}'");
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when the application already runs as administrator. Otherwise it asks
        /// the user; on Yes it starts this executable again with the "runas" verb, which asks
        /// Windows for elevation, and ends the current process. It returns false in every non-admin
        /// case.
        /// </summary>
        public static bool CheckAdminPrivileges()
        {
            if (General.LaunchAppAdmin == false)
            {
                if (General.MessageView("Vous devez lancer l'application en mode Administrateur afin d'installer correctement l'API\r\nVoulez-vous redémarrer", nameof(InstallAPI), 0, General.TypeMessage.YesNo) == General.MessageResponse.Yes)
                {
                    // Relance l'application en mode Administrateur
                    try
                    {
                        ProcessStartInfo psi = new()
                        {
                            UseShellExecute = true,
                            WorkingDirectory = Environment.CurrentDirectory,
                            FileName = Environment.ProcessPath!,
                            Verb = "runas"
                        };
                        _ = Process.Start(psi);
                        // The current process ends here once the elevated copy has started. The
                        // return below is reached only when the start throws, for example when the
                        // elevation prompt is refused.
                        Environment.Exit(0);
                    }
                    catch (Exception ex)
                    {
                        _ = General.MessageView(ex.Message, "", 0, General.TypeMessage.Normal);
                    }
                    return false; // L'exécution actuelle ne doit pas continuer
                }
                else
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Runs "dotnet --list-runtimes" and looks for "Microsoft.AspNetCore.App " plus the version
        /// in the output. Example: "9.0.0" matches a line "Microsoft.AspNetCore.App 9.0.0 [...]".
        /// It returns false if dotnet cannot be started or anything throws.
        /// </summary>
        public static bool IsAspNetCoreRuntimeInstalled(string version)
        {
            try
            {
                ProcessStartInfo psi = new()
                {
                    FileName = "dotnet",
                    Arguments = "--list-runtimes",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                Process? process = Process.Start(psi);
                if (process == null)
                    return false;

                StreamReader reader = process.StandardOutput;
                // ReadToEnd blocks until the dotnet process closes its output.
                string output = reader.ReadToEnd();
                return output.Contains("Microsoft.AspNetCore.App " + version);
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Restores the application database from a backup onto a SQL Server instance and records
        /// the install folders in its parameters. It works through master first, enabling mixed
        /// authentication (LoginMode 2) and the sa login with the given password.
        /// </summary>
        public static async void InstallBase(string DiretoryInstall, string restoreFileName, string server, string dataBase, string password)
        {
            PolyData pold = new(server, "master", "", "", true);
            _ = pold.ExecuteQuery("EXEC xp_instance_regwrite N'HKEY_LOCAL_MACHINE', N'Software\\Microsoft\\MSSQLServer\\MSSQLServer', N'LoginMode', REG_DWORD, 2");
            _ = pold.ExecuteQuery("ALTER LOGIN [sa] ENABLE");
            _ = pold.ExecuteQuery("ALTER LOGIN [sa] WITH PASSWORD=N'" + password.Replace("'", "''") + "'");

            // An existing database with this name (case-insensitive) needs the user's consent to
            // be overwritten.
            if ($"{pold.GetDataScalar("SELECT name FROM sys.databases WHERE name = '" + dataBase.Replace("'", "''") + "'")}".Equals(dataBase, StringComparison.CurrentCultureIgnoreCase))
            {
                if (General.MessageView("Nom de Base de données déjà existante, Voulez-vous l'écraser ?", nameof(InstallBase), 0, General.TypeMessage.YesNo) == General.MessageResponse.No)
                    return;
                _ = General.MessageView("Déconnexion de la base de données existante, cela peut prendre quelques secondes...");
                try
                {
                    // SINGLE_USER WITH ROLLBACK IMMEDIATE ends other sessions so the RESTORE ...
                    // REPLACE below can take the database. "]" is doubled for bracket quoting, and
                    // failures are ignored.
                    _ = pold.ExecuteQuery("ALTER DATABASE [" + dataBase.Replace("]", "]]") + "] SET SINGLE_USER WITH ROLLBACK IMMEDIATE");
                }
                catch { }
            }
            General.TestDirectory(DiretoryInstall);
            General.TestDirectory(DiretoryInstall + "\\Bases");
            General.TestDirectory(DiretoryInstall + "\\Ged");
            General.TestDirectory(DiretoryInstall + "\\Api");
            General.TestDirectory(DiretoryInstall + "\\Service");
            General.TestDirectory(DiretoryInstall + "\\Sauvegarde");
            General.TestDirectory(DiretoryInstall + "\\Statistiques");
            General.TestDirectory(DiretoryInstall + "\\Factures");
            bool delFile = false;
            // With no backup file given, one is downloaded into the Bases folder and deleted after
            // the restore.
            if (restoreFileName == "")
            {
                delFile = true;
                restoreFileName = DiretoryInstall + "\\Bases\\SQPX.bak";
                await Http.DownloadFile("https://sequoia.bercelinformatique.example/LANDEVIK//SQPX.bak", restoreFileName, "Téléchargement base de données", true);
            }
            // Ends with "." so appending "mdf" or "ldf" gives the data and log file names.
            // Example: folder C:\X and database Prod give C:\X\Bases\Prod.mdf and Prod.ldf.
            string fileDb = DiretoryInstall + "\\Bases\\" + dataBase + ".";
            // Moves the backup's logical files SEQUOIA_PX and SEQUOIA_PX_log into the Bases folder
            // and replaces any existing database.
            int restored = pold.ExecuteQuery($"RESTORE DATABASE [{dataBase.Replace("]", "]]")}] FILE = N'SEQUOIA_PX' FROM  DISK = N'{restoreFileName.Replace("'", "''")}' " +
                $"WITH  FILE = 1,  MOVE N'SEQUOIA_PX' TO N'{fileDb.Replace("'", "''")}mdf', " +
                $"MOVE N'SEQUOIA_PX_log' TO N'{fileDb.Replace("'", "''")}ldf', " +
                "REPLACE, NOUNLOAD", true);
            if (delFile)
                File.Delete(restoreFileName);
            // A result of -2 from ExecuteQuery is treated here as a failed restore; the reason is
            // read from LastError.
            if (restored == -2)
            {
                _ = General.MessageView("La restauration de la base de données a échoué : " + pold.LastError, nameof(InstallBase), 0, General.TypeMessage.Error);
                return;
            }
            // Reconnects to the restored database as sa with the new password to store the folder
            // parameters.
            pold = new PolyData(server, dataBase, "sa", password);
            _ = pold.SetParameter("Répertoire GED", DiretoryInstall + "\\Ged");
            _ = pold.SetParameter("Répertoire API", DiretoryInstall + "\\Api");
            _ = pold.SetParameter("Répertoire Service", DiretoryInstall + "\\Service");
            _ = pold.SetParameter("Répertoire Sauvegarde", DiretoryInstall + "\\Sauvegarde");
            _ = pold.SetParameter("Répertoire Statistiques", DiretoryInstall + "\\Statistiques");
            _ = pold.SetParameter("Répertoire Archive Factures", DiretoryInstall + "\\Factures");
            _ = General.MessageView("Votre base de données à été installée avec succès", nameof(InstallBase), 0, General.TypeMessage.Ok);
        }
        /// <summary>
        /// Writes this connection into the service's config file, removes the existing Windows
        /// services, then downloads, extracts, registers and starts the new service. With
        /// stopServiceOnly it only removes this connection's line and the services.
        /// </summary>
        public static async Task InstallService(string connectionString, bool stopServiceOnly = false)
        {
            _ = General.MessageView("Installation du service Windows");
            if (CheckAdminPrivileges() == false) return;
            try
            {
                PolyData pold = new(connectionString);
                string path = pold.GetParameter("Répertoire Service", "");
                // The config line stores sa and the encrypted password of the current connection,
                // so Windows-authenticated connections are refused.
                if (pold.WinCnx)
                {
                    _ = General.MessageView("Pour des raisons de stratégie de compte, vous devez être connecté en SA (et non en connexion Windows) pour arrêter ou lancer le service Séquoia.", nameof(InstallService), 0, General.TypeMessage.Error);
                    return;
                }
                if (path == "")
                {
                    _ = General.MessageView("Le répertoire du service n'est pas défini dans la table des parmètres.", nameof(InstallService), 0, General.TypeMessage.Error);
                    return;
                }
                General.TestDirectory(path);

                string configFile = path + @"\LANDEVIKServices.config";
                string ps1File = path + @"\InstallService.ps1";
                string s;
                if (File.Exists(configFile))
                    s = File.ReadAllText(configFile);
                else
                    s = "";
                // The new line goes first: server, database, "sa", encrypted password and the
                // WinCnx flag, separated by Decompose.Sep. In stop-only mode no line is added.
                string newConfig = stopServiceOnly ? "" : $"{pold.Server}{Decompose.Sep}{pold.Database}{Decompose.Sep}sa{Decompose.Sep}{General.Crypt(pold.PassWord())}{Decompose.Sep}{pold.WinCnx}\r\n";
                foreach (string line in s.Split("\r\n"))
                {
                    // Keeps the lines of other server and database pairs and drops blank lines and
                    // this pair's old line.
                    if (!line.StartsWith(pold.Server + Decompose.Sep + pold.Database) && line != "")
                        newConfig += line + "\r\n";
                }
                if (File.Exists(configFile))
                    File.Delete(configFile);
                // When no line is left, the file stays deleted.
                if (newConfig != "")
                    File.WriteAllText(configFile, newConfig);

                // Stops and deletes both service names so the sc.exe create below does not hit an
                // existing service.
                s = "sc.exe stop SQPX_Services\r\nsc.exe delete SQPX_Services\r\nsc.exe stop LANDEVIKServices\r\nsc.exe delete LANDEVIKServices\r\n";

                // The same script file is reused for the create step, so this run must finish,
                // hence the WaitForExit, before the file is overwritten.
                File.WriteAllText(ps1File, s);
                Process process = new()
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
                _ = process.Start();
                process.WaitForExit(); // Ensure the process completes before checking

                if (stopServiceOnly) return;
                try
                {
                    string zipFile = path + @"\LANDEVIKServices.zip";
                    if (File.Exists(zipFile))
                        File.Delete(zipFile);
                    await Http.DownloadFile("https://sequoia.bercelinformatique.example/LANDEVIK//LANDEVIKServices.zip", zipFile, "Chargement fichier service", true);
                    if (!File.Exists(zipFile))
                    {
                        _ = General.MessageView("Le fichier LANDEVIKServices.exe n'a pas été téléchargé.", nameof(InstallService), 0, General.TypeMessage.Alert);
                        return;
                    }
                    try
                    {
                        // Extraction overwrites existing files; an extraction error is shown but
                        // the create step still runs.
                        ZipFile.ExtractToDirectory(zipFile, path, true);
                    }
                    catch (Exception ex)
                    {
                        _ = General.MessageView(ex.Message, "Erreur Dezipage");
                    }

                    // Registers the service with automatic start, pointing at the extracted
                    // executable, and starts it.
                    s = $"sc.exe create LANDEVIKServices displayname= \"Sequoia PZ Services\" binpath= \"{path}\\LANDEVIKServices.exe\" start= auto\r\nsc.exe start LANDEVIKServices\r\n";

                    File.WriteAllText(ps1File, s);
                    // This elevated run is not waited on; the zip can be deleted right away
                    // because extraction is done.
                    _ = Process.Start(new ProcessStartInfo
                    {
                        FileName = "powershell.exe",
                        Verb = "runas",
                        UseShellExecute = true,
                        Arguments = $"-NoProfile -ExecutionPolicy Bypass -File \"{ps1File}\""
                    });
                    try
                    {
                        File.Delete(zipFile);
                    }
                    catch { }
                }
                catch (Exception ex)
                {
                    _ = General.MessageView("Erreur lors de l'installation\r\n" + ex.Message, nameof(InstallService), 0, General.TypeMessage.Error);
                }
                _ = General.MessageView("Traitement Terminé", nameof(InstallService));
            }
            catch (Exception ex)
            {
                _ = General.MessageView(ex.Message, "", 0, General.TypeMessage.Error);
            }
        }
        /// <summary>
        /// Installs the web API: gets the ASP.NET Core 9.0.0 runtime in place, makes sure the IIS
        /// site exists on port 20032, replaces the site's files with a downloaded package and
        /// restarts the site.
        /// </summary>
        public static async Task InstallAPI(string ConnectionString)
        {
            _ = General.MessageView("Installation de l'API");
            if (CheckAdminPrivileges() == false) return;
            try
            {
                PolyData pold = new(ConnectionString);
                string DirAPI = pold.GetParameter("Répertoire API", "");
                string s;
                if (DirAPI == "")
                    DirAPI = General.ReplaceAcc((List<DataRow>?)null, "{OpenDirectory}", false, "{", "}");
                General.TestDirectory(DirAPI);
                _ = pold.SetParameter("Répertoire API", DirAPI);
                s = "temp\\aspnet.exe";
                if (File.Exists(s))
                    File.Delete(s);
                // The installers are only downloaded; the user runs them and confirms with Ok, and
                // Cancel stops the whole install.
                if (IsAspNetCoreRuntimeInstalled("9.0.0") == false)
                {
                    string url = "https://dotnet.microsoft.com/fr-fr/download/dotnet/thank-you/runtime-aspnetcore-9.0.0-windows-x64-installer";
                    await Http.DownloadFile(url, s, "Téléchargement ASP.NET", true);
                    if (General.MessageView("Appuyer sur Ok une fois avoir installé ASP.NET\r\nEn cas de problème, vous pouvez télécharger à l'adresse suivante : \r\n" + url, "Installation API", 0, General.TypeMessage.OkCancel) == General.MessageResponse.Cancel)
                        return;
                    s = "temp\\bundles.exe";
                    url = "https://dotnet.microsoft.com/fr-fr/download/dotnet/thank-you/runtime-aspnetcore-9.0.0-windows-hosting-bundle-installer";
                    await Http.DownloadFile(url, s, "Téléchargement AspNetCore pour IIS", true);
                    if (General.MessageView("Appuyer sur Ok une fois avoir installé Hosting Bundles\r\nEn cas de problème, vous pouvez télécharger à l'adresse suivante : \r\n" + url, "Installation API", 0, General.TypeMessage.OkCancel) == General.MessageResponse.Cancel)
                        return;
                }

                // Création du site IIS
                string site = "LANDEVIK_API";
                string w;
                if (IIS.IIS_SiteExists(site) == false)
                {
                    // A result starting with "ERR" means the site could not be created, and the
                    // user may create it by hand before going on.
                    w = IIS.IIS_SiteCreate(site, DirAPI, 20032);
                    if (w.StartsWith("ERR"))
                        if (General.MessageView(w + "\r\nCréer manuellement le site sur IIS avant de cliquer sur OK", "", 0, General.TypeMessage.OkCancel) == General.MessageResponse.Cancel)
                            return;
                }
                _ = General.MessageView("Arrêt du site ...", "");
                w = IIS.IIS_SiteStop(site);
                // Two 2-second pauses, on the calling thread, come before the files are deleted.
                Thread.Sleep(2000);
                if (w.StartsWith("ERR"))
                    _ = General.MessageView(w + "\r\nLe site n'a pas pu s'arrêter correctement", "", 0, General.TypeMessage.Ok);
                Thread.Sleep(2000);

                // Suppression des sources
                _ = General.MessageView("Suppression des fichiers ...", "");
                // Every file and subfolder in the API folder is removed, so that folder must hold
                // nothing but the API.
                foreach (string file in Directory.GetFiles(DirAPI))
                    File.Delete(file);
                foreach (string dir in Directory.GetDirectories(DirAPI))
                    Directory.Delete(dir, true);
                s = DirAPI + "\\api.zip";
                await Http.DownloadFile("https://sequoia.bercelinformatique.example/LANDEVIK//LANDEVIKApi.zip", s, "Téléchargement API", true);
                // Extraction overwrites existing files; the downloaded zip is deleted afterwards.
                ZipFile.ExtractToDirectory(s, DirAPI, true);
                File.Delete(s);
                _ = General.MessageView("Démarrage du site ...", "");
                w = IIS.IIS_SiteStart(site);
                if (w.StartsWith("ERR"))
                    _ = General.MessageView(w + "\r\nCréer manuellement le site sur IIS", "", 0, General.TypeMessage.Ok);
                else
                {
                    _ = General.MessageView("L'API a été installée avec succès");
                    _ = General.FollowHyperlink("http://localhost:20032");
                }
            }
            catch (Exception ex)
            {
                _ = General.MessageView(ex.Message, "", 0, General.TypeMessage.Error);
            }
        }
        /// <summary>
        /// Deletes the files directly in the relative "temp" folder and leaves subfolders alone.
        /// Files that cannot be deleted, such as locked ones, are skipped.
        /// </summary>
        public static void ClearTemp()
        {
            DirectoryInfo di = new("temp");
            if (di.Exists)
            {
                FileInfo[] fi = di.GetFiles();
                foreach (FileInfo fid in fi)
                {
                    try
                    {
                        fid.Delete();
                    }
                    catch { }
                }
            }

        }
        /// <summary>
        /// Takes the language of the TIERS row whose DESIGNATION equals the SQL USER of the
        /// connection and loads its MOT to RESULTAT pairs. An empty language or no rows leaves
        /// General.DicTraduction null, which makes Traduction return words unchanged.
        /// </summary>
        public static void LoadTraduction()
        {
            // Interpolation turns a null or DBNull result into "", the "no language" case.
            string l = $"{General.Pold.GetDataScalar("SELECT LANGUE FROM TIERS WHERE UTILISATEUR_SEQUOIA = 1 AND DESIGNATION = USER")}";
            if (l != "")
            {
                DataTable? dt = General.Pold.GetDataQuery("SELECT MOT, RESULTAT FROM TRADUCTION WHERE LANGUE = '" + l.Replace("'", "''") + "'", "", false, false, false);
                if (dt != null && dt.Rows.Count > 0)
                {
                    Dictionary<string, string> dicMain = [];
                    foreach (DataRow dr in dt.Rows)
                    {
                        // When a word appears more than once, the first translation read is kept.
                        if (!dicMain.ContainsKey($"{dr["MOT"]}"))
                            dicMain.Add($"{dr["MOT"]}", $"{dr["RESULTAT"]}");
                    }
                    General.DicTraduction = dicMain;
                    return;
                }
            }
            General.DicTraduction = null;
        }
        /// <summary>
        /// Looks the word up with the dictionary's default, case-sensitive comparer. Example: with
        /// {"Client":"Customer"}, "Client" gives "Customer", while "client" and unknown words come
        /// back as they are. A null or empty word, or no dictionary, also returns the input.
        /// </summary>
        public static string Traduction(string word)
        {
            try
            {
                if ((word ?? "") == "" || General.DicTraduction == null) return word;
                else if (General.DicTraduction.TryGetValue(word, out string result))
                    return result;
                return word;
            }
            catch { return word; }
        }
        /// <summary>
        /// Fills the menu visibility table from the element's menuvisibility child and evaluates
        /// it; without that child the result is false.
        /// </summary>
        public static bool GetActionVisibility(XmlElement Elt)
        {
            DataTable dt = TablesDefinition.GetMenuVisibility();
            if (Elt.SelectSingleNode("menuvisibility") is XmlElement xmlVisible)
            {
                _ = XmlUtilities.FillDataTableWithXml(xmlVisible, dt);
                return GetActionVisibility(dt);
            }
            return false;
        }
        /// <summary>
        /// Counts rows with NON_VISIBLE = 1 for the current username and, if there are none, for
        /// the user's groups, whose list is inserted inside IN (...). Normal mode returns true when
        /// at least one row matches; with INVERSE set on the first row it returns true when none
        /// match. Example: one row for bob gives true for bob and false for alice normally, and the
        /// reverse with INVERSE. An empty table always gives false.
        /// </summary>
        public static bool GetActionVisibility(DataTable dt)
        {
            if (dt.Rows.Count == 0) return false;
            bool inv = (bool)General.Isnull(dt.Rows[0]["INVERSE"], false);
            string ug = General.Pold.UserAndGroups();
            int n;
            if (inv)
            {
                n = dt.Select("UTILISATEUR IN ('" + General.Pold.Username + "') AND NON_VISIBLE = 1").Length;
                if (n == 0)
                    n = dt.Select("UTILISATEUR IN (" + ug + ") AND NON_VISIBLE = 1").Length;
                return n < 1;
            }
            else
            {
                n = dt.Select("UTILISATEUR IN ('" + General.Pold.Username + "') AND NON_VISIBLE = 1").Length;
                if (n == 0)
                    n = dt.Select("UTILISATEUR IN (" + ug + ") AND NON_VISIBLE = 1").Length;
                return n >= 1;
            }
        }
        /// <summary>
        /// Maps lowercase font family names to .ttf file paths, first from the per-user fonts
        /// folder and then from the system fonts folder. Names already found are kept, so per-user
        /// files take priority. On systems other than Windows the map is empty.
        /// </summary>
        public static Dictionary<string, string> GetComputerFont()
        {
            Dictionary<string, string> dic = [];
            if (OperatingSystem.IsWindows())
            {
                Scrutdir(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Microsoft\Windows\Fonts", dic);
                Scrutdir(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), dic);
            }
            return dic;
        }
        /// <summary>
        /// One collection gathers every file in the folder, so after each AddFontFile the Families
        /// list holds all families loaded so far; TryAdd keeps the file where a name first
        /// appeared. Example: a.ttf with family A, then b.ttf with family B, maps a to a.ttf and b
        /// to b.ttf.
        /// </summary>
        private static void Scrutdir(string dir, Dictionary<string, string> di)
        {
            System.Drawing.Text.PrivateFontCollection pfc = new();
            if (!Directory.Exists(dir))
                return;
            foreach (string file in Directory.GetFiles(dir, "*.ttf"))
            {
                pfc.AddFontFile(file);
                foreach (var v in pfc.Families)
                {
                    _ = di.TryAdd(v.Name.ToLower(), file);
                }
            }
        }
        /// <summary>
        /// Adds one audit row with a new ID, the server's current user and GETDATE(). When the
        /// journal table has a LIEN column, the row also records the source table name and the
        /// row's key value.
        /// </summary>
        public static void InsertJournalEvt(string PelsanexID, string FieldName, string OldValue, string NewValue, DataRow dr)
        {
            if ((int)(General.Pold.GetDataScalar("SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'SYS_JOURNAL_EVT' AND COLUMN_NAME = 'LIEN'") ?? 0) == 1)
            {
                string ln = "";
                // Only a single-column primary key gives a link value; composite or missing keys
                // store "".
                if (dr.Table.PrimaryKey.Length == 1)
                    ln = $"{dr[dr.Table.PrimaryKey[0].ColumnName]}";
                _ = General.Pold.ExecuteQuery($"INSERT SYS_JOURNAL_EVT(ID, PELSANEX_ID, NOM_CHAMP, UTILISATEUR, ANCIENNE_VALEUR, NOUVELLE_VALEUR, DATE, TABLE_PRINCIPALE, LIEN) " +
                    $"SELECT NEWID(),'{PelsanexID.Replace("'", "''")}','{FieldName.Replace("'", "''")}', USER,'{OldValue.Replace("'", "''")}','{NewValue.Replace("'", "''")}', GETDATE(),'{dr.Table.TableName.Replace("'", "''")}','{ln.Replace("'", "''")}'");

            }
            else
                _ = General.Pold.ExecuteQuery($"INSERT SYS_JOURNAL_EVT(ID, PELSANEX_ID, NOM_CHAMP, UTILISATEUR, ANCIENNE_VALEUR, NOUVELLE_VALEUR, DATE) " +
                    $"SELECT NEWID(),'{PelsanexID.Replace("'", "''")}','{FieldName.Replace("'", "''")}', USER,'{OldValue.Replace("'", "''")}','{NewValue.Replace("'", "''")}', GETDATE()");
        }
        /// <summary>
        /// Copies the custom-functions folder named by a parameter into the local "Fonctions Perso"
        /// folder and enables launching perso.exe. The copy happens when either perso.exe is
        /// missing or their last-write times differ. If the source folder does not exist, nothing
        /// changes, including the flag.
        /// </summary>
        public static void VerifPersoFunctions()
        {
            string path = General.Pold.GetParameter("Répertoire Fonction Perso LANDEVIK","");
            if (!Directory.Exists(path)) return;

            string pathDest = "Fonctions Perso";
            string filePathPerso = path + "\\perso.exe";
            string filePathNorm = Path.GetFullPath(".\\" + pathDest + "\\perso.exe");
            if (File.Exists(filePathPerso) && File.Exists(filePathNorm))
            {
                if (File.GetLastWriteTime(filePathPerso) != File.GetLastWriteTime(filePathNorm))
                {
                    StandardFunctions.CopyDirectory(path, pathDest, true);
                }
            }
            else
                StandardFunctions.CopyDirectory(path, pathDest, true);
            // Set whenever the source folder exists, even when the source perso.exe does not.
            General.PersoIsExe = true;
        }
        /// <summary>
        /// Starts the local perso.exe with the connection string and the action ID as two quoted
        /// arguments and does not wait for it. Nothing runs unless VerifPersoFunctions has set the
        /// flag and the file exists.
        /// </summary>
        public static void ExecutePersoFunctions(string actionId)
        {
            if (General.PersoIsExe)
            {
                string exePath = Path.GetFullPath(".\\Fonctions Perso\\perso.exe");
                if (File.Exists(exePath))
                {
                    ProcessStartInfo psi = new(
                        exePath
                        , $"\"{General.Pold.ConnectionString}\" \"{actionId}\"")
                    {
                        UseShellExecute = true,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    };
                    _ = Process.Start(psi);
                }
            }
        }
        /// <summary>
        /// Captures the text after "__ERR__" up to the next "&lt;", case-insensitively. Example:
        /// "__ERR__Bad value&lt;br&gt;" captures "Bad value".
        /// </summary>
        [GeneratedRegex(@"__ERR__([^<]*)", RegexOptions.IgnoreCase, "fr-FR")]
        private static partial Regex Rg_Err_FactureX();

        /// <summary>
        /// These labels are written into error rows and compared again in ValidControlFactureX, so
        /// any change must keep both uses identical, spacing included.
        /// </summary>
        private static readonly string ntvasoc = "N° TVA  de votre Société";
        private static readonly string ntvatiers = "N° TVA Client";
        private static readonly string nsiretsoc = "N° SIRET de votre Société";
        /// <summary>
        /// Runs the invoice checks for the filter in drParam[1] and returns the error table, or
        /// null when checks are disabled, the dispatch query returns nothing, or no error is found.
        /// If drParam[2] holds a query, the checks run once per value in its first column, with
        /// that value in place of "{dispatch}".
        /// </summary>
        public static DataTable? ControlFacturesX(List<DataRow>? rDatas, DataRow drParam)
        {
            if (General.IsFalse(General.Pold.GetParameter("Contrôle FactureX", "false")))
                return null;
            bool status = false;
            string req = $"{drParam[1]}";
            // Filters without a dispatch placeholder get their tokens resolved and are restricted
            // to customer invoices; dispatch filters are used as written.
            if (!req.Contains("dispatch", StringComparison.InvariantCultureIgnoreCase))
            {
                req = General.ReplaceAcc(rDatas, req ?? "", ref status) + " AND TYPE = 'Facture Client'";
            }
            string execSql = $"{drParam[2]}";
            bool dispatch = false;
            DataTable errors = TablesDefinition.ControlFactureX();
            if (execSql != "")
            {
                DataTable? dt = General.Pold.GetDataQuery(General.ReplaceAcc(rDatas, execSql ?? "", ref status));
                if (dt == null || dt.Rows.Count == 0) return null;
                foreach (DataRow sRow in dt.Rows)
                {
                    // Example: dispatch values "A" and "B" with filter "ZONE = '{dispatch}'" run
                    // as "ZONE = 'A'" and then "ZONE = 'B'". Quotes in the values are doubled.
                    bool st = ControlFactureX(errors, req.Replace("{dispatch}", $"{sRow[0]}".Replace("'", "''"), StringComparison.InvariantCultureIgnoreCase));
                    dispatch |= st;
                }
            }
            else
            {
                dispatch = ControlFactureX(errors, req);
            }
            // When any run got a document table back, drParam[1] is replaced by the prepared
            // filter.
            if (dispatch)
                drParam[1] = req;
            if (errors.Rows.Count == 0)
                return null;
            return errors;
        }
        /// <summary>
        /// For each distinct commercial document matching the filter, checks the company VAT
        /// number, the customer VAT number and the company SIRET of its invoice address row, and
        /// adds one error row per failed check. Returns true when the document query produced a
        /// table, even an empty one. An exception on one document is shown and the loop goes on.
        /// </summary>
        private static bool ControlFactureX(DataTable dt, string filter)
        {
            DataTable? dtDoc = General.Pold.GetDataQuery($"SELECT DISTINCT ID FROM Doc_Commercial WHERE  " + filter, "", true, false, true);
            if (dtDoc != null)
            {
                DataTable? dtA;
                string doc;
                string? row;
                foreach (DataRow drD in dtDoc.Rows)
                {
                    try
                    {
                        // Each error row holds, in order: document ID, label, current value, then
                        // the seven header fields from the query below.
                        doc = $"{drD[0]}{Decompose.Sep}";
                        DataTable? dtI = General.Pold.GetDataQuery($"SELECT CONCAT_WS('{Decompose.Sep}', E.SOCIETE, E.REF_INTERNE, E.TIERS, T.DESIGNATION, T.ADRESSE, T.CP, T.VILLE) FROM ET_GLOBAL E INNER JOIN TIERS T ON E.TIERS = T.TIERS WHERE E.ID = '{$"{drD[0]}".Replace("'", "''")}'");
                        // Documents without exactly one header row with its customer are not
                        // checked.
                        if (dtI?.Rows.Count == 1)
                        {
                            row = $"{Decompose.Sep}{dtI.Rows[0][0]}";
                            dtA = General.Pold.GetDataQuery("SELECT * FROM Facture_X_Ligne_Adresse_Fact WHERE ID = '" + $"{drD[0]}".Replace("'", "''") + "'");
                            // Only the first address row is checked.
                            if (dtA?.Rows.Count > 0)
                            {
                                DataRow drA = dtA.Rows[0];
                                if (!IsValidVatNumber($"{drA["NO_TVA_SOCIETE"]}").Success)
                                    Updatedt(dt, $"{doc}{ntvasoc}{Decompose.Sep}{drA["NO_TVA_SOCIETE"]}{row}");
                                if (!IsValidVatNumber($"{drA["NO_TVA_INTRA"]}").Success)
                                    Updatedt(dt, $"{doc}{ntvatiers}{Decompose.Sep}{drA["NO_TVA_INTRA"]}{row}");
                                if (!IsValidSiret($"{drA["NO_SIRET_SOCIETE"]}"))
                                    Updatedt(dt, $"{doc}{nsiretsoc}{Decompose.Sep}{drA["NO_SIRET_SOCIETE"]}{row}");
                            }
                        }
                    }
                    catch (Exception e) { _ = General.MessageView("Erreur dans le traitement des contrôles des factures.\r" + e.Message, "ContrôlFactureX", 0, General.TypeMessage.Error); }
                }
                // A query that returned a table counts as handled even when no document matched.
                return true;
            }
            return false;
        }
        private static void Updatedt(DataTable dt, string info)
        {
            // Splits the text on Decompose.Sep and adds the parts as a new row in column order;
            // more parts than columns makes Rows.Add throw.
            string[] t = info.Split(Decompose.Sep);
            _ = dt.Rows.Add([.. t]);

        }
        /// <summary>
        /// Builds one batch of UPDATE statements from the error rows, using each row's REP column
        /// as the new value. The SIRET label updates NO_SIRET of the company's TIERS row, the
        /// customer VAT label updates the customer's NO_TVA_INTRACOMMUNAUTAIRE, and the company VAT
        /// label updates the company's. Rows with any other label are ignored.
        /// </summary>
        public static void ValidControlFactureX(DataTable dt)
        {
            string exec = "";
            string type, val;
            string? tiers, societe;
            foreach (DataRow dr in dt.Rows)
            {
                type = $"{dr["ERR"]}";
                val = $"{dr["REP"]}".Replace("'", "''");
                tiers = dr["TIERS"].ToString()?.Replace("'", "''") ?? "";
                societe= dr["SOCIETE"].ToString()?.Replace("'", "''") ?? "";
                if (type == nsiretsoc)
                    exec += $"UPDATE TIERS SET NO_SIRET = '{val}' WHERE TIERS = '{societe}'\r";
                else if (type == ntvatiers)
                    exec += $"UPDATE TIERS SET NO_TVA_INTRACOMMUNAUTAIRE = '{val}' WHERE TIERS = '{tiers}'\r";
                else if (type == ntvasoc)
                    exec += $"UPDATE TIERS SET NO_TVA_INTRACOMMUNAUTAIRE = '{val}' WHERE TIERS = '{societe}'\r";
            }
            // All statements, separated by "\r", run in a single call; an empty table sends an
            // empty string.
            _ = General.Pold.ExecuteQuery(exec);
        }
        /// <summary>
        /// Checks the format only, with no checksum. It removes spaces, dots and hyphens,
        /// uppercases, turns a GR prefix into EL and tries each pattern. Example: "fr 12.345678901"
        /// becomes "FR12345678901", which matches FR (two letters or digits, then 9 digits) and
        /// gives (true, "FR", "FR12345678901"). Blank input gives (false, "", ""), and no match
        /// gives false with the normalised text.
        /// </summary>
        public static (bool Success, string CountryCode, string Normalized) IsValidVatNumber(string vatNumber)
        {
            if (string.IsNullOrWhiteSpace(vatNumber))
                return (false, "", "");

            string v = Regex.Replace(vatNumber, @"[\s\.\-]", "").ToUpperInvariant();
            if (v.StartsWith("GR"))
                v = "EL" + v[2..];


            // Each pattern is anchored and starts with its own country prefix, so at most one can
            // match and the loop order does not matter.
            Dictionary<string, string> patterns = new(StringComparer.OrdinalIgnoreCase)
            {
                ["AT"] = @"^ATU\d{8}$",
                ["BE"] = @"^BE0?\d{9}$",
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

            foreach (var kv in patterns)
            {
                if (Regex.IsMatch(v, kv.Value, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                {
                    return (true, kv.Key.ToUpperInvariant(), v);
                }
            }

            return (false, "", v);
        }
        /// <summary>
        /// Validation optionnelle en ligne via le service VIES.
        /// Retourne (successFormat, isValidOnline) où isValidOnline est null si impossible de vérifier online.
        /// </summary>
        public static async Task<(bool SuccessFormat, bool? IsValidOnline, string CountryCode, string Normalized)> ValidateVatNumberAsync(string vatNumber, bool checkOnline = false)
        {
            // A number that fails the format check is never sent online.
            var info = IsValidVatNumber(vatNumber);
            if (!info.Success) return (false, null, info.CountryCode, info.Normalized);
            if (!checkOnline) return (true, null, info.CountryCode, info.Normalized);

            // Appel SOAP simple (non exhaustif) - availability du service peut varier.
            try
            {
                // Example: "FR12345678901" is sent as country "FR" and number "12345678901".
                string numberPart = info.Normalized.Length > 2 ? info.Normalized[2..] : "";
                string countryCodeForVies = info.CountryCode == "GR" ? "EL" : info.CountryCode; // VIES uses EL for Greece
                string soap = $"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
                    "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">\r\n" +
                    "  <soap:Body>\r\n" +
                    "    <checkVat xmlns=\"urn:ec.europa.eu:taxud:vies:services:checkVat:types\">\r\n" +
                    $"      <countryCode>{System.Security.SecurityElement.Escape(countryCodeForVies)}</countryCode>\r\n" +
                    $"      <vatNumber>{System.Security.SecurityElement.Escape(numberPart)}</vatNumber>\r\n" +
                    "    </checkVat>\r\n" +
                    "  </soap:Body>\r\n" +
                    "</soap:Envelope>";

                using var client = new HttpClient();
                using var content = new StringContent(soap, Encoding.UTF8, "text/xml");
                // A status that is not a success throws in EnsureSuccessStatusCode and ends in the
                // catch below, as does any network error, so this method returns instead of
                // throwing.
                var resp = await client.PostAsync("https://ec.europa.eu/taxation_customs/vies/services/checkVatService", content).ConfigureAwait(false);
                resp.EnsureSuccessStatusCode();
                string respStr = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                // The response is searched as plain text rather than parsed; if neither marker is
                // found, the online result is null.
                if (respStr.Contains("<valid>true", StringComparison.InvariantCultureIgnoreCase))
                    return (true, true, info.CountryCode, info.Normalized);
                if (respStr.Contains("<valid>false", StringComparison.InvariantCultureIgnoreCase))
                    return (true, false, info.CountryCode, info.Normalized);
                return (true, null, info.CountryCode, info.Normalized);
            }
            catch
            {
                // Impossible de contacter ou de parser -> succès format mais check online inconnu
                return (true, null, info.CountryCode, info.Normalized);
            }
        }


        /// <summary>
        /// Removes every character that .NET's \D treats as a non-digit, and gives "" for null.
        /// Digits from other scripts count as digits and survive, which is why IsValidSiretFormat
        /// then checks for '0' to '9'.
        /// </summary>
        public static string NormalizeSiret(string s)
        {
            if (s == null) return "";
            return Regex.Replace(s, @"\D", "");
        }

        /// <summary>
        /// Vérifie que la chaîne contient 14 chiffres (sans vérifier la somme de contrôle).
        /// </summary>
        public static bool IsValidSiretFormat(string s)
        {
            // Example: "123 456 789 00012" normalises to 14 digits and passes.
            string digits = NormalizeSiret(s);
            if (digits.Length != 14) return false;
            for (int i = 0; i < digits.Length; i++)
                if (digits[i]<'0' || digits[i]>'9') return false;
            return true;
        }

        /// <summary>
        /// Vérifie que le SIRET est composé de 14 chiffres et que sa somme de contrôle (Luhn) est correcte.
        /// </summary>
        public static bool IsValidSiret(string s)
        {
            // Example: "00000000000018" has 8 at position 1 and 1, doubled to 2, at position 2,
            // for a sum of 10 and a valid result; "00000000000019" sums to 11 and fails.
            string digits = NormalizeSiret(s);
            if (digits.Length != 14) return false;
            return SirenCheck(digits);
        }

        /// <summary>
        /// Implémentation de l'algorithme de Luhn sur l'ensemble des chiffres.
        /// </summary>
        private static bool SirenCheck(string digits)
        {
            // Walks from the rightmost digit. Digits at even positions from the right are doubled,
            // and 9 is subtracted when the result exceeds 9: 7 becomes 14, then 5. The number is
            // valid when the total is a multiple of 10.
            int sum = 0;
            int n = digits.Length; // 14
            for (int i = n - 1; i >= 0; i--)
            {
                int digit = digits[i] - '0';
                int posFromRight = n - i; // 1..n
                if ((posFromRight % 2) == 0)
                {
                    digit *= 2;
                    if (digit > 9) digit -= 9;
                }
                sum += digit;
            }
            return (sum % 10) == 0;
        }

        /// <summary>
        /// Retourne le SIREN (premiers 9 chiffres) si format correct, sinon null.
        /// </summary>
        public static string? GetSirenFromSiret(string s)
        {
            var digits = NormalizeSiret(s);
            if (digits.Length != 14) return null;
            return digits.Substring(0, 9);
        }
        /// <summary>
        /// Opens the public French company directory search with the row's DESIGNATION and CP
        /// joined by "+". The values go into the query string as they are.
        /// </summary>
        public static void SearchInfoEntreprise(DataRow dr)
        {
            _ = General.FollowHyperlink($"https://annuaire-entreprises.data.gouv.fr/rechercher?terme={dr["DESIGNATION"]}+{dr["CP"]}");
        }
    }
}
