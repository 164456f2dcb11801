/*
 * Tests of the data class PolyData: connecting, reading, saving rows, running scripts and handling
 * errors, each against a database handed out by the shared fixture. Schema loads the schema script
 * for the tests that need the application tables; the other tests create just the tables they use.
 * Assertions read results back through the same connection, and the Warning event is where failed
 * statements report their message.
 */
using System.Data;
using System.Diagnostics;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Data.SqlClient;
using Xunit;

namespace PridaRen.Tests;

// Data layer (J1-J6) through PolyData on the SQL Server stand-in
[Collection("db")]
public class DataTests(DbFixture db)
{
    [Fact]
    public void Connect_identify_and_read()
    {
        // Connecting as sa maps to the database user dbo.
        var pold = db.Connect();
        Assert.Equal("dbo", pold.Username);
        Assert.True(PolyData.TestSqlConnection(db.Host, pold.Database, "sa", DbFixture.Password));
        // A wrong password gives false instead of an exception.
        Assert.False(PolyData.TestSqlConnection(db.Host, pold.Database, "sa", "faux"));
        pold.ExecuteQuery("CREATE TABLE ARTICLE (ID int IDENTITY(1,1) NOT NULL PRIMARY KEY, ARTICLE nvarchar(50) NOT NULL, PRIX decimal(18,2) NULL, ACTIF bit NULL, DATE_CREATION datetime NULL)");
        pold.ExecuteQuery("INSERT ARTICLE (ARTICLE, PRIX, ACTIF) VALUES ('A1', 12.5, 1)");
        Assert.Equal(1, (int?)pold.GetDataScalar("SELECT COUNT(*) FROM ARTICLE"));
        Assert.Equal(true, (bool?)pold.GetDataScalar("SELECT ISNULL(ACTIF, 0) FROM ARTICLE"));
        DataTable dt = pold.GetDataQuery("SELECT * FROM ARTICLE", "ARTICLE")!;
        Assert.Equal(12.5m, dt.Rows[0]["PRIX"]);
        // The table's extended properties hold a table describing the base table, with its primary
        // key and identity column.
        var main = (DataTable)dt.ExtendedProperties["TableMain"]!;
        Assert.Equal("ID", main.PrimaryKey.Single().ColumnName);
        Assert.True(main.Columns["ID"]!.AutoIncrement);
    }

    [Fact]
    public void SaveDataRow_inserts_updates_and_deletes_with_identity()
    {
        var pold = db.Connect();
        pold.ExecuteQuery("CREATE TABLE ARTICLE (ID int IDENTITY(1,1) NOT NULL PRIMARY KEY, ARTICLE nvarchar(50) NOT NULL, PRIX decimal(18,2) NULL, DATE_CREATION datetime NULL)");
        pold.ExecuteQuery("INSERT ARTICLE (ARTICLE) VALUES ('A0')");
        DataTable dt = pold.GetDataQuery("SELECT * FROM ARTICLE", "ARTICLE")!;
        DataRow dr = dt.NewRow();
        dr["ARTICLE"] = "B'1";
        dr["PRIX"] = 3m;
        dt.Rows.Add(dr);
        Assert.Equal(PolyData.SaveResponse.Ok, pold.SaveDataRow(dr));
        // The row gets its identity back after the insert: 2, because A0 took 1.
        Assert.Equal(2, Convert.ToInt32(dr["ID"]));
        // The row left DATE_CREATION empty, yet the saved record has one.
        Assert.NotEqual(DBNull.Value, pold.GetDataScalar("SELECT DATE_CREATION FROM ARTICLE WHERE ID = 2"));
        dr["PRIX"] = 4m;
        Assert.Equal(PolyData.SaveResponse.Ok, pold.SaveDataRow(dr));
        // The quote in "B'1" is saved intact.
        Assert.Equal(4m, pold.GetDataScalar("SELECT PRIX FROM ARTICLE WHERE ARTICLE = 'B''1'"));
        dr.Delete();
        Assert.Equal(PolyData.SaveResponse.Ok, pold.SaveDataRow(dr));
        Assert.Equal(1, (int?)pold.GetDataScalar("SELECT COUNT(*) FROM ARTICLE"));
        // Another user inserts at the same time: each row saved from the grid gets its own identity, which no new row takes again
        var other = new PolyData(db.Host, pold.Database, "sa", DbFixture.Password);
        using var stop = new CancellationTokenSource();
        var inserts = Task.Run(() => { while (!stop.IsCancellationRequested) other.ExecuteQuery("INSERT ARTICLE (ARTICLE) VALUES ('autre')"); });
        for (int i = 0; i < 20; i++)
        {
            dr = dt.NewRow();
            dr["ARTICLE"] = $"N{i}";
            dt.Rows.Add(dr);
            Assert.Equal(PolyData.SaveResponse.Ok, pold.SaveDataRow(dr));
            // Reading the row by the ID written back must find that same row's name.
            Assert.Equal($"N{i}", pold.GetDataScalar($"SELECT ARTICLE FROM ARTICLE WHERE ID = {dr["ID"]}"));
        }
        stop.Cancel();
        inserts.Wait();
    }

    [Fact]
    public void Errors_reach_the_warning_event()
    {
        var pold = db.Connect();
        string warning = "";
        pold.Warning += (s, w) => warning = w.Message;
        // With its second argument true, a failing statement returns -2 and raises Warning with
        // the server message.
        Assert.Equal(-2, pold.ExecuteQuery("SELECT * FROM TABLE_ABSENTE", true));
        Assert.Contains("TABLE_ABSENTE", warning);
        // A scalar query on a missing table gives null instead of throwing.
        Assert.Null((int?)pold.GetDataScalar("SELECT COUNT(*) FROM TABLE_ABSENTE"));
    }

    [Fact]
    public void Parameters_config_and_scripts()
    {
        var pold = db.Connect();
        pold.ExecuteQuery("CREATE TABLE SYS_PARAMETRE (SYS_PARAMETRE nvarchar(100) NOT NULL PRIMARY KEY, VALEUR nvarchar(max) NULL)");
        // UTILISATEUR defaults to USER, so configuration values are kept per login.
        pold.ExecuteQuery("CREATE TABLE POLYCONFIG3 (PARAMETRE nvarchar(100) NOT NULL, VALEUR nvarchar(max) NULL, UTILISATEUR nvarchar(100) NOT NULL DEFAULT USER)");
        Assert.Equal("def", pold.GetParameter("P1", "def"));
        pold.SetParameter("P1", "val'1");
        Assert.Equal("val'1", pold.GetParameter("P1"));
        pold.SetConfig("C1", "<a/>");
        Assert.Equal("<a/>", pold.GetConfig("C1"));
        string script = "CREATE TABLE T1 (ID int)\nGO\nINSERT T1 (ID) VALUES (1)\nGO\n";
        pold.ExecuteQueries(script, false, 0, "script1");
        // A script run under the same name with the same text is skipped, so T1 is created and
        // filled only once.
        pold.ExecuteQueries(script, false, 0, "script1");
        Assert.Equal(1, (int?)pold.GetDataScalar("SELECT COUNT(*) FROM T1"));
        // Changed text under the same name runs again; its batches, split on GO, add a second row.
        pold.ExecuteQueries(script.Replace("CREATE TABLE T1 (ID int)", "SELECT 1"), false, 0, "script1");
        Assert.Equal(2, (int?)pold.GetDataScalar("SELECT COUNT(*) FROM T1"));
        // A new script name runs, adding rows 3 and 4.
        pold.ExecuteQueries("INSERT T1 (ID) VALUES (3)\nGO\nINSERT T1 (ID) VALUES (4)", false, 0, "script2");
        Assert.Equal(4, (int?)pold.GetDataScalar("SELECT COUNT(*) FROM T1"));
        // With true the expression is evaluated as a condition and returns a bool; without it the
        // result comes back as text.
        Assert.Equal(true, pold.CompileFunction("1 = 1", true));
        Assert.Equal("6", pold.CompileFunction("IIF(2 > 1, 6, 7)"));
        Assert.Equal(false, pold.CompileFunction("'a' = 'b'", true));
        Assert.False(pold.SQLNotificationIsActive());
        Assert.Equal("", pold.StartNotification());
        // The server clock must be within a minute of the local one.
        Assert.True(Math.Abs((pold.GetDate() - DateTime.Now).TotalMinutes) < 1);
    }

    // A database with the schema of Update_DataBase.SQL
    PolyData Schema()
    {
        var pold = db.Connect();
        pold.ExecuteQueries(General.GetStringOfResource("Update_DataBase.SQL"), true, 0, "Update_DataBase.SQL");
        return pold;
    }

    [Fact]
    public void Created_login_connects_with_its_name_and_groups()
    {
        var sa = Schema();
        string user = "u" + Guid.NewGuid().ToString("N")[..6];
        // One user's groups are stored comma-separated and the other's with |; both forms appear
        // in the checks below.
        sa.ExecuteQuery($"INSERT TIERS (TIERS, DESIGNATION, UTILISATEUR_SEQUOIA, GROUPE_UTILISATEUR) VALUES ('T1', 'dbo', 1, 'ADMIN,COMPTA'), ('T2', '{user}', 1, 'VENTE|ACHAT')");
        var pold = new PolyData(PolyData.GetConnectionString(db.Host, sa.Database, "sa", DbFixture.Password)!);
        // The sa login maps to dbo, whose TIERS row gives the groups ADMIN and COMPTA.
        Assert.Equal("'dbo','ADMIN','COMPTA'", pold.UserAndGroups());
        Assert.Equal(DbFixture.Password, pold.PassWord());
        Assert.False(pold.WinCnx);
        Assert.True(new PolyData(db.Host, sa.Database, "", "", true).WinCnx);

        Assert.True(Appli.App.CreateUser(user, "Mdp-User1", false));
        var other = new PolyData(db.Host, sa.Database, user, "Mdp-User1");
        Assert.Equal(user, other.Username);
        // Groups returns the stored text as is, while UserAndGroups splits and quotes it.
        Assert.Equal("VENTE|ACHAT", other.Groups);
        Assert.Equal($"'{user}','VENTE','ACHAT'", other.UserAndGroups());
        other.SetConfig("C1", "autre");
        Assert.Equal("autre", other.GetConfig("C1"));
        // Values are kept per login, so the other login's C1 does not show for sa.
        Assert.Equal("", sa.GetConfig("C1"));
    }

    [Fact]
    public void GetDataQuery_on_a_join_options_xml_and_cumuls()
    {
        var pold = Schema();
        pold.ExecuteQuery("INSERT TIERS (TIERS, DESIGNATION) VALUES ('C1', 'Client 1')");
        pold.ExecuteQuery("INSERT ET_GLOBAL (TYPE, REF_INTERNE, TIERS, MONTANT_HT) VALUES ('Devis', 'D001', 'C1', 10)");
        DataTable dt = pold.GetDataQuery("SELECT T.*, E.TYPE AS TYPE_DOC, E.MONTANT_HT * 2 AS DOUBLE_HT FROM TIERS T INNER JOIN ET_GLOBAL E ON E.TIERS = T.TIERS", "TIERS")!;
        // The key comes from TIERS, the table named in the call, even though the query joins two
        // tables.
        Assert.Equal("TIERS", dt.PrimaryKey.Single().ColumnName);
        Assert.True(dt.Columns["TYPE_DOC"]!.AllowDBNull);
        // A column from the joined table accepts null, and a computed column is read-only.
        Assert.True(dt.Columns["DOUBLE_HT"]!.ReadOnly);
        dt.Rows[0]["VILLE"] = "L'Isle";
        dt.Rows[0]["TYPE_DOC"] = "Commande";
        Assert.Equal(PolyData.SaveResponse.Ok, pold.SaveDataRow(dt.Rows[0]));
        // Only the TIERS columns are saved: VILLE is updated and CREATEUR_MODIFICATION set to dbo,
        // while the joined TYPE stays Devis.
        Assert.Equal("L'Isle|dbo|Devis", pold.GetDataScalar("SELECT T.VILLE + '|' + T.CREATEUR_MODIFICATION + '|' + E.TYPE FROM TIERS T, ET_GLOBAL E"));

        // With the fourth argument true, only the structure comes back: no rows, with the 27
        // columns of ET_GLOBAL.
        DataTable so = pold.GetDataQuery("SELECT * FROM ET_GLOBAL", "", false, true)!;
        Assert.Equal((0, 27), (so.Rows.Count, so.Columns.Count));
        // With the fifth argument true, an empty result gives null instead of an empty table.
        Assert.Null(pold.GetDataQuery("SELECT * FROM ET_GLOBAL WHERE 1 = 0", "", false, false, true));
        using (SqlDataReader rd = pold.GetExecuteReader("SELECT TIERS FROM TIERS ORDER BY TIERS"))
        {
            Assert.True(rd.Read());
            Assert.Equal("C1", rd.GetString(0));
        }

        // FOR XML comes in rows of 2033 characters, joined into one
        pold.ExecuteQuery("INSERT TIERS (TIERS, DESIGNATION) SELECT TOP 100 NEWID(), 'Tiers de la liste' FROM INFORMATION_SCHEMA.COLUMNS");
        DataTable xml = pold.GetDataQuery("SELECT TIERS, DESIGNATION FROM TIERS FOR XML PATH('T'), ROOT('R')")!;
        // 100 rows added plus C1 make 101 elements in the joined XML.
        Assert.Equal(101, XDocument.Parse((string)xml.Rows.Cast<DataRow>().Single()[0]).Root!.Elements().Count());

        // polydata_cumul_X: running total of X from the first row's value; a 7-letter prefix counts from the last row
        pold.ExecuteQuery("CREATE TABLE MVT (ID int IDENTITY(1,1) PRIMARY KEY, QTE int NULL, MT decimal(18,2) NULL)");
        pold.ExecuteQuery("INSERT MVT (QTE, MT) VALUES (1, 1.5), (2, NULL), (3, 2)");
        DataTable c = pold.GetDataQuery("SELECT ID, QTE, MT, 10 AS polydata_cumul_QTE, CONVERT(decimal(18,2), 0) AS polydata_cumul_MT, 0 AS polydata_zcumul_QTE FROM MVT ORDER BY ID")!;
        // QTE starts from 10: 10+1 = 11, +2 = 13, +3 = 16. MT skips the null: 0+1.5 = 1.5, still
        // 1.5, then +2 = 3.5. The zcumul column adds from the bottom: 3, 3+2 = 5, 5+1 = 6, read
        // top-down as 6, 5, 3.
        Assert.Equal([11, 13, 16], c.Rows.Cast<DataRow>().Select(r => (int)r["polydata_cumul_QTE"]));
        Assert.Equal([1.5m, 1.5m, 3.5m], c.Rows.Cast<DataRow>().Select(r => (decimal)r["polydata_cumul_MT"]));
        Assert.Equal([6, 5, 3], c.Rows.Cast<DataRow>().Select(r => (int)r["polydata_zcumul_QTE"]));
    }

    [Fact]
    public void CancelQuery_stops_a_long_query()
    {
        var pold = db.Connect();
        string warning = "";
        pold.Warning += (s, w) => warning = w.Message;
        var sw = Stopwatch.StartNew();
        // A 30-second wait runs on another thread so this thread can cancel it.
        Task<int> t = Task.Run(() => pold.ExecuteQuery("WAITFOR DELAY '00:00:30'", true));
        Thread.Sleep(1000);
        pold.CancelQuery();
        // A cancelled query returns -2, like other failures, well before the 30 seconds and with a
        // warning raised.
        Assert.Equal(-2, t.Result);
        Assert.True(sw.Elapsed.TotalSeconds < 10);
        Assert.NotEqual("", warning);
    }

    [Fact]
    public void ET_GLOBAL_deletes_go_to_the_recycle_bin_by_flow()
    {
        var pold = Schema();
        // STOP_CORBEILLE is set for Facture, so its documents skip the recycle bin.
        pold.ExecuteQuery("INSERT FLUX_TYPE (FLUX_TYPE, STOP_CORBEILLE) VALUES ('Devis', 0), ('Facture', 1)");
        pold.ExecuteQuery("INSERT ET_GLOBAL (ID, TYPE, REF_INTERNE) VALUES ('11111111-0000-0000-0000-000000000000', 'Devis', 'D001'), ('22222222-0000-0000-0000-000000000000', 'Facture', 'F001'),"
            + " ('33333333-0000-0000-0000-000000000000', 'Devis', 'D002'), ('44444444-0000-0000-0000-000000000000', 'Devis', 'D003')");
        // D002 owns a line, and a line of D003 names that line as its predecessor, so D002 is
        // D003's predecessor document.
        pold.ExecuteQuery("INSERT LG_GLOBALE (ID, ID_ET) VALUES ('55555555-0000-0000-0000-000000000000', '33333333-0000-0000-0000-000000000000')");
        pold.ExecuteQuery("INSERT LG_GLOBALE (ID_ET, PREDECESSEUR) VALUES ('44444444-0000-0000-0000-000000000000', '55555555-0000-0000-0000-000000000000')");
        DataTable dt = pold.GetDataQuery("SELECT * FROM ET_GLOBAL ORDER BY REF_INTERNE", "ET_GLOBAL")!;
        // Ordered by reference: D001, D002, D003, F001, so the rows taken are D001, D002 and F001.
        DataRow d1 = dt.Rows[0], d2 = dt.Rows[1], f1 = dt.Rows[3];

        d1.Delete();
        Assert.Equal(PolyData.SaveResponse.Ok, pold.SaveDataRow(d1));
        // The first delete moves the document to the bin instead: TYPE becomes Corbeille, the
        // reference gets a leading "_", and the row is back to Unchanged.
        Assert.Equal(("Corbeille", "_D001", DataRowState.Unchanged), ((string)d1["TYPE"], (string)d1["REF_INTERNE"], d1.RowState));
        // TYPE_CORBEILLE keeps the original type.
        Assert.Equal("Corbeille/Devis/_D001", pold.GetDataScalar("SELECT TYPE + '/' + TYPE_CORBEILLE + '/' + REF_INTERNE FROM ET_GLOBAL WHERE REF_INTERNE LIKE '%D001'"));
        // deleted from the bin, a predecessor document and a flow without bin: gone
        foreach (DataRow dr in new[] { d1, d2, f1 })
        {
            dr.Delete();
            Assert.Equal(PolyData.SaveResponse.Ok, pold.SaveDataRow(dr));
        }
        Assert.Equal("D003", pold.GetDataScalar("SELECT REF_INTERNE FROM ET_GLOBAL"));
        Assert.Equal(1, (int?)pold.GetDataScalar("SELECT COUNT(*) FROM ET_GLOBAL"));
    }

    [Fact]
    public void Tables_from_datas_journal_and_procedure_text()
    {
        var pold = Schema();
        // Tab-separated text with CRLF rows. The first line gives the column names: "LIB ELLE"
        // becomes LIB_ELLE, "2024" becomes _2024, and a Guid ID column is added first.
        pold.CreateTableFromDatas("IMPORT X", "CODE\tLIB ELLE\t2024\r\nA\tl'un\t1\r\nB\tdeux\t2\r\n");
        DataTable dt = pold.GetDataQuery("SELECT * FROM [IMPORT X] ORDER BY CODE")!;
        Assert.Equal(["ID", "CODE", "LIB_ELLE", "_2024"], dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
        Assert.Equal(("l'un", 2), ((string)dt.Rows[0]["LIB_ELLE"], dt.Rows.Count));
        Assert.IsType<Guid>(dt.Rows[0]["ID"]);

        // The quote in the key must be stored intact.
        pold.WriteErrorInEventLog("ERR'1", "message d'erreur");
        Assert.Equal("message d'erreur|dbo", pold.GetDataScalar("SELECT ANCIENNE_VALEUR + '|' + UTILISATEUR FROM SYS_JOURNAL_EVT WHERE NOM_CHAMP = 'ERR''1'"));

        // a text over 4000 characters is read from all its syscomments rows
        string body = string.Concat(Enumerable.Range(0, 300).Select(i => $"    SELECT {i} AS COLONNE_{i}\r\n"));
        pold.ExecuteQuery("CREATE PROCEDURE LONGUE\r\nAS\r\nBEGIN\r\n" + body + "END", true);
        Assert.Equal("CREATE PROCEDURE LONGUE\r\nAS\r\nBEGIN\r\n" + body + "END", pold.GetContentObject("LONGUE"));
        // An object that does not exist gives an empty string.
        Assert.Equal("", pold.GetContentObject("ABSENTE"));
    }

    [Fact]
    public void Formulas_on_rows_and_sql()
    {
        var pold = Schema();
        Assert.Equal("y", pold.CompileFunction("CASE WHEN 1 = 2 THEN 'x' ELSE 'y' END"));
        // The comment line is skipped, and the rows of a multi-row SELECT are joined with CRLF.
        Assert.Equal("1\r\n2", pold.CompileFunction("-- deux lignes\r\nSELECT 1 UNION ALL SELECT 2"));
        Assert.Equal("12.5", pold.CompileFunction("12.5"));
        // Without true, a comparison comes back as its own text and is not evaluated.
        Assert.Equal("3 > 2", pold.CompileFunction("3 > 2"));
        Assert.Equal(true, pold.CompileFunction("3 > 2", true));
        Assert.Equal(false, pold.CompileFunction("2 > 3", true));

        pold.ExecuteQuery("INSERT TIERS (TIERS, DESIGNATION, UTILISATEUR_SEQUOIA) VALUES ('T1', 'l''un', 1)");
        var rows = new List<DataRow> { pold.GetDataQuery("SELECT * FROM TIERS", "TIERS")!.Rows[0] };
        // A GED root written as a formula on the record's fields
        XmlDocument ged = new();
        ged.LoadXml("<pelsanex><head><gedpath>IIF({UTILISATEUR_SEQUOIA} = 1, '/ged/{DESIGNATION}/' + '{TIERS}', 'non')</gedpath></head></pelsanex>");
        // Each {FIELD} is filled from the first row before the server evaluates the formula; the
        // quote in l'un still gives "/ged/l'un/T1".
        Assert.Equal("/ged/l'un/T1", Pelsanex.PelsanexFunctions.GetPathGED(ged, false, rows));
    }
}
