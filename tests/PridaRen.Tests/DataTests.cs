using System.Data;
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
        var pold = db.Connect();
        Assert.Equal("dbo", pold.Username);
        Assert.True(PolyData.TestSqlConnection(db.Host, pold.Database, "sa", DbFixture.Password));
        Assert.False(PolyData.TestSqlConnection(db.Host, pold.Database, "sa", "faux"));
        pold.ExecuteQuery("CREATE TABLE ARTICLE (ID int IDENTITY(1,1) NOT NULL PRIMARY KEY, ARTICLE nvarchar(50) NOT NULL, PRIX decimal(18,2) NULL, ACTIF bit NULL, DATE_CREATION datetime NULL)");
        pold.ExecuteQuery("INSERT ARTICLE (ARTICLE, PRIX, ACTIF) VALUES ('A1', 12.5, 1)");
        Assert.Equal(1, (int?)pold.GetDataScalar("SELECT COUNT(*) FROM ARTICLE"));
        Assert.Equal(true, (bool?)pold.GetDataScalar("SELECT ISNULL(ACTIF, 0) FROM ARTICLE"));
        DataTable dt = pold.GetDataQuery("SELECT * FROM ARTICLE", "ARTICLE")!;
        Assert.Equal(12.5m, dt.Rows[0]["PRIX"]);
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
        Assert.Equal(2, Convert.ToInt32(dr["ID"]));
        Assert.NotEqual(DBNull.Value, pold.GetDataScalar("SELECT DATE_CREATION FROM ARTICLE WHERE ID = 2"));
        dr["PRIX"] = 4m;
        Assert.Equal(PolyData.SaveResponse.Ok, pold.SaveDataRow(dr));
        Assert.Equal(4m, pold.GetDataScalar("SELECT PRIX FROM ARTICLE WHERE ARTICLE = 'B''1'"));
        dr.Delete();
        Assert.Equal(PolyData.SaveResponse.Ok, pold.SaveDataRow(dr));
        Assert.Equal(1, (int?)pold.GetDataScalar("SELECT COUNT(*) FROM ARTICLE"));
    }

    [Fact]
    public void Errors_reach_the_warning_event()
    {
        var pold = db.Connect();
        string warning = "";
        pold.Warning += (s, w) => warning = w.Message;
        Assert.Equal(-2, pold.ExecuteQuery("SELECT * FROM TABLE_ABSENTE", true));
        Assert.Contains("TABLE_ABSENTE", warning);
    }

    [Fact]
    public void Parameters_config_and_scripts()
    {
        var pold = db.Connect();
        pold.ExecuteQuery("CREATE TABLE SYS_PARAMETRE (SYS_PARAMETRE nvarchar(100) NOT NULL PRIMARY KEY, VALEUR nvarchar(max) NULL)");
        pold.ExecuteQuery("CREATE TABLE POLYCONFIG3 (PARAMETRE nvarchar(100) NOT NULL, VALEUR nvarchar(max) NULL, UTILISATEUR nvarchar(100) NOT NULL DEFAULT USER)");
        Assert.Equal("def", pold.GetParameter("P1", "def"));
        pold.SetParameter("P1", "val'1");
        Assert.Equal("val'1", pold.GetParameter("P1"));
        pold.SetConfig("C1", "<a/>");
        Assert.Equal("<a/>", pold.GetConfig("C1"));
        string script = "CREATE TABLE T1 (ID int)\nGO\nINSERT T1 (ID) VALUES (1)\nGO\n";
        pold.ExecuteQueries(script, false, 0, "script1");
        pold.ExecuteQueries(script, false, 0, "script1");
        Assert.Equal(1, (int?)pold.GetDataScalar("SELECT COUNT(*) FROM T1"));
        Assert.Equal(true, pold.CompileFunction("1 = 1", true));
        Assert.Equal("6", pold.CompileFunction("IIF(2 > 1, 6, 7)"));
        Assert.Equal(false, pold.CompileFunction("'a' = 'b'", true));
        Assert.False(pold.SQLNotificationIsActive());
    }
}
