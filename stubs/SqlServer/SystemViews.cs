// Stand-in for SQL Server (written for this project's tests, not Microsoft's code).
// SystemViews: INFORMATION_SCHEMA and sys.* views, built from the stand-in's catalogue into temp tables when a statement
// reads them. FOR XML: the XML text of a result for SELECT ... FOR XML RAW/PATH/AUTO.
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

static class SystemViews
{
    static readonly Dictionary<string, string> Specs = new(StringComparer.OrdinalIgnoreCase)
    {
        ["sys.databases"] = "name sysname, database_id int, create_date datetime, state_desc nvarchar(60), is_broker_enabled bit, compatibility_level tinyint, collation_name sysname, user_access_desc nvarchar(60)",
        ["sys.procedures"] = "name sysname, object_id int, schema_id int, type char(2), type_desc nvarchar(60), create_date datetime, modify_date datetime",
        ["sys.parameters"] = "object_id int, name sysname, parameter_id int, system_type_id tinyint, user_type_id int, max_length smallint, precision tinyint, scale tinyint, is_output bit",
        ["sys.syslogins"] = "name sysname, loginname sysname, dbname sysname, createdate datetime",
        ["sys.sysusers"] = "uid smallint, name sysname, issqlrole int, issqluser int, islogin int, hasdbaccess int",
        ["sys.sysobjects"] = "name sysname, id int, xtype char(2), type char(2), uid smallint, parent_obj int, crdate datetime",
        ["sys.syscomments"] = "id int, number smallint, colid smallint, text nvarchar(4000)",
        ["information_schema.tables"] = "TABLE_CATALOG nvarchar(128), TABLE_SCHEMA nvarchar(128), TABLE_NAME sysname, TABLE_TYPE varchar(10)",
        ["information_schema.columns"] = "TABLE_CATALOG nvarchar(128), TABLE_SCHEMA nvarchar(128), TABLE_NAME sysname, COLUMN_NAME sysname, ORDINAL_POSITION int, COLUMN_DEFAULT nvarchar(4000), IS_NULLABLE varchar(3), DATA_TYPE nvarchar(128), CHARACTER_MAXIMUM_LENGTH int, NUMERIC_PRECISION tinyint, NUMERIC_SCALE int, DATETIME_PRECISION smallint, COLLATION_NAME sysname",
    };
    static readonly Dictionary<string, TableDef> Defs = new(StringComparer.OrdinalIgnoreCase);

    static SystemViews()
    {
        foreach (var (name, spec) in Specs)
        {
            TableDef t = new() { Name = name, Kind = "S", Storage = "__" + name.Replace('.', '_') };
            foreach (string c in spec.Split(", "))
            {
                int sp = c.IndexOf(' ');
                t.Columns.Add(new ColumnDef { Name = c[..sp], TypeText = c[(sp + 1)..], Nullable = true });
            }
            Defs[name] = t;
        }
    }

    public static TableDef Find(string schema, string name)
    {
        if (schema == null || schema.Equals("dbo", StringComparison.OrdinalIgnoreCase) || schema.Equals("sys", StringComparison.OrdinalIgnoreCase))
        {
            // A bare name resolves only when it starts with sys, as sysobjects does, but
            // dbo.procedures or dbo.databases also resolve here, which SQL Server rejects because
            // its catalog views live in the sys schema.
            if (Defs.TryGetValue("sys." + name, out TableDef t) && (schema != null || name.StartsWith("sys", StringComparison.OrdinalIgnoreCase))) return t;
            return null;
        }
        return Defs.TryGetValue(schema + "." + name, out TableDef d) ? d : null;
    }

    static readonly Dictionary<TypeKind, int> TypeIds = new()
    {
        [TypeKind.BigInt] = 127, [TypeKind.Binary] = 173, [TypeKind.Bit] = 104, [TypeKind.Char] = 175, [TypeKind.Date] = 40, [TypeKind.DateTime] = 61,
        [TypeKind.DateTime2] = 42, [TypeKind.DateTimeOffset] = 43, [TypeKind.Decimal] = 106, [TypeKind.Float] = 62, [TypeKind.Image] = 34, [TypeKind.Int] = 56,
        [TypeKind.Money] = 60, [TypeKind.NChar] = 239, [TypeKind.NText] = 99, [TypeKind.Numeric] = 108, [TypeKind.NVarChar] = 231, [TypeKind.Real] = 59,
        [TypeKind.SmallDateTime] = 58, [TypeKind.SmallInt] = 52, [TypeKind.SmallMoney] = 122, [TypeKind.Text] = 35, [TypeKind.Time] = 41,
        [TypeKind.Timestamp] = 189, [TypeKind.TinyInt] = 48, [TypeKind.UniqueIdentifier] = 36, [TypeKind.VarBinary] = 165, [TypeKind.VarChar] = 167, [TypeKind.Xml] = 241,
    };

    static int MaxLength(SqlType t) => t.IsMax ? -1 : t.Kind switch
    {
        TypeKind.NVarChar or TypeKind.NChar => t.Length * 2, TypeKind.VarChar or TypeKind.Char or TypeKind.VarBinary or TypeKind.Binary => t.Length,
        TypeKind.BigInt or TypeKind.Float or TypeKind.DateTime or TypeKind.Money or TypeKind.Timestamp => 8, TypeKind.Int or TypeKind.Real or TypeKind.SmallDateTime or TypeKind.SmallMoney => 4,
        TypeKind.SmallInt => 2, TypeKind.TinyInt or TypeKind.Bit => 1, TypeKind.UniqueIdentifier => 16, TypeKind.Date => 3,
        TypeKind.Decimal or TypeKind.Numeric => t.Precision <= 9 ? 5 : t.Precision <= 19 ? 9 : t.Precision <= 28 ? 13 : 17, _ => 8,
    };

    static string D(DateTime d) => d.ToString(SqlType.DateFormat, CultureInfo.InvariantCulture);

    static IEnumerable<object[]> Rows(Session s, string view, Server server)
    {
        Database db = s.Db;
        List<TableDef> tables; List<ProcDef> procs; List<Principal> principals;
        lock (db.Lock) { tables = db.Tables.Values.OrderBy(t => t.ObjectId).ToList(); procs = db.Procs.Values.OrderBy(p => p.ObjectId).ToList(); principals = db.Principals.Values.OrderBy(p => p.Id).ToList(); }
        string user = s.UserName;
        switch (view.ToLowerInvariant())
        {
            case "sys.databases":
                // Every database reports the same state, compatibility level, collation and broker
                // flag, whereas SQL Server shows each database's own settings.
                foreach (Database d in server.Databases) yield return new object[] { d.Name, d.Id, D(d.Created), "ONLINE", 0, 160, "SQL_Latin1_General_CP1_CI_AS", "MULTI_USER" };
                break;
            case "sys.procedures":
                foreach (ProcDef p in procs) yield return new object[] { p.Name, p.ObjectId, 1, "P", "SQL_STORED_PROCEDURE", D(p.Created), D(p.Modified) };
                break;
            case "sys.parameters":
                foreach (ProcDef p in procs)
                {
                    int i = 0;
                    List<(string name, SqlType type, bool output)> prms;
                    try { prms = Session.ProcParameters(p); } catch (SqlError) { continue; }
                    foreach (var (name, type, output) in prms)
                        yield return new object[] { p.ObjectId, name, ++i, TypeIds[type.Kind], TypeIds[type.Kind], MaxLength(type), type.Precision, type.Scale, output ? 1 : 0 };
                }
                break;
            case "sys.syslogins":
                foreach (var (name, defaultDb, created) in server.Logins()) yield return new object[] { name, name, defaultDb, D(created) };
                break;
            case "sys.sysusers":
                foreach (Principal p in principals)
                    yield return new object[] { p.Id, p.Name, p.Type == "R" ? 1 : 0, p.Type == "S" ? 1 : 0, p.Login != null ? 1 : 0, p.Type == "S" && p.Name != "guest" ? 1 : 0 };
                break;
            case "sys.sysobjects":
                // Only user tables, views and procedures are listed, all with uid 1 and parent_obj
                // 0, whereas SQL Server's sysobjects also lists system objects.
                foreach (TableDef t in tables) yield return new object[] { t.Name, t.ObjectId, t.Kind, t.Kind, 1, 0, D(t.Created) };
                foreach (ProcDef p in procs) yield return new object[] { p.Name, p.ObjectId, "P", "P", 1, 0, D(p.Created) };
                break;
            case "sys.syscomments":
                foreach (var (id, def) in procs.Select(p => (p.ObjectId, p.Definition)).Concat(tables.Where(t => t.Kind == "V").Select(t => (t.ObjectId, t.Definition))))
                    for (int i = 0, colid = 1; i < def.Length; i += 4000, colid++)
                        yield return new object[] { id, 0, colid, def.Substring(i, Math.Min(4000, def.Length - i)) };
                break;
            case "information_schema.tables":
                foreach (TableDef t in tables) yield return new object[] { db.Name, "dbo", t.Name, t.Kind == "U" ? "BASE TABLE" : "VIEW" };
                break;
            case "information_schema.columns":
                foreach (TableDef t in tables)
                {
                    int i = 0;
                    foreach (ColumnDef c in t.Columns)
                    {
                        SqlType ty = c.Type();
                        // ntext, text and image report CHARACTER_MAXIMUM_LENGTH -1 here, whereas
                        // SQL Server shows 1073741823 for ntext and 2147483647 for text and image.
                        yield return new object[]
                        {
                            db.Name, "dbo", t.Name, c.Name, ++i, c.Default == null ? null : "(" + c.Default + ")", c.Nullable ? "YES" : "NO", ty.Name,
                            ty.IsString || ty.IsBinary ? ty.Length : null, ty.IsNumeric ? (ty.Precision > 0 ? ty.Precision : ty.Kind switch { TypeKind.BigInt => 19, TypeKind.Int => 10, TypeKind.SmallInt => 5, TypeKind.TinyInt => 3, TypeKind.Float => 53, TypeKind.Real => 24, TypeKind.Money => 19, _ => 10 }) : null,
                            ty.IsNumeric ? ty.Scale : null, ty.IsDateLike ? (ty.Kind == TypeKind.DateTime ? 3 : ty.Scale) : null,
                            ty.Kind is TypeKind.NVarChar or TypeKind.VarChar or TypeKind.NChar or TypeKind.Char or TypeKind.NText or TypeKind.Text ? "SQL_Latin1_General_CP1_CI_AS" : null,
                        };
                    }
                }
                break;
        }
    }

    public static void Fill(Session s, string view, Server server, SqliteConnection conn)
    {
        TableDef t = Defs[view];
        string q = Translator.Q(t.Storage);
        string cols = string.Join(", ", t.Columns.Select(c => $"{Translator.Q(c.Name)} {c.Type().Affinity}{(c.Type().IsString ? " COLLATE TSQL" : "")}"));
        s.Sql($"CREATE TEMP TABLE IF NOT EXISTS {q} ({cols}); DELETE FROM temp.{q};");
        string insert = $"INSERT INTO temp.{q} VALUES ({string.Join(", ", t.Columns.Select((_, i) => "@c" + i))})";
        foreach (object[] row in Rows(s, view, server))
        {
            Dictionary<string, object> p = new();
            for (int i = 0; i < row.Length; i++) p["@c" + i] = row[i] ?? DBNull.Value;
            s.Sql(insert, p);
        }
    }
}

static class ForXml
{
    static string Text(OutCol c, object v)
    {
        object x = (c.Type ?? SqlType.OfValue(v) ?? SqlType.NVarChar4000).FromStorage(v);
        return x switch
        {
            null => null,
            DateTime d => d.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture),
            bool b => b ? "1" : "0",
            byte[] b => Convert.ToBase64String(b),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => x.ToString(),
        };
    }

    public static string Build(List<OutCol> cols, List<object[]> rows, XmlForClause clause)
    {
        string mode = "RAW", element = "row", root = null;
        bool elements = false;
        foreach (XmlForClauseOption o in clause.Options)
        {
            switch (o.OptionKind)
            {
                case XmlForClauseOptions.Raw: mode = "RAW"; element = o.Value?.Value ?? "row"; break;
                case XmlForClauseOptions.Path: mode = "PATH"; element = o.Value?.Value ?? "row"; break;
                // AUTO names every row after the first column's table and never nests rows of
                // joined tables, as SQL Server does.
                case XmlForClauseOptions.Auto: mode = "AUTO"; element = cols.FirstOrDefault(c => c.Table != null)?.Table.Name ?? "row"; break;
                case XmlForClauseOptions.Root: root = o.Value?.Value ?? "root"; break;
                case XmlForClauseOptions.Elements: case XmlForClauseOptions.ElementsXsiNil: elements = true; break;
                case XmlForClauseOptions.Type: break;
                default: throw new SqlError(6819, $"The FOR XML option {o.OptionKind} is not supported by the SQL Server stand-in.");
            }
        }
        if (mode == "PATH") elements = true;
        StringBuilder sb = new();
        if (root != null) sb.Append('<').Append(root).Append('>');
        foreach (object[] r in rows)
        {
            StringBuilder attrs = new(), body = new();
            for (int i = 0; i < cols.Count; i++)
            {
                string v = Text(cols[i], r[i]);
                string n = cols[i].Name;
                // A null column is skipped even under ELEMENTS XSINIL, where SQL Server writes an
                // element marked xsi:nil; a PATH name with slashes is also written as one element
                // name rather than as nested elements.
                if (v == null) continue;
                string esc = System.Security.SecurityElement.Escape(v);
                if (n.StartsWith('@')) attrs.Append(' ').Append(n[1..]).Append("=\"").Append(esc).Append('"');
                else if (!elements) attrs.Append(' ').Append(n).Append("=\"").Append(esc).Append('"');
                else if (n == "" || n == "*" || n.Equals("text()", StringComparison.OrdinalIgnoreCase)) body.Append(cols[i].Type?.Kind == TypeKind.Xml ? v : esc);
                else body.Append('<').Append(n).Append('>').Append(cols[i].Type?.Kind == TypeKind.Xml ? v : esc).Append("</").Append(n).Append('>');
            }
            if (element == "") sb.Append(body);
            else sb.Append('<').Append(element).Append(attrs).Append(body.Length == 0 ? "/>" : ">" + body + "</" + element + ">");
        }
        if (root != null) sb.Append("</").Append(root).Append('>');
        return sb.ToString();
    }
}
