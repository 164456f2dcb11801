// Stand-in for SQL Server (written for this project's tests, not Microsoft's code).
// Program: dotnet run --project stubs/SqlServer -- --port 14333 --data <folder> --sa-password <pwd> [--log]
using SqlServerStandIn;

int port = 14333;
string data = "sqlserver-data", password = "";
bool log = false;
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[++i]); break;
        case "--data": data = args[++i]; break;
        case "--sa-password": password = args[++i]; break;
        case "--log": log = true; break;
        default:
            Console.Error.WriteLine("usage: SqlServer --port N --data FOLDER --sa-password PWD [--log]");
            return 2;
    }
}
using TdsServer server = new(port, data, password) { Log = log };
server.Start();
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{server.Port}, data in {Path.GetFullPath(data)}");
using ManualResetEventSlim stop = new();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Set();
stop.Wait();
return 0;
