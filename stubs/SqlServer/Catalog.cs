// Stand-in for SQL Server (written for this project's tests, not Microsoft's code).
// Catalog: databases (one SQLite file each), the declared SQL Server types of their tables, procedures, users and roles,
// and the server's logins. The catalogue of a database lives in its own file, in the side table __catalog.
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public sealed class ColumnDef
{
    public string Name { get; set; } = "";
    public string TypeText { get; set; } = "int";
    public bool Nullable { get; set; } = true;
    public bool Identity { get; set; }
    public long Seed { get; set; } = 1;
    public long Increment { get; set; } = 1;
    public string Default { get; set; }          // T-SQL expression
    public string DefaultName { get; set; }
    public string Computed { get; set; }         // T-SQL expression
    SqlType type;
    /// <summary>
    /// When SqlType.Parse gives null, the column becomes nvarchar(4000), where SQL Server rejects
    /// an unknown type name; the parsed type is cached after the first call.
    /// </summary>
    public SqlType Type() => type ??= SqlType.Parse(TypeText) ?? SqlType.NVarChar4000;
}

public sealed class TableDef
{
    public string Name { get; set; } = "";
    public int ObjectId { get; set; }
    public string Kind { get; set; } = "U";       // U table, V view
    public List<ColumnDef> Columns { get; set; } = new();
    public List<string> PrimaryKey { get; set; } = new();
    public string PrimaryKeyName { get; set; }
    public List<string> Uniques { get; set; } = new();   // names of unique indexes/constraints
    public DateTime Created { get; set; } = DateTime.Now;
    public string Definition { get; set; }
    /// <summary>Name of the SQLite table behind it (system views: a temp table).</summary>
    public string Storage;
    public ColumnDef Column(string name) => Columns.Find(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    public bool IsKey(string column) => PrimaryKey.Exists(k => k.Equals(column, StringComparison.OrdinalIgnoreCase));
    public string SqliteName => Storage ?? Name;
}

public sealed class ProcDef
{
    public string Name { get; set; } = "";
    public int ObjectId { get; set; }
    public string Definition { get; set; } = "";
    public DateTime Created { get; set; } = DateTime.Now;
    public DateTime Modified { get; set; } = DateTime.Now;
}

public sealed class Principal
{
    public string Name { get; set; } = "";
    public int Id { get; set; }
    public string Type { get; set; } = "S";      // S user, R role
    public string Login { get; set; }
    public List<string> Members { get; set; } = new();
}

public sealed class Database
{
    public string Name { get; }
    public string Path { get; }
    public int Id { get; }
    public DateTime Created { get; }
    public readonly object Lock = new();
    public Dictionary<string, TableDef> Tables = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, ProcDef> Procs = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, Principal> Principals = new(StringComparer.OrdinalIgnoreCase);
    int nextId = 1000;
    static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    public Database(string name, string path, int id, string ownerLogin)
    {
        Name = name; Path = path; Id = id;
        Created = File.Exists(path) ? File.GetCreationTime(path) : DateTime.Now;
        using SqliteConnection c = Open();
        Run(c, "CREATE TABLE IF NOT EXISTS __catalog(kind TEXT, name TEXT COLLATE NOCASE, json TEXT, PRIMARY KEY(kind, name))");
        Run(c, "CREATE TABLE IF NOT EXISTS __ident(tbl TEXT PRIMARY KEY COLLATE NOCASE, cur INTEGER)");
        using (SqliteCommand cmd = new("SELECT kind, json FROM __catalog", c))
        using (SqliteDataReader r = cmd.ExecuteReader())
            while (r.Read())
            {
                string json = r.GetString(1);
                switch (r.GetString(0))
                {
                    case "T": { var t = JsonSerializer.Deserialize<TableDef>(json, Json); Tables[t.Name] = t; nextId = Math.Max(nextId, t.ObjectId + 1); break; }
                    case "P": { var p = JsonSerializer.Deserialize<ProcDef>(json, Json); Procs[p.Name] = p; nextId = Math.Max(nextId, p.ObjectId + 1); break; }
                    case "U": { var u = JsonSerializer.Deserialize<Principal>(json, Json); Principals[u.Name] = u; break; }
                }
            }
        if (Principals.Count == 0)
        {
            int pid = 1;
            // Roles take 16384 plus the running counter, which stands at 3 after dbo and guest, so
            // db_owner gets 16387 and db_datareader, db_datawriter and db_ddladmin get 16388 to
            // 16390, while SQL Server gives db_owner 16384; the users sys and INFORMATION_SCHEMA
            // and the other fixed roles are not made here.
            foreach (var (n, t, l) in new[] { ("dbo", "S", ownerLogin ?? "sa"), ("guest", "S", null), ("public", "R", null), ("db_owner", "R", null),
                ("db_datareader", "R", null), ("db_datawriter", "R", null), ("db_ddladmin", "R", null) })
                SavePrincipal(c, new Principal { Name = n, Type = t, Login = l, Id = t == "R" && n != "public" ? 16384 + pid++ : n == "public" ? 0 : pid++ });
            Principals["db_owner"].Members.Add("dbo");
            SavePrincipal(c, Principals["db_owner"]);
        }
    }

    public SqliteConnection Open()
    {
        SqliteConnection c = new(new SqliteConnectionStringBuilder { DataSource = Path, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false, DefaultTimeout = 60 }.ToString());
        c.Open();
        Functions.RegisterCollation(c);
        Run(c, "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=60000; PRAGMA recursive_triggers=OFF;");
        return c;
    }

    static void Run(SqliteConnection c, string sql)
    {
        using SqliteCommand cmd = new(sql, c);
        cmd.ExecuteNonQuery();
    }

    public int NewObjectId() { lock (Lock) return nextId++; }

    void Save(SqliteConnection c, string kind, string name, object o)
    {
        using SqliteCommand cmd = new("INSERT OR REPLACE INTO __catalog(kind, name, json) VALUES ($k, $n, $j)", c);
        cmd.Parameters.AddWithValue("$k", kind); cmd.Parameters.AddWithValue("$n", name); cmd.Parameters.AddWithValue("$j", JsonSerializer.Serialize(o, o.GetType(), Json));
        cmd.ExecuteNonQuery();
    }

    public void Delete(SqliteConnection c, string kind, string name)
    {
        using SqliteCommand cmd = new("DELETE FROM __catalog WHERE kind = $k AND name = $n", c);
        cmd.Parameters.AddWithValue("$k", kind); cmd.Parameters.AddWithValue("$n", name);
        cmd.ExecuteNonQuery();
    }

    public void SaveTable(SqliteConnection c, TableDef t) { lock (Lock) Tables[t.Name] = t; Save(c, "T", t.Name, t); }
    public void SaveProc(SqliteConnection c, ProcDef p) { lock (Lock) Procs[p.Name] = p; Save(c, "P", p.Name, p); }
    public void SavePrincipal(SqliteConnection c, Principal p) { lock (Lock) Principals[p.Name] = p; Save(c, "U", p.Name, p); }
    public void DropTable(SqliteConnection c, string name) { lock (Lock) Tables.Remove(name); Delete(c, "T", name); }
    public void DropProc(SqliteConnection c, string name) { lock (Lock) Procs.Remove(name); Delete(c, "P", name); }

    public TableDef Table(string name) { lock (Lock) return Tables.TryGetValue(name, out var t) ? t : null; }
    public ProcDef Proc(string name) { lock (Lock) return Procs.TryGetValue(name, out var p) ? p : null; }

    /// <summary>The database user of a login: dbo for sa and the owner, else a user mapped to it.</summary>
    public string UserOf(string login)
    {
        lock (Lock)
        {
            // Only sa maps to dbo by name, where in SQL Server every member of sysadmin does; a
            // login with no mapped user gives null.
            if (login.Equals("sa", StringComparison.OrdinalIgnoreCase)) return "dbo";
            foreach (Principal p in Principals.Values)
                if (p.Type == "S" && login.Equals(p.Login, StringComparison.OrdinalIgnoreCase)) return p.Name;
            return null;
        }
    }

    public bool IsMember(string user, string role)
    {
        lock (Lock)
        {
            if (role.Equals("public", StringComparison.OrdinalIgnoreCase)) return true;
            if (user.Equals("dbo", StringComparison.OrdinalIgnoreCase) && role.Equals("db_owner", StringComparison.OrdinalIgnoreCase)) return true;
            return Principals.TryGetValue(role, out Principal r) && r.Members.Exists(m => m.Equals(user, StringComparison.OrdinalIgnoreCase));
        }
    }
}

/// <summary>The server: its databases and logins (kept in master.sqlite of the data folder).</summary>
public sealed class Server : IDisposable
{
    public string Folder { get; }
    readonly Dictionary<string, Database> databases = new(StringComparer.OrdinalIgnoreCase);
    readonly object gate = new();
    public DateTime Started { get; } = DateTime.Now;

    public Server(string folder, string saPassword)
    {
        Folder = System.IO.Path.GetFullPath(folder);
        Directory.CreateDirectory(Folder);
        foreach (string f in Directory.GetFiles(Folder, "*.sqlite"))
            GetDatabase(System.IO.Path.GetFileNameWithoutExtension(f), true, "sa");
        Database master = GetDatabase("master", true, "sa");
        using SqliteConnection c = master.Open();
        Exec(c, "CREATE TABLE IF NOT EXISTS __logins(name TEXT PRIMARY KEY COLLATE NOCASE, password TEXT, default_db TEXT, disabled INTEGER DEFAULT 0, created TEXT)");
        // INSERT OR REPLACE rewrites the sa row on every start, so its password becomes
        // saPassword, it is enabled again and its creation time is reset, whereas SQL Server keeps
        // the sa login as it was.
        Exec(c, "INSERT OR REPLACE INTO __logins(name, password, default_db, disabled, created) VALUES ('sa', $p, 'master', 0, $d)", ("$p", saPassword), ("$d", Started.ToString(SqlType.DateFormat)));
    }

    static int Exec(SqliteConnection c, string sql, params (string, object)[] prms)
    {
        using SqliteCommand cmd = new(sql, c);
        foreach (var (n, v) in prms) cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
        return cmd.ExecuteNonQuery();
    }

    public List<Database> Databases { get { lock (gate) return databases.Values.OrderBy(d => d.Id).ToList(); } }

    public Database GetDatabase(string name, bool create, string ownerLogin)
    {
        if (string.IsNullOrEmpty(name)) name = "master";
        lock (gate)
        {
            if (databases.TryGetValue(name, out Database d)) return d;
            if (name.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0 || name.Contains(".."))
                throw new SqlError(911, $"Database '{name}' does not exist. Make sure that the name is entered correctly.");
            string path = System.IO.Path.Combine(Folder, name + ".sqlite");
            if (!create && !File.Exists(path))
                throw new SqlError(911, $"Database '{name}' does not exist. Make sure that the name is entered correctly.");
            // Ids follow load order: master is 1 and any other database gets 5 plus the number
            // already loaded, master included, so ids can shift when files are added or removed,
            // while SQL Server keeps each database_id.
            int id = name.Equals("master", StringComparison.OrdinalIgnoreCase) ? 1 : 5 + databases.Count;
            d = new Database(name, path, id, ownerLogin);
            databases[name] = d;
            return d;
        }
    }

    SqliteConnection Master() => GetDatabase("master", true, "sa").Open();

    /// <summary>Null when the login and password are right, else the reason.</summary>
    public string CheckLogin(string name, string password)
    {
        using SqliteConnection c = Master();
        using SqliteCommand cmd = new("SELECT password, disabled FROM __logins WHERE name = $n", c);
        cmd.Parameters.AddWithValue("$n", name ?? "");
        using SqliteDataReader r = cmd.ExecuteReader();
        if (!r.Read()) return "unknown login";
        if (r.GetInt64(1) != 0) return "disabled";
        return r.GetString(0) == password ? null : "wrong password";
    }

    public List<(string name, string defaultDb, DateTime created)> Logins()
    {
        using SqliteConnection c = Master();
        using SqliteCommand cmd = new("SELECT name, default_db, created FROM __logins ORDER BY created", c);
        using SqliteDataReader r = cmd.ExecuteReader();
        List<(string, string, DateTime)> list = new();
        while (r.Read()) list.Add((r.GetString(0), r.IsDBNull(1) ? "master" : r.GetString(1), r.IsDBNull(2) ? Started : DateTime.Parse(r.GetString(2))));
        return list;
    }

    public bool LoginExists(string name) => Logins().Exists(l => l.name.Equals(name, StringComparison.OrdinalIgnoreCase));

    public void CreateLogin(string name, string password, string defaultDb)
    {
        if (LoginExists(name)) throw new SqlError(15025, $"The server principal '{name}' already exists.");
        using SqliteConnection c = Master();
        Exec(c, "INSERT INTO __logins(name, password, default_db, disabled, created) VALUES ($n, $p, $d, 0, $c)",
            ("$n", name), ("$p", password), ("$d", defaultDb ?? "master"), ("$c", DateTime.Now.ToString(SqlType.DateFormat)));
    }

    public void AlterLogin(string name, string password, string defaultDb, bool? enabled)
    {
        if (!LoginExists(name)) throw new SqlError(15151, $"Cannot alter the login '{name}', because it does not exist or you do not have permission.");
        using SqliteConnection c = Master();
        if (password != null) Exec(c, "UPDATE __logins SET password = $p WHERE name = $n", ("$n", name), ("$p", password));
        if (defaultDb != null) Exec(c, "UPDATE __logins SET default_db = $p WHERE name = $n", ("$n", name), ("$p", defaultDb));
        if (enabled != null) Exec(c, "UPDATE __logins SET disabled = $p WHERE name = $n", ("$n", name), ("$p", enabled.Value ? 0 : 1));
    }

    public string DefaultDatabase(string login) => Logins().Find(l => l.name.Equals(login, StringComparison.OrdinalIgnoreCase)).defaultDb ?? "master";

    public void Dispose() => SqliteConnection.ClearAllPools();
}
