using SqlServerStandIn;
using Xunit;

namespace PridaRen.Tests;

// One SQL Server stand-in for the test run; tests that use General.Pold share this collection and run one after another
public sealed class DbFixture : IDisposable
{
    public const string Password = "Mdp-Test1";
    public readonly TdsServer Server;
    public string Host => $"127.0.0.1,{Server.Port}";

    public DbFixture()
    {
        Server = new TdsServer(0, Path.Combine(Path.GetTempPath(), "pridaren-db-" + Guid.NewGuid().ToString("N")), Password);
        Server.Start();
    }

    // A new database, connected as sa and set as General.Pold
    public PolyData Connect(string database = "")
    {
        var pold = new PolyData(Host, database == "" ? "T" + Guid.NewGuid().ToString("N")[..8] : database, "sa", Password);
        General.Pold = pold;
        return pold;
    }

    public void Dispose() => Server.Dispose();
}

// Tests that answer questions set their own console input: this collection runs alone
[CollectionDefinition("db", DisableParallelization = true)]
public class DbCollection : ICollectionFixture<DbFixture> { }

// No test waits for input: a question reads an empty console and keeps its default answer
static class EmptyConsoleInput
{
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Set() => Console.SetIn(TextReader.Null);
}
