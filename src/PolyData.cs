/*
 * Gives a DataTable-based data layer access to one SQL Server database, or to a web API that runs
 * the same SQL text. A constructor or Init records the connection string, then reads the current
 * database user and its groups. After that, every query method opens its own pooled connection
 * from ConnectionString, or posts to ApiUrl when that is set. GetDataQuery loads tables and can
 * attach a main table's schema under the "TableMain" extended property; SaveDataRow and
 * GetPrimaryWhere use it to write a row's pending changes back as INSERT, UPDATE or DELETE. On the
 * SQL path, saves, scalar reads, non-queries and table loads retry deadlock and trigger-abort
 * errors, and store the running command so CancelQuery can stop it. Other failures are reported
 * through OnWarning. Around these sit helpers for parameter and per-user config rows, formula
 * evaluation as SQL, bulk import of delimited text, query notifications and table-alias parsing.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace PridaRen
{
    public partial class PolyData
    {
        //---------------------------------------------------
        //
        public event SQLNotification? SqlNotification;

        /// <summary>
        /// Raised by OnWarning for reported errors once a user name is known; before that, messages
        /// go to General.ShowMsg instead.
        /// </summary>
        public event EventHandler<PolyDataWarning>? Warning;

        /// <summary>
        /// Set by Build; every SQL-path method opens a fresh connection from this string, so it
        /// must be set before any such call.
        /// </summary>
        public string ConnectionString = "";
        public string Username = "";
        /// <summary>
        /// Upper-cased data source read from the connection string; it may carry an instance name
        /// after a backslash, which the host check in Build strips.
        /// </summary>
        public string Server;
        /// <summary>
        /// Upper-cased initial catalog; SQLNotificationIsActive looks this name up in
        /// sys.databases.
        /// </summary>
        public string Database;
        public bool WinCnx = false;
        /// <summary>
        /// Command currently running in ExecuteQuery, GetDataScalar or GetDataQuery, kept so
        /// CancelQuery can reach it; all three share this one slot, so only the most recent command
        /// is held.
        /// </summary>
        private SqlCommand? execCd;
        /// <summary>
        /// Set in the background by Build: true only when the server is given as an IPv4 literal
        /// whose reverse DNS name equals this machine's name.
        /// </summary>
        public bool IpIsServer = false;
        /// <summary>
        /// Message of the last SqlException passed through SQLError, kept even when no warning is
        /// shown.
        /// </summary>
        public string LastError = "";
        /// <summary>
        /// When not null, GetDataQuery posts its SQL to this URL instead of opening a connection;
        /// GetDataScalar does so only if ApiKey is also set.
        /// </summary>
        public string? ApiUrl;
        public string? ApiKey;
        /// <summary>
        /// Raw group list read by SetUserAndGroup; UserAndGroups splits it on commas, pipes or
        /// semicolons.
        /// </summary>
        public string? Groups;
        /// <summary>
        /// Retry counter shared by SaveDataRow, ExecuteQuery and GetDataScalar; each resets it
        /// before its loop, which caps retries at five per call.
        /// </summary>
        private int nbRetry;
        /// <summary>
        /// Sent as a fixed form field with each API request built in this class.
        /// </summary>
        private const string ConfianceKey = "<confiance-key>";
        public const string SepLine = "¥";

        //---------------------------------------------------
        // Instanciation - OK
        public PolyData() { }

        //---------------------------------------------------
        public PolyData(string apiurl, string apikey, int timeout = 240)
        {
            // ApiKey must be assigned before SetUserAndGroup runs, because GetDataScalar takes the
            // API path only when both ApiUrl and ApiKey are set; the timeout goes to the first of
            // its two lookups.
            ApiUrl = apiurl;
            ApiKey = apikey;
            SetUserAndGroup(timeout);
        }

        //---------------------------------------------------
        public PolyData(string server, string database, string userName, string password, bool wincnx = false)
        {
            // Builds a connection string from the parts, then records it exactly as the
            // single-string constructor does.
            Init(server, database, userName, password, wincnx);
        }

        //---------------------------------------------------
        public PolyData(string connectionString)
        {
            // Build reads server, database and user from the string; an empty string leaves the
            // object unconfigured.
            Build(connectionString);
        }

        //---------------------------------------------------
        // met en place la connexion à la base
        //
        public void Init(string server, string database, string userName, string password, bool windowsConnexion = false)
        {
            Build(GetConnectionString(server, database, userName, password, windowsConnexion));
        }

        //---------------------------------------------------
        // Retourne une String de connexion.
        // Si le serveur est vide, il s'agit d'une connexion vers une base corporate
        public static string? GetConnectionString(string server, string database, string userName, string password, bool windowsConnexion = false)
        {
            if (!string.IsNullOrWhiteSpace(server)) 
            { 
                server = GetIpServer(server);
            }

            // Pooling keeps between 2 and 100 physical connections per distinct string, which
            // keeps the open-per-call pattern of the query methods cheap; encryption is off and
            // the workstation ID is this machine's name.
            SqlConnectionStringBuilder cnx = new()
            {
                DataSource = server,
                InitialCatalog = database,
                PersistSecurityInfo = true,
                Encrypt = false,
                WorkstationID = Environment.MachineName,
                PacketSize = 4096,
                Pooling = true,
                MinPoolSize = 2,
                MaxPoolSize = 100
            };

            // Integrated security ignores user and password; otherwise the user ID is always set
            // and the password only when non-empty, so an empty password leaves no Password key
            // for PassWord to find.
            if (windowsConnexion)
                cnx.IntegratedSecurity = true;
            else
            {
                cnx.UserID = userName;
                if (!string.IsNullOrEmpty(password))
                    cnx.Password = password;
            }
            return cnx.ConnectionString;
        }

        //---------------------------------------------------
        // Mémorise la connexion, le serveur, la base et l'utilisateur
        private void Build(string connectionString)
        {
            // An empty string returns at once: no server, database or user is read.
            if (connectionString == "")
                return;

            ConnectionString = connectionString;
            // This connection object is only parsed to read DataSource and Database and is never
            // opened, so the Close below has nothing to release.
            SqlConnection cnx = new(ConnectionString + ";Command Timeout = 5");
            Server = cnx.DataSource.ToUpper();
            Database = cnx.Database.ToUpper();
            cnx.Close();
            // Parsed again so WinCnx reflects Integrated Security whichever constructor supplied
            // the string.
            WinCnx = new SqlConnectionStringBuilder(ConnectionString).IntegratedSecurity;
            // Opens a real connection: Username stays empty if the server cannot be reached, and
            // OnWarning then falls back to message boxes.
            SetUserAndGroup(30000);
            if (Database.StartsWith("SQPX_"))
                TestKey();

            // The host check runs on a pool thread, so IpIsServer can still read false for a while
            // after construction.
            Task.Run(() =>
            {
                // For a value "HOST\INSTANCE" only the part before the backslash is tested; a host
                // name that is not an IP literal fails TryParse and sets IpIsServer to false.
                string host = Server.Split('\\')[0];
                if (IPAddress.TryParse(host, out IPAddress? ip))
                {
                    // Only IPv4 literals are resolved; an IPv6 literal leaves IpIsServer as it
                    // was, and so does any DNS failure, which the empty catch swallows.
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        try
                        {
                            IPHostEntry entry = Dns.GetHostEntry(host);
                            // string.Compare is case-sensitive, so the resolved host name must
                            // match the machine name exactly, including case.
                            IpIsServer = string.Compare(entry.HostName, Environment.MachineName) == 0;
                        }
                        catch
                        {
                        }
                    }
                }
                else
                    IpIsServer = false;
            });
        }

        //---------------------------------------------------
        // Teste l'ouverture d'une connexion
        public static bool TestSqlConnection(string server, string database, string userName, string password, bool windowsConnexion = false)
        {
            // The built string is parsed once more through SqlConnectionStringBuilder before the
            // test connection uses it.
            SqlConnectionStringBuilder builder = new(GetConnectionString(server, database, userName, password, windowsConnexion) ?? "");
            using (SqlConnection cnx = new(builder.ConnectionString))
            {
                try
                {
                    // Success only means the login and database were accepted; the connection is
                    // closed straight away.
                    cnx.Open();
                    cnx.Close();
                    return true;
                }
                catch (Exception ex)
                {
                    // Any failure, including a wrong database or a refused login, is reported with
                    // the same not-found text followed by the exception message.
                    General.ShowMsg("Le serveur est introuvable ou n'est pas accessible.\r\n" + ex.Message, General.TypeMessage.Error);
                    return false;
                }
            }
        }

        //---------------------------------------------------
        public static string GetIpServer(string server)
        {
            return server;
        }

        //---------------------------------------------------
        // Lit l'utilisateur de la connexion et ses groupes
        private void SetUserAndGroup(int timeOut = 30000)
        {
            // SELECT USER returns the database user name; GetDataScalar yields null on failure, so
            // an empty Username means the server could not be queried, and groups are then not
            // read.
            Username = (string?)GetDataScalar("SELECT USER", true, false, timeOut) ?? "";
            if (Username == "")
                return;
            // Interpolating the scalar turns a missing row or NULL into "", so Groups holds a
            // string after this line.
            Groups = $"{GetDataScalar("SELECT GROUPE_UTILISATEUR FROM TIERS WHERE UTILISATEUR_SEQUOIA = 1 AND DESIGNATION = USER")}";
        }

        //---------------------------------------------------
        public enum SaveResponse
        {
            /// <summary>
            /// Result of SaveDataRow; Ok is also returned when nothing needed writing and when a
            /// delete was turned into a move to the trash.
            /// </summary>
            UnChanged, SQLError, StopEvt, DrNothing, NoTableMain, Detached, NoPrimaryKey, Ok
        }

        //---------------------------------------------------
        // Sauvegarde un datarow
        // fieldUpdate == * force update pour PlcMaj du datarow
        public SaveResponse SaveDataRow(DataRow? dr, bool warning = false, string fieldUpdate = "")
        {
            // The checks run in order: no row, detached row, row without a table, the
            // TableStructure table, then a table loaded without a main table.
            if (dr == null)
                return SaveResponse.DrNothing;
            if (dr.RowState == DataRowState.Detached)
                return SaveResponse.Detached;
            DataTable? dt = dr.Table;
            if (dt == null)
                return SaveResponse.DrNothing;
            if (dt.TableName == "TableStructure")
                return SaveResponse.NoTableMain;

            // The main table is the schema GetDataQuery attaches when given tableMain; its columns
            // decide what is written and its primary key builds the WHERE clause.
            DataTable? dtMain = dt.ExtendedProperties["TableMain"] as DataTable;
            if (dtMain == null)
            {
                OnWarning("Vous Tentez de sauvegardez un Datarow sans indication de Table Principale", "", warning);
                return SaveResponse.NoTableMain;
            }

            // DataRowState
            // Suppression
            if (dr.RowState == DataRowState.Deleted)
            {
                // On interdit la supression en fonction du flux
                if (dtMain.TableName == "ET_GLOBAL" && ((string)dr["TYPE", DataRowVersion.Original]) != "Corbeille"
                    && dtMain.Columns.Contains("TYPE") && dtMain.Columns.Contains("TYPE_CORBEILLE"))
                {
                    // Reached for a deleted ET_GLOBAL row whose original type is not already
                    // Corbeille; when the flux type's STOP_CORBEILLE flag is true, the trash logic
                    // is skipped and the row is deleted outright further down.
                    string type = (string?)General.Isnull(dr["TYPE", DataRowVersion.Original], "") ?? "";
                    if (!((bool?)GetDataScalar("SELECT ISNULL(STOP_CORBEILLE, 0) FROM FLUX_TYPE WHERE FLUX_TYPE = '"
                        + type.Replace("'", "''") + "'") ?? false))
                    {
                        // On vérifie maintenant un document pas predecesseur ni sucesseur d'un autre (cas particulier de la recherche documentaire)
                        if (((int?)GetDataScalar($"SELECT COUNT(*) FROM ET_GLOBAL E INNER JOIN LG_GLOBALE L ON E.ID = L.ID_ET INNER JOIN LG_GLOBALE LL" +
                            $" ON L.PREDECESSEUR = LL.ID WHERE E.ID = '{dr["ID", DataRowVersion.Original]}'") ?? 0) == 0)
                            if (((int?)GetDataScalar($"SELECT COUNT(*) FROM ET_GLOBAL E INNER JOIN LG_GLOBALE L ON E.ID = L.ID_ET INNER JOIN LG_GLOBALE LL" +
                                $" ON L.ID = LL.PREDECESSEUR WHERE E.ID = '{dr["ID", DataRowVersion.Original]}'") ?? 0) == 0)
                                if (((int?)GetDataScalar($"SELECT COUNT(*) FROM ET_GLOBAL E INNER JOIN ET_GLOBAL EE" +   
                                    $" ON E.REF_INTERNE = EE.REF_DEPART WHERE E.ID = '{dr["ID", DataRowVersion.Original]}'") ?? 0) == 0)
                                {
                                    // Reached only when no line of the document is another line's
                                    // predecessor or successor and no document starts from its
                                    // REF_INTERNE; if any count is non-zero the row is deleted
                                    // outright. RejectChanges comes first because a Deleted row's
                                    // current values cannot be read, and the steps below need
                                    // TYPE, ID and REF_INTERNE.
                                    dr.RejectChanges();

                                    // si le document a des fils et qu'on passe à la corbeille alors on modifie toutes les références de fils (239412)
                                    ExecuteQuery($"UPDATE ET_GLOBAL SET REF_INTERNE = '_' + REF_INTERNE WHERE REF_INTERNE LIKE '%{$"{dr["REF_INTERNE"]}".Replace("'", "''")}' AND TYPE = 'Corbeille'", false);

                                    // Moves the document to the trash instead of deleting it: TYPE
                                    // becomes Corbeille, the old type goes to TYPE_CORBEILLE and
                                    // REF_INTERNE gains a leading underscore, so "F001" becomes
                                    // "_F001".
                                    ExecuteQuery($"UPDATE ET_GLOBAL SET TYPE = 'Corbeille', REF_INTERNE = '_' + REF_INTERNE, TYPE_CORBEILLE = '"
                                        + ((string)dr["TYPE"]).Replace("'", "''")
                                        + $"' WHERE ID = '{dr["ID"]}'");
                                    // The local row is given the same values and accepted, so it
                                    // stays in the table as Unchanged rather than being removed.
                                    dr["TYPE"] = "Corbeille";
                                    dr["REF_INTERNE"] = $"_{dr["REF_INTERNE"]}";
                                    dr.AcceptChanges();
                                    OnWarning("Votre document a été mis dans la corbeille, menu Historique.", "", false);
                                    return SaveResponse.Ok;
                                }
                    }
                }
                // Every other delete, including rows not moved to the trash above, runs DELETE on
                // the main table located by the original key values.
                string where_drPrimary = GetPrimaryWhere(dr, false);
                if (where_drPrimary == "")
                    return SaveResponse.NoPrimaryKey;
                else if (ExecuteQuery("DELETE " + dtMain.TableName + " " + where_drPrimary, warning) == -2)
                {
                    // A failed DELETE, signalled by -2, restores the row so it is no longer marked
                    // Deleted; a DELETE that matches no row still counts as success.
                    dr.RejectChanges();
                    return SaveResponse.SQLError;
                }
                dr.AcceptChanges();
                return SaveResponse.Ok;
            }

            // One loop builds both statement shapes in two parts: for an insert "INSERT T(" plus a
            // column list and "SELECT " plus values, for an update "UPDATE T SET " plus
            // assignments.
            string clauseInsertInto = "";
            string clauseSelect;

            if (dr.RowState == DataRowState.Added)
            {
                clauseInsertInto = "INSERT " + dtMain.TableName + "(";
                clauseSelect = "SELECT ";
            }
            else
                clauseSelect = "UPDATE " + dtMain.TableName + " SET ";

            // oneColChg records whether any column is really written; AutoInc remembers the main
            // table's auto-increment column so its identity can be read back.
            bool oneColChg = false;
            string AutoInc = "";

            using (SqlConnection cnx = new (this.ConnectionString))
            using (SqlCommand cmd = new ())
            {
                cmd.Connection = cnx;
                // Zero means the command never times out.
                cmd.CommandTimeout = 0;

                // Columns come from the main table, so columns present only in the loaded query
                // are never written; auto-increment and read-only columns, and main-table columns
                // missing from the loaded table, are skipped too.
                foreach (DataColumn? dc in dtMain.Columns)
                {
                    if (dc.AutoIncrement)
                        AutoInc = dc.ColumnName;
                    if (!(dc.AutoIncrement | dc.ReadOnly))
                        if (dt.Columns.Contains(dc.ColumnName))
                            if (dr.RowState == DataRowState.Added)
                            {
                                // An insert writes every eligible column, whether null or not.
                                oneColChg = true;
                                clauseInsertInto += "[" + dc.ColumnName + "],";
                                // Null values are written as literals: DATE_CREATION gets the
                                // server clock, CREATEUR the database user, and any other column
                                // NULL.
                                if (dr[dc.ColumnName] == DBNull.Value)
                                    if(dc.ColumnName == "DATE_CREATION")
                                        clauseSelect += "GETDATE()" + ",";
                                    else if(dc.ColumnName == "CREATEUR")
                                        clauseSelect += "USER,";
                                    else
                                        clauseSelect += "NULL,";
                                else
                                {
                                    // Non-null values go through a parameter named after the
                                    // column, so for columns A and B the insert reads "INSERT
                                    // T([A],[B])SELECT @A,@B"; the parameter's value and type come
                                    // from General.GetSQLType.
                                    SqlParameter parameter = new SqlParameter("@" + dc.ColumnName, General.GetSQLType(dr, dc));
                                    cmd.Parameters.Add(parameter);
                                    clauseSelect += "@" + dc.ColumnName + ",";
                                }
                            }
                            else
                            {
                                // DATE_MODIFICATION and CREATEUR_MODIFICATION are refreshed on
                                // every update but do not set oneColChg, so on their own they
                                // never cause a write.
                                if (dc.ColumnName == "DATE_MODIFICATION")
                                    clauseSelect += "[" + dc.ColumnName + "]=GETDATE()" + ",";
                                else if(dc.ColumnName == "CREATEUR_MODIFICATION")
                                    clauseSelect += "[" + dc.ColumnName + "]=USER,";
                                else if ($"{dr[dc.ColumnName, DataRowVersion.Current]}" != $"{dr[dc.ColumnName, DataRowVersion.Original]}"
                                    || General.IsBytesChanged(dc, dr) || (dc.ColumnName == fieldUpdate) || (fieldUpdate == "*"))
                                {
                                    // A column is written when its current and original values
                                    // differ as text, when its bytes changed, when it is named in
                                    // fieldUpdate, or, for every column, when fieldUpdate is "*".
                                    oneColChg = true;
                                    clauseSelect += "[" + dc.ColumnName + "]=";
                                    if (dr[dc.ColumnName] == DBNull.Value)
                                        clauseSelect += "NULL,";
                                    else
                                    {
                                        SqlParameter parameter = new SqlParameter("@" + dc.ColumnName, General.GetSQLType(dr, dc));
                                        cmd.Parameters.Add(parameter);
                                        clauseSelect += "@" + dc.ColumnName + ",";
                                    }
                                }
                            }
                }

                string query;
                // [..^1] drops the trailing comma of each part; the query is built even when
                // nothing changed, but it is then discarded.
                if (dr.RowState == DataRowState.Added)
                    query = $"{clauseInsertInto[..^1]})" + $"{clauseSelect[..^1]}";
                else
                {
                    // An update without a usable primary key cannot target its row, so the row's
                    // pending changes are rolled back.
                    string where_drPrimary = GetPrimaryWhere(dr, false);
                    if (where_drPrimary == "")
                    {
                        dr.RejectChanges();
                        return SaveResponse.NoPrimaryKey;
                    }
                    query = $"{clauseSelect[..^1]}" + where_drPrimary;
                }

                // Nothing to write counts as success, and the row keeps its pending state because
                // AcceptChanges is not called.
                if (!oneColChg)
                    return SaveResponse.Ok;

                // L'identité est lue dans la même commande : celle d'une insertion d'une autre session n'est pas prise
                bool readIdentity = AutoInc != "" && dr.RowState == DataRowState.Added && dr.Table.Columns.Contains(AutoInc);
                // With "; SELECT SCOPE_IDENTITY()" appended, ExecuteScalar returns the new
                // identity, since the INSERT itself yields no result set; for other statements its
                // result is ignored.
                cmd.CommandText = query + (readIdentity ? "; SELECT SCOPE_IDENTITY()" : "");
                // Opened once: retries reuse the same open connection and the same parameters.
                cnx.Open();
                nbRetry = 0;
                do
                {
                    try
                    {
                        object? identity = cmd.ExecuteScalar();
                        cnx.Close();
                        if (readIdentity)
                        {
                            // Si pas de problème, on remet l'ID dans le datarow
                            DataColumn? dc = dr.Table.Columns[AutoInc];
                            if (dc != null)
                            {
                                // The column is made writable so the server's identity can replace
                                // the provisional value the DataTable gave the new row.
                                dc.AutoIncrement = false;
                                dc.ReadOnly = false;
                                // AutoIncrement remis avant : le compteur de la table passe l'ID reçu, une nouvelle ligne ne le reprend pas
                                dc.AutoIncrement = true;
                                dr[dc.ColumnName] = identity;
                                // Read-only is restored only after the identity has been stored.
                                dc.ReadOnly = true;
                            }
                        }
                        // Marks the row Unchanged so the same changes are not sent again.
                        dr.AcceptChanges();
                        return SaveResponse.Ok;
                    }
                    catch (SqlException ex)
                    {
                        // The trigger-abort sentence is cut from the message, leaving the rest of
                        // the server's text.
                        string msg = ex.Message.Replace("La transaction s'est terminée dans le déclencheur. Le traitement a été abandonné.", "");

                        // Error 3609 (transaction ended in a trigger) and 1205 (deadlock victim)
                        // are retried after a one-second pause, at most five times, so a save
                        // makes at most six attempts.
                        if ((ex.Number == 3609 || ex.Number == 1205) && nbRetry < 5)
                        {
                            nbRetry++;
                            Thread.Sleep(1000);
                            continue;
                        }

                        // A 3609 that outlasts the retries is replaced by a message asking the
                        // user to try again later.
                        if (ex.Number == 3609)
                            msg = "L'enregistrement ne peut-être validé sur la base de données. Veuillez retenter ultérieurement";
                        cnx.Close();
                        // Other errors are shown only when warning is true; this path does not go
                        // through SQLError, so LastError is not updated.
                        if (warning)
                            OnWarning(msg, "", true);
                        return SaveResponse.SQLError;
                    }
                }
                while (true);
            }
        }

        //---------------------------------------------------
        // Execute une requête Sql
        public int ExecuteQuery(string sql, bool warning = false, int timeOut = 0, params SqlParameter[] parameters)
        {
            // A null statement reports zero rows affected, which differs from the -2 failure
            // value.
            if (sql == null)
                return 0;

            using (SqlConnection cnx = new(ConnectionString))
            using (SqlCommand cmd = new(sql, cnx) { CommandTimeout = timeOut })
            {
                // The same parameters stay on the command across retries.
                cmd.Parameters.AddRange(parameters);
                // Stored so CancelQuery can cancel it while it runs.
                execCd = cmd;
                nbRetry = 0;
                do
                {
                    try
                    {
                        // The connection is reopened on each attempt, because every failure closes
                        // it.
                        cnx.Open();
                        // ExecuteNonQuery gives the affected row count; statements that affect no
                        // rows, such as DDL, give -1, which callers must not confuse with -2.
                        int rows = cmd.ExecuteNonQuery();
                        execCd = null;
                        cnx.Close();
                        return rows;
                    }
                    catch (SqlException ex)
                    {
                        execCd = null;
                        cnx.Close();
                        // SQLError sleeps one second and returns "retry" for 3609 and 1205; other
                        // SQL errors are reported there and end the loop.
                        if (SQLError(ex, sql, warning) == "retry" && nbRetry < 5)
                        {
                            nbRetry++;
                            continue;
                        }
                        break;
                    }
                    catch (Exception ex)
                    {
                        execCd = null;
                        cnx.Close();
                        // Non-SQL failures, such as a connection that cannot be opened for other
                        // reasons, are reported and not retried.
                        OnWarning(ex.Message, sql, warning);
                        break;
                    }
                }
                while (true);

                // -2 marks failure; SaveDataRow and CreateTableFromDatas test for it.
                return -2;
            }
        }

        //---------------------------------------------------
        public void ExecuteQueries(string sql, bool warning = false, int timeOut = 0, string idconfig = "")
        {
            // A null or empty script does nothing.
            if (sql != null && sql != "")
            {
                // Line endings are unified so the GO separator below matches whatever the source
                // used.
                sql = sql.Replace("\r\n", "\n").Replace("\r", "\n");
                // With an idconfig, the script is stored per user in POLYCONFIG3 and skipped when
                // the stored copy is identical; the copy is saved before the batches run, whatever
                // their outcome.
                if(idconfig != "")
                {
                    if(GetConfig(idconfig) == sql)
                        return;
                    else
                        SetConfig(idconfig, sql);
                }
                // Splits on GO lines: "A\nGO\nB" runs "A", then "B", the +4 skipping the whole
                // separator. A GO at the very start is not split off, since the search needs an
                // index above zero.
                string sep = "\nGO\n";
                while (sql.IndexOf(sep) > 0)
                {
                    // Each batch runs on its own; a failing batch does not stop the ones after it.
                    ExecuteQuery(sql[..sql.IndexOf(sep)], warning, timeOut);
                    sql = sql[(sql.IndexOf(sep) + 4)..];
                }
                // A remainder that is only whitespace is not executed.
                if (sql.Trim() != "")
                    ExecuteQuery(sql, warning, timeOut);
            }
        }

        //---------------------------------------------------
        private static void TestKey()
        {

        }

        //---------------------------------------------------
        // SqlNotification démarre la notification
        public string StartNotification()
        {
            // Returns "" when notifications are off, "ok" once subscribed, or the exception
            // message.
            if (!SQLNotificationIsActive())
                return "";

            try
            {
                // SqlDependency.Start opens the listener for this connection string and must
                // precede creating the dependency.
                SqlDependency.Start(ConnectionString);

                using (SqlConnection cnx = new (ConnectionString))
                using (SqlCommand cmd = new ("SELECT MESSAGE FROM dbo.MESSAGE", cnx))
                {
                    cnx.Open();
                    // The dependency binds to this command and fires once for the change it is
                    // registered for.
                    SqlDependency dependency = new (cmd);
                    dependency.OnChange += new OnChangeEventHandler(OnDependencyChange);
                    // Executing the query registers the subscription; its rows are not read.
                    cmd.ExecuteNonQuery();
                    return "ok";
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        //---------------------------------------------------
        private void OnDependencyChange(object sender, SqlNotificationEventArgs e)
        {
            // Only inserts into dbo.MESSAGE raise SqlNotification; any other notification just
            // re-arms the subscription.
            if (e.Info == SqlNotificationInfo.Insert)
                SqlNotification?.Invoke();
            ((SqlDependency)sender).OnChange -= OnDependencyChange;
            // A SqlDependency fires only once, so the handler is detached from the old one and a
            // new subscription is made, which checks SQLNotificationIsActive again.
            StartNotification();
        }

        //---------------------------------------------------
        // GetExecuteReader - Retourne un SqlDataReader
        // 
        public SqlDataReader GetExecuteReader(string sql)
        { 
            // The caller owns the reader and must close it; CloseConnection then closes the
            // connection opened here. There is no retry or warning, so errors reach the caller.
            SqlConnection cnx = new(ConnectionString);
            SqlCommand cmd = new(sql, cnx);
            cnx.Open();
            return cmd.ExecuteReader(CommandBehavior.CloseConnection);
        }

        //---------------------------------------------------
        // Retourne un résultat exécution de requête
        // DbNull = null
        public object? GetDataScalar(string? sql, bool warning = false, bool throwException = false, int timeout = 30000)
        {
            // A null statement returns "" rather than null.
            if (sql == null)
                return "";
            // When ApiUrl is set but ApiKey is null, the call falls through to the SQL path below.
            if (ApiUrl != null)
            {
                // Same form fields as PostWs sends, with scalar fixed to true.
                Dictionary<string, string?> post1 = new()
                {
                    ["key"] = ApiKey ?? "",
                    ["query"] = sql,
                    ["scalar"] = "true",
                    ["outputformat"] = "xml",
                    ["Sequoia_Call"] = ConfianceKey
                };

                if (ApiKey != null)
                    return Web.Http.GetDataScalarFromLandevikApi(ApiUrl, ApiKey, post1, timeout);
            }

            // CommandTimeout is in seconds, so the default of 30000 allows very long statements.
            using (SqlConnection cnx = new (ConnectionString))
            using (SqlCommand cmd = new (sql, cnx) { CommandTimeout = timeout })
            {
                execCd = cmd;
                nbRetry = 0;
                do
                {
                    try
                    {
                        cnx.Open();
                        object? result =  cmd.ExecuteScalar();
                        execCd = null;
                        cnx.Close();
                        // DBNull becomes null, so a NULL value and a missing row both read as
                        // null; callers cast and apply ?? to pick a default.
                        return result == DBNull.Value ? null : result;
                    }
                    catch (SqlException ex)
                    {
                        execCd = null;
                        cnx.Close();
                        // Same retry rule as ExecuteQuery: up to five retries of 3609 and 1205.
                        if (SQLError(ex, sql, warning) == "retry" && nbRetry < 5)
                        {
                            nbRetry++;
                            continue;
                        }
                        break;
                    }
                    catch (Exception ex)
                    {
                        execCd = null;
                        cnx.Close();
                        OnWarning(ex.Message, sql, warning);
                        break;
                    }
                }
                while (true);

                // After a failure null is returned, or a bare Exception is thrown when
                // throwException is true; for SQL errors the message is in LastError.
                if (throwException)
                    throw new Exception();
                return null;
            }
        }

        //---------------------------------------------------
        // Execute Requête SQL. Si _dt = null, le mainTable est le premier résultat de la requête.
        // Il peut être remplacer par tableMain - Accès direct au résultat d'une requête
        public DataTable? GetDataQuery(string sql, string tableMain = "", bool warning = false, bool structureOnly = false, bool nothingIfZero = false, DataTable? _dt = null, int timeOut = 30000, bool getTableMain = false, bool throwException = false)
        {
            // An empty statement returns the passed table untouched, which may be null.
            if (sql == "")
                return _dt;

            // Through the API the result comes back as XML text; tableMain, structureOnly and the
            // other schema options are not applied on this path.
            if (ApiUrl != null)
            {
                // Demande par appel web
                string? result = PostWs(sql, false, timeOut).Result;
                if (result == null)
                    return null;
                try
                {
                    DataTable dtvirtual = new();
                    dtvirtual.ReadXml(new System.IO.StringReader(result));
                    // An error reply is recognised by a __ERR column; a reply that is not a
                    // DataTable in XML, such as PostWs's "ERR:" or "COM:" strings, throws in
                    // ReadXml. Both give null.
                    return dtvirtual.Columns.Contains("__ERR") ? null : dtvirtual;
                }
                catch { return null; }
            }
            else
            {
                // Compteur propre à cet appel : l'appel pour le mainTable ne le remet pas à zéro
                int nbRetry = 0;
                do
                {
                    try
                    {
                        if (tableMain == null)
                            tableMain = "";
                        // With _dt given, rows are filled into that table and all schema set-up
                        // below is skipped.
                        DataTable dt = _dt ?? new DataTable(tableMain);

                        using SqlConnection cnx = new (ConnectionString);
                        using SqlCommand cmd = new (sql, cnx) { CommandTimeout = timeOut };
                        // Stored so CancelQuery can cancel the load.
                        execCd = cmd;
                        SqlDataAdapter da = new (cmd);
                        // Paramétrage des champs du dt en fonction du mainTable
                        // - Correspond aux champs
                        // - Colonne nulleable
                        if (_dt == null)
                        {
                            // FillSchema brings in column types, read-only flags, auto-increment
                            // and key columns. getTableMain stops here, which is how the recursive
                            // call below gets only the main table's schema.
                            if (tableMain != "" | structureOnly | getTableMain)
                            {
                                da.FillSchema(dt, SchemaType.Mapped);
                                if (getTableMain)
                                    return dt;
                            }
                            if (tableMain != "")
                            {
                                // Mise en place du dt de résultat en fonction du main Table
                                DataTable? dtMain = GetDataQuery("SELECT * FROM " + QuoteName(tableMain), "", false, false, false, null, 30000, true);
                                if (dtMain != null)
                                {
                                    dt.ExtendedProperties.Add("TableMain", dtMain);
                                    foreach (DataColumn dc in dt.Columns)
                                    {
                                        // Columns absent from the main table, such as joined or
                                        // computed ones, are made nullable so Fill does not reject
                                        // their NULLs.
                                        if (!dtMain.Columns.Contains(dc.ColumnName))
                                            dc.AllowDBNull = true;
                                    }
                                    // sauf si primary key
                                    if (dt.PrimaryKey.Length == 0)
                                    {
                                        try
                                        {
                                            // If the query's schema has no key, the main table's
                                            // key columns are looked up by name and made the
                                            // primary key; a key column missing from the query
                                            // yields a stray DataColumn, the constraint fails and
                                            // the table stays without a key.
                                            List<DataColumn> dkeys = new();
                                            foreach (DataColumn dcmain in dtMain.PrimaryKey)
                                                dkeys.Add(dt.Columns[dcmain.ColumnName] ?? new DataColumn());
                                            dt.Constraints.Add(new UniqueConstraint(dkeys.ToArray(), true));
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Without a main table, keys, constraints and NOT NULL are all
                                // removed, so any result, duplicates and nulls included, can be
                                // filled.
                                dt.PrimaryKey = null;
                                dt.Constraints.Clear();
                                foreach (DataColumn dc in dt.Columns)
                                {
                                    dc.AllowDBNull = true;
                                }
                            }
                            // structureOnly returns the configured table without rows.
                            if (structureOnly)
                                return dt;
                        }

                        da.Fill(dt);

                        // Problème sur les retours de JSON for xml path. If conso! gros fichier
                        if (dt.Columns.Count == 1 && dt.Columns[0].ColumnName.StartsWith("XML_F52E2B61"))
                        {
                            // The single-column result of a FOR XML query arrives split over
                            // several rows; they are joined into one, so rows "<a>", "x", "</a>"
                            // become one row "<a>x</a>".
                            string? rtn = "";
                            foreach (DataRow dr in dt.Rows)
                            {
                                rtn += dr[0]?.ToString();
                            }
                            dt.Rows.Clear();
                            dt.Rows.Add(new object[] { rtn });
                        }

                        // Par convention les champs polydata sont des cumuls. On fait donc les cumuls
                        FillPolyDataCumul(dt);

                        execCd = null;

                        // nothingIfZero turns an empty result into null.
                        return (nothingIfZero && dt.Rows.Count == 0) ? null : dt;
                    }
                    catch (SqlException ex)
                    {
                        // SQL errors are retried like elsewhere; once retries run out, only the
                        // message is rethrown when throwException is set, otherwise null is
                        // returned. Non-SQL exceptions are always reported and give null.
                        if (SQLError(ex, sql, warning) == "retry" && nbRetry < 5)
                        {
                            nbRetry++;
                            continue;
                        }
                        if(throwException)
                            throw new Exception(ex.Message);
                        execCd = null;
                        return null;
                    }
                    catch (Exception ex)
                    {
                        OnWarning(ex.Message, sql, warning);
                        execCd = null;
                        return null;
                    }
                }
                while (true);
            }
        }

        //---------------------------------------------------
        // Annule la requête en cours
        public void CancelQuery()
        {
            try
            {
                // Meant to be called from another thread while a query runs; any exception from
                // Cancel is ignored.
                execCd?.Cancel();
                execCd = null;
            }
            catch { }
        }

        //---------------------------------------------------
        // Lit une colonne d'une table sur le serveur
        public string GetParameter(string parameter, string defaultValue = "")
        {
            // A missing row and an empty value are treated alike: GetParameter("X", "0") on an
            // absent key inserts ('X', '0') and returns "0". Quotes are doubled in every literal.
            string value = (string?)GetDataScalar("SELECT VALEUR FROM SYS_PARAMETRE WHERE SYS_PARAMETRE='" + parameter.Replace("'", "''") + "'") ?? "";
            if (value == "")
            {
                ExecuteQuery($"INSERT SYS_PARAMETRE(SYS_PARAMETRE, VALEUR) SELECT '{parameter.Replace("'", "''")}','{defaultValue.Replace("'", "''")}'");
                return defaultValue;
            }
            else
                return value;
        }

        //---------------------------------------------------
        // Modifie un paramètre de sys - force la transaction
        public void SetParameter(string parameter, string value)
        {
            // The UPDATE runs first and the INSERT only when it touched zero rows, so a failed
            // UPDATE, which returns -2, inserts nothing.
            if (ExecuteQuery($"UPDATE SYS_PARAMETRE SET VALEUR = '{value.Replace("'", "''")}' WHERE SYS_PARAMETRE='" + parameter.Replace("'", "''") + "'") == 0)
                ExecuteQuery($"INSERT SYS_PARAMETRE(SYS_PARAMETRE, VALEUR) SELECT '{parameter.Replace("'", "''")}', VALEUR = '{value.Replace("'", "''")}'");
        }

        //---------------------------------------------------
        // Lit une colonne d'une table sur le serveur
        public string GetConfig(string id)
        {
            // Entries are per database user; a missing entry gives "".
            return (string?)GetDataScalar("SELECT VALEUR FROM POLYCONFIG3 WHERE UTILISATEUR = USER AND PARAMETRE = '"
                + id.Replace("'", "''") + "'") ?? "";
        }

        //---------------------------------------------------
        // Modifie un paramètre de sys - force la transaction
        public void SetConfig(string id, string? value)
        {
            // Delete-then-insert; a null or empty value leaves the entry removed.
            ExecuteQuery("DELETE POLYCONFIG3 WHERE PARAMETRE = '" + id.Replace("'", "''") + "' AND UTILISATEUR = USER");
            if(value != null && value != "")
                ExecuteQuery($"INSERT POLYCONFIG3(PARAMETRE, VALEUR) SELECT '{id.Replace("'", "''")}','{value.Replace("'", "''")}'");
        }

        //---------------------------------------------------
        // Calcul des champs cumuls pour les colonnes commencant par polydata_
        private void FillPolyDataCumul(DataTable dt)
        {
            string lcField;
            foreach (DataColumn dc in dt.Columns)
            {
                // Example: "POLYDATA_CUMUL_MONTANT" lower-cases to "cumul_montant" after the
                // 9-character prefix, giving source "montant" summed from the first row down; any
                // other name loses 7 characters after the prefix and is summed from the last row
                // up.
                lcField = dc.ColumnName.ToLower();
                if (lcField.StartsWith("polydata_"))
                {
                    // Read-only is lifted only while the running sums are written.
                    dc.ReadOnly = false;
                    lcField = lcField[9..];
                    FillPolyDataCumul(dt, lcField[(lcField.StartsWith("cumul_") ? 6 : 7)..], dc.ColumnName, !lcField.StartsWith("cumul_"));
                    dc.ReadOnly = true;
                }
            }
        }

        //---------------------------------------------------
        // Calcul des cumuls
        private void FillPolyDataCumul(DataTable dt, string originField, string field, bool zOrder)
        {
            // A missing source column leaves the target untouched.
            if (!dt.Columns.Contains(originField))
                return;
            if (DataColumnIsNumeric(dt.Columns[originField]) & DataColumnIsNumeric(dt.Columns[originField]))
            {
                try
                {
                    // The sum starts from the target column's value in the first row, null
                    // counting as 0. An empty table throws here; the exception goes to OnWarning
                    // with warning false, which shows nothing.
                    decimal cumul = Convert.ToDecimal(General.Isnull(dt.Rows[0][field], 0));
                    if (zOrder)
                    {
                        // Bottom-up, each row holds the sum of itself and every row below it:
                        // source values 1, 2, 3 with a start of 0 give 6, 5, 3, whereas top-down
                        // gives 1, 3, 6.
                        for (int row = dt.Rows.Count - 1; row >= 0; row--)
                        {
                            // The Original version is read; rows just loaded by Fill are accepted,
                            // so it equals the loaded value.
                            cumul += Convert.ToDecimal(General.Isnull(dt.Rows[row][originField, DataRowVersion.Original], 0));
                            dt.Rows[row][field] = cumul;
                        }
                    }
                    else
                    {
                        for (int row = 0; row < dt.Rows.Count; row++)
                        {
                            cumul += Convert.ToDecimal(General.Isnull(dt.Rows[row][originField, DataRowVersion.Original], 0));
                            dt.Rows[row][field] = cumul;
                        }
                    }
                }
                catch (Exception ex)
                {
                    OnWarning(ex.Message, "", false);
                }
            }
        }

        //---------------------------------------------------
        public static bool DataColumnIsNumeric(DataColumn dc)
        {
            // Signed 16, 32 and 64-bit integers, byte, float, double and decimal count as numeric;
            // sbyte and the wider unsigned types do not.
            if (dc == null)
                return false;
            else
                return dc.DataType == typeof(float) || dc.DataType == typeof(double) || dc.DataType == typeof(decimal)
                    || dc.DataType == typeof(byte) || dc.DataType == typeof(Int16) || dc.DataType == typeof(Int32) || dc.DataType == typeof(Int64);
        }

        //---------------------------------------------------
        // As we have 2 differents errors message (SQLExpress, and SQL) I had to make
        // up where dependant on the the sqlError.Number
        private string SQLError(SqlException ex, string sql, bool warning = false)
        {
            // LastError is updated for every SQL error passed here, retried or not.
            LastError = ex.Message;
            // The one-second pause happens here, so callers that retry on "retry" are already
            // delayed; any other error is reported and yields "".
            if (ex.Number == 3609 | ex.Number == 1205)
            {
                Thread.Sleep(1000);
                return "retry";
            }
            else
            {
                OnWarning(ex.Message, sql, warning);
                return "";
            }
        }

        //---------------------------------------------------
        // GetKey
        // Retourne le where de la clé primaire du datarow
        public string GetPrimaryWhere(DataRow? dr, bool WithoutWhere = false)
        {
            if (dr == null)
                return "";
            try
            {
                // Without an attached main table no key is known and "" is returned.
                DataTable? dtMain = dr.Table.ExtendedProperties["TableMain"] as DataTable;
                if (dtMain == null)
                    return "";

                // WithoutWhere yields a clause that starts with a bare space, for callers that
                // write their own WHERE or AND.
                string where = WithoutWhere ? " " : " WHERE ";
                // Added rows use current key values and all others original ones, so a row whose
                // key was edited, or that was deleted, is found by the key stored in the database;
                // the text after each bracketed name comes from General.ProtoTypedata.
                foreach (DataColumn dc in dtMain.PrimaryKey)
                {
                    where += $"[{dc.ColumnName}]"
                        + General.ProtoTypedata(dc, dr[dc.ColumnName, dr.RowState == DataRowState.Added ? DataRowVersion.Current : DataRowVersion.Original], false) + " AND ";
                }
                // A key-less main table yields ""; otherwise [..^5] drops the last " AND".
                return where == (WithoutWhere ? " " : " WHERE ") ? "" : where[..^5];
            }
            catch (Exception ex)
            {
                // A key column missing from the row's table throws on the indexer; this warning is
                // always shown, whatever the caller asked.
                OnWarning(ex.Message + ". Pensez à mettre la colonne de clé primaire dans votre requête", "", true);
                return "";
            }
        }

        //---------------------------------------------------
        // sql = null : pas de sql pour debugage
        private void OnWarning(string msg, string sql, bool warning)
        { 
            // Nothing happens when warning is false. Before a user name is known a message box is
            // shown; afterwards the Warning event is raised, which does nothing without
            // subscribers.
            if (warning)
            {
                if(Username == null || Username == "")
                    General.ShowMsg(msg, General.TypeMessage.Error);
                else
                    Warning?.Invoke(this, new PolyDataWarning(msg, "Erreur sql", sql));

            }
        }

        //---------------------------------------------------
        public void AuthorizationForUser(string user)
        {
            // Each statement runs separately with warnings off, so a failing grant does not stop
            // the others and nothing is reported. Quotes are doubled inside string literals and
            // ']' inside bracketed names.
            ExecuteQuery("EXEC sp_addrolemember 'db_datareader', '" + user.Replace("'", "''") + "'");
            ExecuteQuery("EXEC sp_addrolemember 'db_datawriter', '" + user.Replace("'", "''") + "'");
            ExecuteQuery("ALTER AUTHORIZATION ON SCHEMA::[db_owner] TO [" + user.Replace("]", "]]") + "]");
            ExecuteQuery("ALTER ROLE [db_owner] ADD MEMBER [" + user.Replace("]", "]]") + "]");
            ExecuteQuery("GRANT SUBSCRIBE QUERY NOTIFICATIONS TO [" + user.Replace("]", "]]") + "]");
            ExecuteQuery("GRANT RECEIVE ON QueryNotificationErrorsQueue TO [" + user.Replace("]", "]]") + "]");
            ExecuteQuery("GRANT CREATE SERVICE TO [" + user.Replace("]", "]]") + "]");
            ExecuteQuery("GRANT CREATE QUEUE TO [" + user.Replace("]", "]]") + "]");
            ExecuteQuery("GRANT CREATE PROCEDURE TO [" + user.Replace("]", "]]") + "]");
        }

        //---------------------------------------------------
        // Gestion d'un tableau de groupe ( séparé par , ou pipe
        // Retourne les différents User sous forme de string pour Where_In
        public string UserAndGroups()
        {
            string sGroups = Groups ?? "";
            if (sGroups != "")
            {
                // Example: user "bob" with Groups "ADMIN,VENTE" gives "'bob','ADMIN','VENTE'",
                // ready for an IN list. A separator is replaced only when it first appears after
                // position zero.
                sGroups = sGroups.Replace("'", "''");
                if (sGroups.IndexOf(',') > 0)
                    sGroups = sGroups.Replace(",", "','");
                if (sGroups.IndexOf('|') > 0)
                    sGroups = sGroups.Replace("|", "','");
                if (sGroups.IndexOf(';') > 0)
                    sGroups = sGroups.Replace(";", "','");
            }
            return "'" + (Username ?? "").Replace("'", "''") + "'" + (sGroups != "" ? ",'" + sGroups + "'" : "");
        }

        //---------------------------------------------------
        // Retourne la date du serveur
        public DateTime GetDate()
        {
            // Server clock, or the local clock when the query fails.
            return (DateTime?)GetDataScalar("SELECT GETDATE()") ?? DateTime.Now;
        }

        //---------------------------------------------------
        // Remonte le password saisie en cnx.
        // A n'utiliser que dans le cas de la gestion d'une mail
        public string PassWord()
        {
            // Returns the text after the first item beginning with "password=" in any case; an
            // item with spaces before the '=' or after the ';' is not recognised.
            string[] Keys = (ConnectionString ?? "").Split(";");
            foreach (var item in Keys)
            {
                if (item.StartsWith("password=", StringComparison.CurrentCultureIgnoreCase))
                    return item[9..];
            }
            return "";
        }

        //---------------------------------------------------
        public bool SQLNotificationIsActive()
        {
            // Impossible d'activer par défaut. il se trouve que sur certaine machine.
            string checknotif = GetParameter("SQLNotification_Timer", "0") ?? "";
            if (checknotif == null)
                checknotif = "0";
            // SQLNotification_Timer "5" gives false with no further query; "0", a non-numeric
            // value or a missing one, which GetParameter inserts as "0", gives true only if
            // Service Broker, which SqlDependency needs, is enabled for Database.
            return checknotif != null && (int.TryParse(checknotif, out int  value) ? value : 0) > 0
                ? false
                : (bool?)GetDataScalar("SELECT IS_BROKER_ENABLED FROM SYS.DATABASES WHERE NAME = '" + Database?.Replace("'", "''") + "'") ?? false;
        }

        //---------------------------------------------------
        // Compile la Formule pour rDatas. Tient compte de ###
        // Retour boolean si boolResult = true; else string
        internal object CompileFunction(List<DataRow> rDatas, string function, bool boolResult = false, bool noAskQuestion = false, bool detectCancel = false)
        {
            // A null function or an unknown user gives false or "" without any query.
            if (function == null || Username == "")
                return boolResult ? false : "";
            // General.ReplaceAcc fills the brace placeholders from rDatas before the text is
            // evaluated.
            return CompileFunction(General.ReplaceAcc(rDatas, function, true, "{", "}", true, noAskQuestion, detectCancel), boolResult);
        }

        //---------------------------------------------------
        // global : la question posée pour une accolade a été annulée
        internal object CompileFunction(List<DataRow> rDatas, string function, bool sendError, ref bool global)
        {
            string? f = General.ReplaceAcc(rDatas, function, true, "{", "}", true, false, true);
            // global is true when ReplaceAcc returns null, and evaluating null then gives "".
            global = f == null;
            return CompileFunction(f);
        }

        //---------------------------------------------------
        // Compile une formule : "pas de formule vide"
        // Retour boolean si boolResult = true; else string
        public object CompileFunction(string? function, bool boolResult = false)
        {
            // Applied to the normalised text: "a=a" is true, while "a=b" or "a=b=c" is false and
            // evaluation goes on.
            bool CompareEgality(string fl)
            {
                string[] r = fl.Split('=');
                return r.Length != 2 ? false : r[0].Trim() == r[1].Trim();
            }

            // Null and empty give false or "" by boolResult; a number other than 0 or 1 comes back
            // as its own text, even when boolResult is true.
            if (function == null)
                return boolResult ? false : "";
            else if (function == "")
                return boolResult ? false : "";
            else if (General.IsNumeric(function) && function != "0" && function != "1")
                return function;

            // Dans SqlServer, le compilateur n'accepte pas les commentaires en début de ligne
            function = function.Replace("\r\n", "\r");
            // Lines beginning with "--" are dropped and the rest rejoined with CR, without a
            // trailing one.
            string newfct = "";
            foreach (string s in function.Split("\r"))
                if (s.StartsWith("--"))
                    continue;
                else
                    newfct += s + "\r";
            if (newfct.EndsWith('\r'))
                newfct = newfct[..^1];
            function = newfct;
            
            // Used only by the tests below: lower case with spaces, quotes and CRs removed, so
            // "'Oui' = 'OUI'" becomes "oui=oui".
            string function2 = function.ToLower().Replace(" ", "").Replace("'", "").Replace("\r", "");

            // These three shortcuts return a bool whatever boolResult asks for.
            if (General.IsTrue(function2))
                return true;

            if (General.IsFalse(function2))
                return false;

            if (CompareEgality(function2))
                return true;

            // A cached result for the cleaned text is returned before any query; this method only
            // reads the cache.
            if (General.CompilResult.TryGetValue(function, out object? result))
                return result;

            string query = function;
            // Statements beginning with select, exec, if, declare, update or delete run as
            // written, and iif or case expressions are wrapped in SELECT ( ). Anything else is
            // treated as an expression: with boolResult "2>1" becomes "SELECT CONVERT(Bit,
            // IIF(2>1, 1, 0))", otherwise "SELECT (2>1)".
            if (!(function2.StartsWith("select") || function2.StartsWith("exec") || function2.StartsWith("if") || function2.StartsWith("declare") || function2.StartsWith("update")  || function2.StartsWith("delete")))
            {
                if (function2.StartsWith("iif") || function2.StartsWith("case"))
                    query = "SELECT (" + query + ")";
                else
                    query = boolResult ? "SELECT CONVERT(Bit, IIF(" + query + ", 1, 0))" : "SELECT (" + query + ")";
            }

            object? respond;
            try
            {
                // Runs without a main table and with warnings off, so a failing formula shows
                // nothing.
                DataTable? dtResult = GetDataQuery(query);
                if (dtResult != null)
                {
                    respond = null;
                    // The first column of every row is joined with CRLF and the last CRLF is
                    // dropped, so rows 1 and 2 give "1\r\n2".
                    foreach (DataRow dr in dtResult.Rows)
                    {
                        respond += $"{dr[0]}\r\n";
                    }
                    respond = respond != null ? $"{respond}"[..^2] : respond;
                }
                else
                {
                    // A failed query makes the cleaned formula text itself the result.
                    respond = function;
                }
            }
            catch
            {
                respond = function;
            }

            // A result with no rows gives false or "".
            if (respond == null)
                respond = boolResult ? false : "";
            // With boolResult the text is converted through General.IsTrue, so the result is a
            // bool.
            if (boolResult)
                respond = General.IsTrue($"{respond}");
            return respond;
        }

        //---------------------------------------------------
        // Procédure qui prend en entrée des données dataToBeCreatedInt 3 couches
        // Première couche = ligne, 2è couche = colonne, 3è = sepLine
        // SepLine : séparateur de ligne
        // sepColumn : séparateur entre les colonnes
        // Create Table que si il y a nouvelle colonne dans la ligne en cours.
        public void CreateTableFromDatas(string tableName, string datas,string sepLine = "\r\n", string sepColumn = "\t")  
        {
            // The first line is the header; every later line is a data row.
            string[]? datasplitsepLine = datas.Split(sepLine);
            int indice = 0;
            string notvalidData = "Données non valide";
            if (datasplitsepLine == null)
            {
                General.ShowMsg(notvalidData, General.TypeMessage.Error);
                return;
            }

            // Fewer than two lines, or a header without the column separator, shows a message and
            // creates nothing.
            if (datasplitsepLine.Length < 2)
            {
                General.ShowMsg(notvalidData, General.TypeMessage.Error);
                return;
            }

            if (!datasplitsepLine[0].Contains(sepColumn))
            {
                General.ShowMsg(notvalidData, General.TypeMessage.Normal);
                return;
            }
            string quotedTable = QuoteName(tableName);
            // The table always gets a uniqueidentifier ID filled by newid() as its clustered
            // primary key; every imported column is nvarchar(500) NULL.
            string queryCreate = $"CREATE TABLE {quotedTable}([ID] [uniqueidentifier] ROWGUIDCOL  NOT NULL CONSTRAINT {QuoteName(tableName + " _ID")} DEFAULT (newid()),";
            string? column;
            string queryInsert = "INSERT " + quotedTable + "(";
            foreach (var columnMatrix in datasplitsepLine[0].Split(sepColumn))
            {
                // Header cleanup removes CR and LF and turns quotes, spaces, parentheses and
                // double quotes into '_'; a numeric header gets a leading '_', so "Code client"
                // becomes "Code_client" and "12" becomes "_12".
                column = columnMatrix.Replace("\r", "").Replace("\n", "").Replace("'", "_").Replace(" ", "_").Replace("(", "_").Replace(")", "_").Replace("'", "_").Replace("\"", "_");
                if (General.IsNumeric(column))
                    column = "_" + column;
                queryCreate += QuoteName(column) + " [nvarchar](500) NULL,";
                queryInsert = queryInsert + QuoteName(column) + ",";
            }
            queryCreate += "CONSTRAINT " + QuoteName("PK_" + tableName) + " PRIMARY KEY CLUSTERED ([ID] Asc) WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON, FILLFACTOR = 90) ON [PRIMARY]) ON [PRIMARY]";
            // The column list follows the header order, so each data line needs as many values as
            // there are header columns or its batch fails.
            queryInsert = queryInsert[..^1] + ")\r\n";

            // If creation fails, for instance because the table exists, no rows are inserted.
            if (ExecuteQuery(queryCreate, true) == -2)
                return;

            string queryValues = "VALUES\r\n";

            foreach (string ligne in datasplitsepLine)
            {
                // indice counts every line, the header, empty lines and lines without a separator
                // included, though only data lines are added.
                if (indice > 0 && ligne != "" && ligne.Contains(sepColumn))
                {
                    string[] row = ligne.Split(sepColumn);
                    queryValues += "(";

                    foreach (string data in row)
                    {
                        // Values are inserted as quoted strings with quotes doubled; one leading
                        // CR or LF is stripped from each.
                        column = data.Replace("'", "''");
                        if (column != "")
                            if (column[0] == '\r' || column[0] == '\n')
                                column = column[1..];
                        queryValues = queryValues + "'" + column + "',";
                    }

                    // [..^1] replaces the row's last comma by its closing parenthesis.
                    queryValues = queryValues[..^1] + "),\r\n";
                    if (indice % 1000 == 0)
                    {
                        General.ShowMsg($"Insertion de l'enregistrement {indice}/{datasplitsepLine.Length}", General.TypeMessage.Normal,
                            null, "Séquoia Px-Pz", indice * 100 / datasplitsepLine.Length);

                        // [..^3] strips the final ",\r\n"; a failing batch is shown but the import
                        // goes on.
                        ExecuteQuery(queryInsert + queryValues[..^3], true);
                        queryValues = "VALUES\r\n";
                    }
                }
                indice++;
            }

            // Sends the rows left after the last full batch.
            if (queryValues != "VALUES\r\n")
                ExecuteQuery(queryInsert + queryValues[..^3], true);
        }

        //---------------------------------------------------
        // Délimite un nom d'objet SQL entre crochets
        private static string QuoteName(string name)
        {
            // "a]b" becomes "[a]]b]", so the name cannot close the brackets early.
            return "[" + name.Replace("]", "]]") + "]";
        }

        //---------------------------------------------------
        // Ecrit dans la base de données
        public void WriteErrorInEventLog(string id, string msg)
        {
            // A null id gives an empty literal; quotes are doubled in both values.
            ExecuteQuery(
              $"INSERT SYS_JOURNAL_EVT (NOM_CHAMP, ANCIENNE_VALEUR) SELECT '{id?.Replace("'", "''")}', '{msg.Replace("'", "''")}'");
        }

        //---------------------------------------------------
        public string GetContentObject(string name)
        {
            // le texte d'un objet long est en plusieurs lignes de syscomments
            DataTable? dt = GetDataQuery(@"SELECT c.text FROM sysobjects o INNER JOIN syscomments c on o.id = c.id WHERE o.name = '" 
                + name.Replace("'", "''") + @"' ORDER BY colid");
            // The text rows are concatenated in colid order; a failed query or an unknown name
            // gives "".
            return string.Concat(dt?.Rows.Cast<DataRow>().Select(dr => $"{dr[0]}") ?? []);
        }

        //---------------------------------------------------
        // Envoi QRY (liste requêtes) au serveur Dortanex via un API ASP
        private async Task<string?> PostWs(string sql, bool scalar = false, int timeOut = 30000)
        {
            try
            {
                // A new HttpClient is made for each call; its timeout is in milliseconds.
                HttpClient postcl = new()
                {
                    Timeout = TimeSpan.FromMilliseconds(timeOut)
                };

                Dictionary<string, string?> post = new()
                {
                    ["key"] = ApiKey ?? "",
                    ["query"] = sql,
                    ["scalar"] = scalar.ToString().ToLower(),
                    ["outputformat"] = "xml",
                    ["Sequoia_Call"] = ConfianceKey
                };
                FormUrlEncodedContent cnt = new(post);
                // ConfigureAwait(false) keeps the continuations off the caller's context, which
                // lets GetDataQuery block on .Result without waiting on that context.
                HttpResponseMessage response = await postcl.PostAsync(ApiUrl + "/post", cnt).ConfigureAwait(false);
                // A non-success status gives "COM:" text and any exception, timeouts included,
                // gives "ERR:" plus its message.
                return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync().ConfigureAwait(false) : "COM:Pas de réseau";
            }
            catch (Exception ex)
            {
                return "ERR:" + ex.Message;
            }
        }

        //---------------------------------------------------
        public static Dictionary<string, string> ExtractTableAliases(string sql)
        {
            // Remplacer les mots-clés JOIN par FROM
            sql = sql.
                Replace("INNER JOIN", "FROM", StringComparison.CurrentCultureIgnoreCase).
                Replace("LEFT JOIN", "FROM", StringComparison.CurrentCultureIgnoreCase).
                Replace("RIGHT JOIN", "FROM", StringComparison.CurrentCultureIgnoreCase).
                Replace("CROSS JOIN", "FROM", StringComparison.CurrentCultureIgnoreCase).
                Replace("FULL JOIN", "FROM", StringComparison.CurrentCultureIgnoreCase).
                Replace("JOIN", "FROM", StringComparison.CurrentCultureIgnoreCase);
            // Removing AS makes "T AS x" read like "T x" for the pattern below.
            sql = Regex.Replace(sql, @"\bAS\b", "", RegexOptions.IgnoreCase);

            // Keys are case-insensitive; a repeated alias keeps the last table found.
            var table = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Example: "SELECT * FROM CLIENT c INNER JOIN COMMANDE AS o ON ..." becomes "... FROM
            // CLIENT c FROM COMMANDE  o ON ..." and gives {c: CLIENT, o: COMMANDE}.
            foreach (Match m in Rg_AnalyseSqlTable().Matches(sql))
            {
                if (m.Groups[1].Success && m.Groups[2].Success)
                {
                    // When the token after the table is a keyword, the table is keyed by its own
                    // name, so "FROM CLIENT WHERE ..." gives {CLIENT: CLIENT}.
                    table[GetAlias(m.Groups[1].Value, m.Groups[2].Value)] = m.Groups[1].Value;
                }
            }

            return table;
        }

        //---------------------------------------------------
        private static string GetAlias(string table, string alias)
        {
            // One trailing parenthesis is dropped, so a table closing a subquery, as in "(SELECT
            // ... FROM T x)", still yields alias "x".
            if (alias.EndsWith(')'))
                alias = alias[..^1];

            // The keyword test is a case-insensitive substring match, so any alias containing one
            // of these words is replaced by the table name.
            if (new[] { "where", "join", "select", "from" }.Any(keyword => alias.Contains(keyword, StringComparison.OrdinalIgnoreCase)))
                return table;
            else
                return alias;
        }

        //---------------------------------------------------
        [GeneratedRegex(@"\bFROM\s+([^\s]+)\s+([^\s]+)", RegexOptions.IgnoreCase, "fr-FR")]
        private static partial Regex Rg_AnalyseSqlTable();
    }
}
