// Stand-in for SQL Server (written for this project's tests, not Microsoft's code).
// Session: one logged-in connection. Runs T-SQL batches, RPCs and procedures statement by statement over SQLite and
// writes the TDS tokens of each result.
using System.Globalization;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

public sealed class Variable
{
    public SqlType Type;
    public object Value = DBNull.Value;   // storage form
}

public sealed class Frame
{
    readonly Dictionary<string, Variable> vars = new(StringComparer.OrdinalIgnoreCase);
    public Variable Get(string name) => vars.TryGetValue(name, out Variable v) ? v : throw new SqlError(137, $"Must declare the scalar variable \"{name}\".", 15, 2);
    public void Declare(string name, SqlType type, object value = null)
    {
        if (vars.ContainsKey(name)) throw new SqlError(134, $"The variable name '{name}' has already been declared. Variable names must be unique within a query batch or stored procedure.", 15);
        vars[name] = new Variable { Type = type, Value = value ?? DBNull.Value };
    }
}

sealed class ReturnSignal : Exception { public int Value; }

public sealed partial class Session : IDisposable
{
    readonly Server server;
    public Database Db { get; private set; }
    public string Login { get; }
    public string UserName { get; private set; }
    public string DatabaseName => Db.Name;
    readonly string loginDatabase;
    SqliteConnection conn;
    bool noCount, fmtOnly, browse;
    public object ScopeIdentity = DBNull.Value;
    long rowCount;
    volatile bool cancelled;
    readonly Dictionary<string, TableDef> temp = new(StringComparer.OrdinalIgnoreCase);
    string script = "";
    static readonly Dictionary<string, CreateProcedureStatement> ProcCache = new();

    public Session(Server server, string login, string database)
    {
        this.server = server; Login = login;
        if (string.IsNullOrEmpty(database)) database = server.DefaultDatabase(login);
        loginDatabase = database;
        Use(database, true);
    }

    void Use(string name, bool create)
    {
        Database db = server.GetDatabase(name, create, Login);
        string user = db.UserOf(Login);
        if (user == null)
            throw new SqlError(916, $"The server principal \"{Login}\" is not able to access the database \"{db.Name}\" under the current security context.", 14);
        conn?.Dispose();
        temp.Clear();
        Db = db; UserName = user;
        conn = db.Open();
        Functions.Register(conn, this);
    }

    public bool Cancelled => cancelled;
    public void Cancel() { cancelled = true; try { SQLitePCL.raw.sqlite3_interrupt(conn.Handle); } catch { } }
    public void ClearCancel() => cancelled = false;

    public void Reset()
    {
        noCount = fmtOnly = browse = false;
        foreach (string t in temp.Keys.ToList()) try { Sql($"DROP TABLE IF EXISTS temp.{Translator.Q(t)}"); } catch { }
        temp.Clear();
        if (!Db.Name.Equals(loginDatabase, StringComparison.OrdinalIgnoreCase)) Use(loginDatabase, false);
    }

    public void Dispose() => conn?.Dispose();

    public TableDef TempTable(string name) => temp.TryGetValue(name, out var t) ? t : null;
    public int? ObjectId(string name)
    {
        name = name.Split('.').Last().Trim('[', ']');
        return Db.Table(name)?.ObjectId ?? Db.Proc(name)?.ObjectId;
    }

    // ---------------------------------------------------------------- entry points

    public void ExecuteBatch(string sql, TdsWriter w)
    {
        Run(sql, new Frame(), w, false);
        w.Done(TdsWriter.DoneToken, 0, 0, 0);
    }

    public void ExecuteRpc(RpcRequest rpc, TdsWriter w)
    {
        int status = 0;
        string name = rpc.ProcName.Split('.').Last().Trim('[', ']');
        if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            Frame f = new();
            // The first two parameters, the statement and its parameter-declaration text, are not
            // declared; the variables take their types from the RPC type info instead of from the
            // declaration string SQL Server parses, and this path sends no output values back.
            foreach (RpcParameter p in rpc.Parameters.Skip(2))
                f.Declare(p.Name.StartsWith('@') ? p.Name : "@" + p.Name, p.Type, p.Type.ToStorage(p.Value));
            Run(rpc.Parameters.Count > 0 ? (string)rpc.Parameters[0].Value ?? "" : "", f, w, true);
        }
        else
        {
            ProcDef proc = Db.Proc(name);
            if (proc == null) Fail(w, new SqlError(2812, $"Could not find stored procedure '{name}'."), true);
            else
            {
                List<(string, object, SqlType)> args = rpc.Parameters.Select(p => (p.Name, p.Type.ToStorage(p.Value), p.Type)).ToList();
                try { status = RunProc(proc, args, w, null); }
                catch (SqlError e) { Fail(w, e, true); }
            }
        }
        w.ReturnStatus(status);
        w.Done(TdsWriter.DoneProcToken, 0, 0, 0);
    }

    void Fail(TdsWriter w, SqlError e, bool inProc)
    {
        w.Message(true, e.Number, e.State, e.Class, e.Message, "", 1);
        w.Done(inProc ? TdsWriter.DoneInProcToken : TdsWriter.DoneToken, (ushort)(TdsWriter.DoneError | TdsWriter.DoneMore), 0, 0);
    }

    /// <summary>Parses and runs a batch; errors become ERROR tokens.</summary>
    void Run(string sql, Frame f, TdsWriter w, bool inProc)
    {
        // The parser is created with quoted identifiers on, so SET QUOTED_IDENTIFIER OFF has no
        // effect on parsing here, unlike SQL Server.
        TSql160Parser parser = new(true);
        TSqlFragment fragment = parser.Parse(new StringReader(sql), out IList<ParseError> errors);
        if (errors.Count > 0)
        {
            // Only the first parse error is reported, and always as number 102, whereas SQL Server
            // can raise several errors with other numbers.
            ParseError pe = errors[0];
            Fail(w, new SqlError(102, pe.Message.StartsWith("Incorrect syntax") ? pe.Message : $"Incorrect syntax near line {pe.Line}: {pe.Message}", 15), inProc);
            return;
        }
        string savedScript = script;
        script = sql;
        try
        {
            // ScriptDom splits the text at GO lines and every piece runs in this one request,
            // while SQL Server itself rejects GO as a syntax error.
            foreach (TSqlBatch batch in ((TSqlScript)fragment).Batches)
                RunList(batch.Statements, f, w, inProc);
        }
        catch (ReturnSignal) { }
        catch (SqlError e) { Fail(w, e, inProc); }
        finally { script = savedScript; }
    }

    void RunList(IList<TSqlStatement> list, Frame f, TdsWriter w, bool inProc)
    {
        foreach (TSqlStatement st in list)
        {
            if (cancelled) throw new SqlError(3617, "Query was cancelled by the client.", 0);
            try
            {
                Exec(st, f, w, inProc);
            }
            catch (SqlError e) when (e.StatementOnly)
            {
                Fail(w, e, inProc);
            }
        }
    }

    string Text(TSqlFragment f) => script.Substring(f.StartOffset, f.FragmentLength);

    void Done(TdsWriter w, bool inProc, ushort cmd, long count, bool withCount = true)
    {
        ushort status = (ushort)(TdsWriter.DoneMore | (withCount && !noCount ? TdsWriter.DoneCount : 0));
        w.Done(inProc ? TdsWriter.DoneInProcToken : TdsWriter.DoneToken, status, cmd, count);
    }

    // ---------------------------------------------------------------- SQLite access

    internal int Sql(string sql, Dictionary<string, object> prms = null)
    {
        using SqliteCommand cmd = Command(sql, prms);
        try { return cmd.ExecuteNonQuery(); }
        catch (SqliteException e) { throw Map(e); }
    }

    SqliteCommand Command(string sql, Dictionary<string, object> prms)
    {
        SqliteCommand cmd = new(sql, conn) { CommandTimeout = 0 };
        if (prms != null) foreach (var (k, v) in prms) cmd.Parameters.AddWithValue(k, v ?? DBNull.Value);
        return cmd;
    }

    object Scalar(string sql, Dictionary<string, object> prms)
    {
        using SqliteCommand cmd = Command(sql, prms);
        try { return cmd.ExecuteScalar(); }
        catch (SqliteException e) { throw Map(e); }
    }

    List<object[]> Rows(string sql, Dictionary<string, object> prms, out int fieldCount)
    {
        using SqliteCommand cmd = Command(sql, prms);
        try
        {
            using SqliteDataReader r = cmd.ExecuteReader();
            fieldCount = r.FieldCount;
            List<object[]> rows = new();
            while (r.Read())
            {
                object[] row = new object[r.FieldCount];
                r.GetValues(row);
                rows.Add(row);
                if (cancelled) throw new SqlError(3617, "Query was cancelled by the client.", 0);
            }
            return rows;
        }
        catch (SqliteException e) { throw Map(e); }
    }

    Exception Map(SqliteException e)
    {
        string m = e.Message;
        int i = m.IndexOf("'", StringComparison.Ordinal);
        string msg = i >= 0 ? m[(i + 1)..].TrimEnd('.', '\'') : m;
        if (pendingError != null) { SqlError pe = pendingError; pendingError = null; return pe; }
        if (e.InnerException is SqlError se) return se;
        if (cancelled || msg.Contains("interrupted")) return new SqlError(3617, "Query was cancelled by the client.", 0);
        foreach (string prefix in new[] { "UNIQUE constraint failed: ", "PRIMARY KEY constraint failed: " })
            if (msg.StartsWith(prefix))
            {
                string[] cols = msg[prefix.Length..].Split(", ");
                string table = cols[0].Split('.')[0];
                TableDef t = Db.Table(table);
                bool pk = t != null && t.PrimaryKey.Count == cols.Length && cols.All(c => t.IsKey(c.Split('.').Last()));
                // A unique-key violation names a made-up index, UQ_ plus the table name, rather
                // than the real index name SQL Server would report.
                string cname = pk ? t.PrimaryKeyName ?? "PK_" + table : "UQ_" + table;
                return new SqlError(pk ? 2627 : 2601, pk
                    ? $"Violation of PRIMARY KEY constraint '{cname}'. Cannot insert duplicate key in object 'dbo.{table}'."
                    : $"Cannot insert duplicate key row in object 'dbo.{table}' with unique index '{cname}'.", 14) { StatementOnly = true };
            }
        if (msg.StartsWith("NOT NULL constraint failed: "))
        {
            string[] tc = msg[28..].Split('.');
            return new SqlError(515, $"Cannot insert the value NULL into column '{tc.Last()}', table '{Db.Name}.dbo.{tc[0]}'; column does not allow nulls. INSERT fails.", 16, 2) { StatementOnly = true };
        }
        if (msg.StartsWith("no such table: ")) return new SqlError(208, $"Invalid object name '{msg[15..].Replace("main.", "")}'.");
        if (msg.StartsWith("no such column: ")) return new SqlError(207, $"Invalid column name '{msg[16..].Split('.').Last()}'.");
        if (msg.StartsWith("no such function: ")) return new SqlError(195, $"'{msg[18..]}' is not a recognized built-in function name.");
        if (msg.Contains("syntax error")) return new SqlError(102, "Incorrect syntax: " + msg, 15);
        // SQLite lock or busy failures come back as deadlock error 1205; SQL Server would instead
        // wait on the lock and raise 1205 only for a real deadlock.
        if (msg.Contains("database is locked") || msg.Contains("busy")) return new SqlError(1205, "Transaction was deadlocked on lock resources with another process and has been chosen as the deadlock victim. Rerun the transaction.", 13);
        // Any other SQLite failure becomes user error 50000 with SQLite's own text, not the number
        // SQL Server would give.
        return new SqlError(50000, "SQLite: " + msg);
    }
    internal SqlError pendingError;

    /// <summary>Evaluates a scalar T-SQL expression; returns its storage value.</summary>
    object Eval(ScalarExpression e, Frame f, out SqlType type)
    {
        Translator tr = new(this, f);
        E x = tr.Expr(e, new NameScope());
        FillSystemViews(tr);
        object v = Scalar("SELECT " + x.Sql, tr.Params);
        type = x.Type ?? SqlType.OfValue(v);
        return v;
    }

    bool Test(BooleanExpression b, Frame f)
    {
        Translator tr = new(this, f);
        string sql = "SELECT CASE WHEN " + tr.Bool(b, new NameScope()) + " THEN 1 ELSE 0 END";
        FillSystemViews(tr);
        return Convert.ToInt64(Scalar(sql, tr.Params)) == 1;
    }

    // ---------------------------------------------------------------- results

    void SendResult(List<OutCol> cols, List<object[]> rows, TdsWriter w, bool inProc)
    {
        List<ResultColumn> rc = new();
        for (int i = 0; i < cols.Count; i++)
        {
            OutCol c = cols[i];
            SqlType t = c.Type;
            if (t == null)
            {
                foreach (object[] r in rows)
                {
                    SqlType vt = SqlType.OfValue(r[i]);
                    if (vt == null) continue;
                    t = t == null ? vt : (t.Kind == TypeKind.Int && vt.Kind == TypeKind.Float) || (t.Kind == TypeKind.Int && vt.Kind == TypeKind.BigInt) ? vt : t.Kind != vt.Kind && !(t.IsNumeric && vt.IsNumeric) ? SqlType.NVarChar4000 : t;
                }
                t ??= rows.Count == 0 ? SqlType.NVarChar4000 : SqlType.Int;
            }
            bool key = c.Table != null && c.Column != null && c.Table.IsKey(c.Column.Name);
            bool hasNull = rows.Exists(r => r[i] == null || r[i] is DBNull);
            rc.Add(new ResultColumn
            {
                Name = c.Name, Type = t, Nullable = (c.Nullable && !key) || hasNull, Identity = c.Column?.Identity == true && c.Table != null,
                ReadOnly = c.Table == null || c.Column == null || c.Column.Identity || c.Column.Computed != null,
                BaseTable = c.Table?.Name, BaseColumn = c.Column?.Name, IsKey = key,
            });
        }
        w.ColMetadata(rc);
        if (browse) w.BrowseInfo(rc);
        if (!fmtOnly)
            foreach (object[] r in rows)
            {
                object[] values = new object[rc.Count];
                for (int i = 0; i < rc.Count; i++) values[i] = rc[i].Type.FromStorage(r[i]);
                w.Row(rc, values);
            }
        rowCount = fmtOnly ? 0 : rows.Count;
        Done(w, inProc, TdsWriter.CmdSelect, rowCount, !fmtOnly);
    }

    void SendRows(string sql, List<OutCol> cols, Translator tr, TdsWriter w, bool inProc, XmlForClause forXml)
    {
        FillSystemViews(tr);
        List<object[]> rows = Rows(sql, tr.Params, out _);
        if (forXml != null)
        {
            string xml = ForXml.Build(cols, rows, forXml);
            // As SQL Server: without TYPE, the XML comes in rows of at most 2033 characters
            int chunk = forXml.Options.Any(o => o.OptionKind == XmlForClauseOptions.Type) ? Math.Max(xml.Length, 1) : 2033;
            SendResult(new List<OutCol> { new() { Name = "XML_F52E2B61-18A1-11d1-B105-00805F49916B", Type = SqlType.NVarCharMax } },
                xml.Chunk(chunk).Select(c => new object[] { new string(c) }).ToList(), w, inProc);
            return;
        }
        SendResult(cols, rows, w, inProc);
    }

    void FillSystemViews(Translator tr)
    {
        foreach (string v in tr.SysViews) SystemViews.Fill(this, v, server, conn);
    }
}
