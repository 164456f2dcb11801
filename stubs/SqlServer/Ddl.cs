// Stand-in for SQL Server (written for this project's tests, not Microsoft's code).
// Ddl: CREATE/ALTER/DROP of tables, views and procedures, EXEC of procedures, and logins, users and roles.
using System.Globalization;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

public sealed partial class Session
{
    // ---------------------------------------------------------------- tables

    ColumnDef ColumnOf(ColumnDefinition cd, TableDef t)
    {
        ColumnDef c = new() { Name = cd.ColumnIdentifier.Value };
        if (cd.ComputedColumnExpression != null)
        {
            c.Computed = Text(cd.ComputedColumnExpression);
            Translator tr = new(this, new Frame());
            NameScope sc = new();
            sc.Sources.Add(new Source { Alias = t.Name, Table = t });
            c.TypeText = (tr.Expr(cd.ComputedColumnExpression, sc).Type ?? SqlType.NVarChar4000).ToString();
        }
        else c.TypeText = Translator.DataType(cd.DataType).ToString();
        if (cd.IdentityOptions != null)
        {
            c.Identity = true; c.Nullable = false;
            if (cd.IdentityOptions.IdentitySeed != null) c.Seed = Convert.ToInt64(Eval(cd.IdentityOptions.IdentitySeed, new Frame(), out _), CultureInfo.InvariantCulture);
            if (cd.IdentityOptions.IdentityIncrement != null) c.Increment = Convert.ToInt64(Eval(cd.IdentityOptions.IdentityIncrement, new Frame(), out _), CultureInfo.InvariantCulture);
        }
        if (cd.DefaultConstraint != null) { c.Default = Text(cd.DefaultConstraint.Expression); c.DefaultName = cd.DefaultConstraint.ConstraintIdentifier?.Value; }
        foreach (ConstraintDefinition k in cd.Constraints)
        {
            if (k is NullableConstraintDefinition n) c.Nullable = n.Nullable;
            else if (k is UniqueConstraintDefinition u)
            {
                if (u.IsPrimaryKey) { t.PrimaryKey = new() { c.Name }; t.PrimaryKeyName = u.ConstraintIdentifier?.Value; c.Nullable = false; }
                else t.Uniques.Add((u.ConstraintIdentifier?.Value ?? "UQ_" + t.Name + "_" + c.Name) + "|" + c.Name);
            }
        }
        return c;
    }

    static string Affinity(ColumnDef c) => c.Type().Affinity + (c.Type().IsString || c.Type().Kind == TypeKind.UniqueIdentifier ? " COLLATE TSQL" : "");

    string ColumnSql(ColumnDef c, TableDef t)
    {
        string s = $"{Translator.Q(c.Name)} {Affinity(c)}";
        if (!c.Nullable && !c.Identity && c.Computed == null) s += " NOT NULL";
        if (c.Computed != null)
        {
            TSql160Parser p = new(true);
            var frag = (TSqlScript)p.Parse(new StringReader("SELECT " + c.Computed), out _);
            ScalarExpression e = ((SelectScalarExpression)((QuerySpecification)((SelectStatement)frag.Batches[0].Statements[0]).QueryExpression).SelectElements[0]).Expression;
            Translator tr = new(this, new Frame());
            NameScope sc = new();
            sc.Sources.Add(new Source { Alias = t.Name, Table = new TableDef { Name = t.Name, Columns = t.Columns.Where(x => x.Computed == null).ToList() } });
            string expr = tr.Expr(e, sc).Sql.Replace(Translator.Q(t.Name) + ".", "");
            s += $" GENERATED ALWAYS AS ({expr}) VIRTUAL";
        }
        return s;
    }

    void CreateStorage(TableDef t, bool isTemp)
    {
        List<string> parts = t.Columns.Select(c => ColumnSql(c, t)).ToList();
        if (t.PrimaryKey.Count > 0) parts.Add($"PRIMARY KEY ({string.Join(", ", t.PrimaryKey.Select(Translator.Q))})");
        foreach (string u in t.Uniques) parts.Add($"UNIQUE ({string.Join(", ", u.Split('|')[1].Split(',').Select(Translator.Q))})");
        Sql($"CREATE {(isTemp ? "TEMP " : "")}TABLE {Translator.Q(t.Name)} ({string.Join(", ", parts)})");
        foreach (ColumnDef c in t.Columns.Where(c => c.Identity)) IdentityTrigger(t, c, isTemp);
        if (isTemp) temp[t.Name] = t; else Db.SaveTable(conn, t);
    }

    void IdentityTrigger(TableDef t, ColumnDef c, bool isTemp)
    {
        string q = Translator.Q(t.Name), col = Translator.Q(c.Name), lit = Translator.Lit(t.Name);
        string ident = isTemp ? "main.__ident" : "__ident";
        Sql($@"CREATE {(isTemp ? "TEMP " : "")}TRIGGER {Translator.Q("__ident_" + t.Name)} AFTER INSERT ON {q} FOR EACH ROW WHEN NEW.{col} IS NULL BEGIN
INSERT OR IGNORE INTO {ident}(tbl, cur) VALUES ({lit}, NULL);
UPDATE {ident} SET cur = CASE WHEN cur IS NULL THEN {c.Seed} ELSE cur + {c.Increment} END WHERE tbl = {lit};
UPDATE {q} SET {col} = (SELECT cur FROM {ident} WHERE tbl = {lit}) WHERE rowid = NEW.rowid;
END");
    }

    void CreateTable(CreateTableStatement ct)
    {
        string name = ct.SchemaObjectName.BaseIdentifier.Value;
        bool isTemp = name.StartsWith('#');
        if ((isTemp ? TempTable(name) : (object)Db.Table(name) ?? Db.Proc(name)) != null)
            throw new SqlError(2714, $"There is already an object named '{name}' in the database.");
        TableDef t = new() { Name = name, ObjectId = Db.NewObjectId(), Storage = isTemp ? name : null };
        foreach (ColumnDefinition cd in ct.Definition.ColumnDefinitions) t.Columns.Add(ColumnOf(cd, t));
        foreach (ConstraintDefinition k in ct.Definition.TableConstraints) TableConstraint(t, k);
        CreateStorage(t, isTemp);
    }

    void TableConstraint(TableDef t, ConstraintDefinition k)
    {
        switch (k)
        {
            case UniqueConstraintDefinition u:
                {
                    List<string> cols = u.Columns.Select(c => c.Column.MultiPartIdentifier.Identifiers[^1].Value).ToList();
                    foreach (string c in cols) if (t.Column(c) == null) throw new SqlError(1911, $"Column name '{c}' does not exist in the target table or view.");
                    if (u.IsPrimaryKey)
                    {
                        if (t.PrimaryKey.Count > 0) throw new SqlError(1779, $"Table '{t.Name}' already has a primary key defined on it.");
                        t.PrimaryKey = cols.Select(c => t.Column(c).Name).ToList();
                        t.PrimaryKeyName = u.ConstraintIdentifier?.Value;
                        foreach (string c in cols) t.Column(c).Nullable = false;
                    }
                    else t.Uniques.Add((u.ConstraintIdentifier?.Value ?? "UQ_" + t.Name) + "|" + string.Join(",", cols));
                    return;
                }
            case DefaultConstraintDefinition d:
                {
                    ColumnDef c = t.Column(d.Column.Value) ?? throw new SqlError(1752, $"Column '{d.Column.Value}' in table '{t.Name}' is invalid for creating a default constraint.");
                    if (c.Default != null) throw new SqlError(1781, "Column already has a DEFAULT bound to it.");
                    c.Default = Text(d.Expression); c.DefaultName = d.ConstraintIdentifier?.Value;
                    return;
                }
        }
        // CHECK and FOREIGN KEY constraints are accepted and not enforced.
    }

    TableDef UserTable(SchemaObjectName n)
    {
        TableDef t = Db.Table(n.BaseIdentifier.Value);
        if (t == null || t.Kind != "U") throw new SqlError(4902, $"Cannot find the object \"{Translator.Dotted(n)}\" because it does not exist or you do not have permissions.");
        return t;
    }

    void AlterAdd(AlterTableAddTableElementStatement at, Frame f)
    {
        TableDef t = UserTable(at.SchemaObjectName);
        foreach (ColumnDefinition cd in at.Definition.ColumnDefinitions)
        {
            if (t.Column(cd.ColumnIdentifier.Value) != null) throw new SqlError(2705, $"Column names in each table must be unique. Column name '{cd.ColumnIdentifier.Value}' in table '{t.Name}' is specified more than once.");
            ColumnDef c = ColumnOf(cd, t);
            if (t.PrimaryKey.Count == 1 && t.PrimaryKey[0] == c.Name) throw new SqlError(1779, $"Table '{t.Name}' already has a primary key defined on it.");
            bool notNull = !c.Nullable;
            c.Nullable = true; // SQLite cannot add a NOT NULL column without a constant default: the catalogue keeps the truth
            Sql($"ALTER TABLE {Translator.Q(t.Name)} ADD COLUMN {ColumnSql(c, t)}");
            c.Nullable = !notNull;
            t.Columns.Add(c);
            if (c.Identity)
            {
                Sql($"UPDATE {Translator.Q(t.Name)} SET {Translator.Q(c.Name)} = {c.Seed} + (SELECT count(*) FROM {Translator.Q(t.Name)} AS x WHERE x.rowid < {Translator.Q(t.Name)}.rowid) * {c.Increment}");
                Sql($"INSERT OR REPLACE INTO __ident(tbl, cur) VALUES (@t, (SELECT max({Translator.Q(c.Name)}) FROM {Translator.Q(t.Name)}))", new() { ["@t"] = t.Name });
                IdentityTrigger(t, c, false);
            }
            else if (c.Default != null && (notNull || cd.DefaultConstraint?.WithValues == true))
                Sql($"UPDATE {Translator.Q(t.Name)} SET {Translator.Q(c.Name)} = {DefaultSql(c, f)} WHERE {Translator.Q(c.Name)} IS NULL");
        }
        foreach (ConstraintDefinition k in at.Definition.TableConstraints)
        {
            TableConstraint(t, k);
            if (k is UniqueConstraintDefinition u)
            {
                string name = u.ConstraintIdentifier?.Value ?? (u.IsPrimaryKey ? "PK_" + t.Name : "UQ_" + t.Name);
                List<string> cols = u.IsPrimaryKey ? t.PrimaryKey : t.Uniques[^1].Split('|')[1].Split(',').ToList();
                if (!u.IsPrimaryKey) t.Uniques[^1] = name + "|" + string.Join(",", cols);
                Sql($"CREATE UNIQUE INDEX {Translator.Q(t.Name + "." + name)} ON {Translator.Q(t.Name)} ({string.Join(", ", cols.Select(Translator.Q))})");
            }
        }
        Db.SaveTable(conn, t);
    }

    void AlterDrop(AlterTableDropTableElementStatement ad)
    {
        TableDef t = UserTable(ad.SchemaObjectName);
        foreach (AlterTableDropTableElement el in ad.AlterTableDropTableElements)
        {
            string n = el.Name.Value;
            if (el.TableElementType == TableElementType.Column)
            {
                ColumnDef c = t.Column(n);
                if (c == null) { if (el.IsIfExists) continue; throw new SqlError(4924, $"ALTER TABLE DROP COLUMN failed because column '{n}' does not exist in table '{t.Name}'."); }
                // Only a named default blocks the drop here. A column whose default was declared
                // without a name is dropped along with that default. SQL Server gives every
                // default a constraint name and raises 5074 in both cases.
                if (c.Default != null && c.DefaultName != null) throw new SqlError(5074, $"The object '{c.DefaultName}' is dependent on column '{c.Name}'.");
                if (t.IsKey(c.Name)) throw new SqlError(5074, $"The object '{t.PrimaryKeyName ?? "PK_" + t.Name}' is dependent on column '{c.Name}'.");
                if (c.Identity) Sql($"DROP TRIGGER IF EXISTS {Translator.Q("__ident_" + t.Name)}");
                Sql($"ALTER TABLE {Translator.Q(t.Name)} DROP COLUMN {Translator.Q(c.Name)}");
                t.Columns.Remove(c);
                continue;
            }
            ColumnDef dc = t.Columns.Find(c => n.Equals(c.DefaultName, StringComparison.OrdinalIgnoreCase));
            if (dc != null) { dc.Default = null; dc.DefaultName = null; continue; }
            string u = t.Uniques.Find(x => x.Split('|')[0].Equals(n, StringComparison.OrdinalIgnoreCase));
            if (u != null) { t.Uniques.Remove(u); Sql($"DROP INDEX IF EXISTS {Translator.Q(t.Name + "." + u.Split('|')[0])}"); continue; }
            if (n.Equals(t.PrimaryKeyName ?? "PK_" + t.Name, StringComparison.OrdinalIgnoreCase)) { t.PrimaryKey.Clear(); Sql($"DROP INDEX IF EXISTS {Translator.Q(t.Name + "." + n)}"); continue; }
            if (!el.IsIfExists) throw new SqlError(3728, $"'{n}' is not a constraint.");
        }
        Db.SaveTable(conn, t);
    }

    void AlterColumn(AlterTableAlterColumnStatement ac)
    {
        TableDef t = UserTable(ac.SchemaObjectName);
        ColumnDef c = t.Column(ac.ColumnIdentifier.Value) ?? throw new SqlError(4924, $"ALTER TABLE ALTER COLUMN failed because column '{ac.ColumnIdentifier.Value}' does not exist in table '{t.Name}'.");
        if (ac.DataType != null) c.TypeText = Translator.DataType(ac.DataType).ToString();
        string text = Text(ac).ToUpperInvariant();
        // Only the catalogue changes. Stored values are not converted to the new type, and
        // existing NULLs are not checked. SQL Server converts every row and fails the ALTER with
        // error 515 when a column that holds NULLs is made NOT NULL.
        if (text.EndsWith("NOT NULL")) c.Nullable = false;
        else if (text.EndsWith("NULL")) c.Nullable = true;
        Db.SaveTable(conn, t);
    }

    void DropTable(DropTableStatement dt)
    {
        foreach (SchemaObjectName n in dt.Objects)
        {
            string name = n.BaseIdentifier.Value;
            if (name.StartsWith('#'))
            {
                if (temp.Remove(name)) Sql($"DROP TABLE temp.{Translator.Q(name)}");
                else if (!dt.IsIfExists) throw new SqlError(3701, $"Cannot drop the table '{name}', because it does not exist or you do not have permission.");
                continue;
            }
            TableDef t = Db.Table(name);
            if (t == null || t.Kind != "U") { if (dt.IsIfExists) continue; throw new SqlError(3701, $"Cannot drop the table '{Translator.Dotted(n)}', because it does not exist or you do not have permission."); }
            Sql($"DROP TABLE {Translator.Q(t.Name)}");
            Sql("DELETE FROM __ident WHERE tbl = @t", new() { ["@t"] = t.Name });
            Db.DropTable(conn, t.Name);
        }
    }

    void CreateView(ViewStatementBody v, Frame f)
    {
        string name = v.SchemaObjectName.BaseIdentifier.Value;
        if (Db.Table(name) != null || Db.Proc(name) != null) throw new SqlError(2714, $"There is already an object named '{name}' in the database.");
        Translator tr = new(this, f);
        string sql = tr.Select(v.SelectStatement, out List<OutCol> cols);
        if (tr.SysViews.Count > 0 || tr.Params.Count > 0) throw new SqlError(4512, "Cannot schema bind view: the SQL Server stand-in keeps views over user tables only.");
        // Surplus or missing names in the view's column list are ignored here. SQL Server rejects
        // a column list whose count differs from the select list.
        for (int i = 0; i < v.Columns.Count && i < cols.Count; i++) cols[i].Name = v.Columns[i].Value;
        Sql($"CREATE VIEW {Translator.Q(name)}({string.Join(", ", cols.Select(c => Translator.Q(c.Name)))}) AS {sql}");
        TableDef t = new() { Name = name, Kind = "V", ObjectId = Db.NewObjectId(), Definition = Text(v) };
        foreach (OutCol c in cols) t.Columns.Add(new ColumnDef { Name = c.Name, TypeText = (c.Type ?? SqlType.NVarChar4000).ToString(), Nullable = c.Nullable });
        Db.SaveTable(conn, t);
    }

    // ---------------------------------------------------------------- procedures

    void CreateProc(ProcedureStatementBody pb)
    {
        string name = pb.ProcedureReference.Name.BaseIdentifier.Value;
        ProcDef old = Db.Proc(name);
        bool alter = pb is AlterProcedureStatement, createOrAlter = pb is CreateOrAlterProcedureStatement;
        if (alter && old == null) throw new SqlError(208, $"Invalid object name '{name}'.");
        if (!alter && !createOrAlter && (old != null || Db.Table(name) != null)) throw new SqlError(2714, $"There is already an object named '{name}' in the database.");
        string def = Text(pb);
        if (alter || createOrAlter)
        {
            int at = def.IndexOf("PROC", StringComparison.OrdinalIgnoreCase);
            def = "CREATE " + def[at..];
        }
        Db.SaveProc(conn, new ProcDef { Name = name, Definition = def, ObjectId = old?.ObjectId ?? Db.NewObjectId(), Created = old?.Created ?? DateTime.Now, Modified = DateTime.Now });
    }

    static ProcedureStatementBody ParseProc(ProcDef p)
    {
        lock (ProcCache)
        {
            if (ProcCache.TryGetValue(p.Definition, out CreateProcedureStatement c)) return c;
            TSql160Parser parser = new(true);
            var frag = (TSqlScript)parser.Parse(new StringReader(p.Definition), out IList<ParseError> errors);
            if (errors.Count > 0) throw new SqlError(102, $"Incorrect syntax in procedure '{p.Name}': {errors[0].Message}");
            c = (CreateProcedureStatement)frag.Batches[0].Statements[0];
            ProcCache[p.Definition] = c;
            return c;
        }
    }

    public static List<(string name, SqlType type, bool output)> ProcParameters(ProcDef p)
        => ParseProc(p).Parameters.Select(x => (x.VariableName.Value, Translator.DataType(x.DataType), x.Modifier == ParameterModifier.Output)).ToList();

    /// <summary>Runs a stored procedure; args are (name or "", storage value, type). Returns the RETURN value.</summary>
    int RunProc(ProcDef proc, List<(string name, object value, SqlType type)> args, TdsWriter w, Action<Frame> outputs)
    {
        ProcedureStatementBody body = ParseProc(proc);
        Frame f = new();
        IList<ProcedureParameter> prms = body.Parameters;
        int pos = 0;
        HashSet<string> given = new(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, value, type) in args)
        {
            // Positional and named arguments may be mixed in any order here. SQL Server rejects a
            // positional argument that follows a named one with error 119.
            ProcedureParameter p = string.IsNullOrEmpty(name)
                ? (pos < prms.Count ? prms[pos++] : throw new SqlError(8144, $"Procedure or function {proc.Name} has too many arguments specified."))
                : prms.FirstOrDefault(x => x.VariableName.Value.Equals(name, StringComparison.OrdinalIgnoreCase))
                  ?? throw new SqlError(8145, $"{name} is not a parameter for procedure {proc.Name}.");
            SqlType pt = Translator.DataType(p.DataType);
            f.Declare(p.VariableName.Value, pt, Functions.ConvertTo(pt.ToString(), value is DBNull ? null : value, -1, type?.ToString()));
            given.Add(p.VariableName.Value);
        }
        string saved = script;
        script = proc.Definition;
        try
        {
            foreach (ProcedureParameter p in prms)
            {
                if (given.Contains(p.VariableName.Value)) continue;
                SqlType pt = Translator.DataType(p.DataType);
                // Here an OUTPUT parameter without a default may be left out, and it starts as
                // NULL. SQL Server raises 201 for it, as for any other parameter without a
                // default.
                if (p.Value == null && p.Modifier != ParameterModifier.Output)
                    throw new SqlError(201, $"Procedure or function '{proc.Name}' expects parameter '{p.VariableName.Value}', which was not supplied.");
                object v = p.Value == null ? null : Eval(p.Value, f, out SqlType st) is var raw ? Functions.ConvertTo(pt.ToString(), raw is DBNull ? null : raw, -1, st?.ToString()) : null;
                f.Declare(p.VariableName.Value, pt, v);
            }
            int status = 0;
            try { RunList(body.StatementList?.Statements ?? new List<TSqlStatement>(), f, w, true); }
            catch (ReturnSignal r) { status = r.Value; }
            outputs?.Invoke(f);
            return status;
        }
        finally { script = saved; }
    }

    void Execute(ExecuteStatement ex, Frame f, TdsWriter w, bool inProc)
    {
        ExecuteSpecification spec = ex.ExecuteSpecification;
        if (spec.ExecutableEntity is ExecutableStringList sl)
        {
            string text = string.Concat(sl.Strings.Select(x => Convert.ToString(Eval(x, f, out _), CultureInfo.InvariantCulture)));
            Run(text, new Frame(), w, true);
            return;
        }
        if (spec.ExecutableEntity is not ExecutableProcedureReference pr || pr.ProcedureReference?.ProcedureReference == null)
            throw new SqlError(102, "Incorrect syntax near 'EXEC'. (The SQL Server stand-in does not support this EXEC form.)");
        string name = pr.ProcedureReference.ProcedureReference.Name.BaseIdentifier.Value;
        List<(string name, object value, SqlType type, ExecuteParameter p)> args = new();
        foreach (ExecuteParameter p in pr.Parameters)
        {
            object v; SqlType t;
            if (p.ParameterValue is ColumnReferenceExpression cr && cr.MultiPartIdentifier?.Count == 1) { v = cr.MultiPartIdentifier[0].Value; t = SqlType.NVarChar4000; }
            else if (p.ParameterValue is DefaultLiteral) continue;
            else v = Eval(p.ParameterValue, f, out t);
            args.Add((p.Variable?.Name ?? "", v, t, p));
        }
        string S(int i) => i < args.Count ? Convert.ToString(args[i].value, CultureInfo.InvariantCulture) : null;
        int status = 0;
        switch (name.ToLowerInvariant())
        {
            case "sp_executesql":
                {
                    Frame inner = new();
                    List<(string n, SqlType t)> decl = ParseParamDecl(S(1) ?? "");
                    int pos = 0;
                    foreach (var a in args.Skip(2))
                    {
                        var d = a.name != "" ? decl.Find(x => x.n.Equals(a.name, StringComparison.OrdinalIgnoreCase)) : (pos < decl.Count ? decl[pos++] : default);
                        if (d.n == null) throw new SqlError(8178, "The parameterized query expects a parameter which was not supplied.");
                        inner.Declare(d.n, d.t, Functions.ConvertTo(d.t.ToString(), a.value is DBNull ? null : a.value, -1, a.type?.ToString()));
                    }
                    Run(S(0) ?? "", inner, w, true);
                    break;
                }
            case "sp_addrolemember": RoleMember(S(0), S(1), true); break;
            case "sp_droprolemember": RoleMember(S(0), S(1), false); break;
            case "sp_rename": Rename(S(0), S(1), S(2)); break;
            case "xp_instance_regwrite": case "sp_configure": break; // registry and server settings: nothing to keep
            default:
                {
                    ProcDef proc = Db.Proc(name) ?? throw new SqlError(2812, $"Could not find stored procedure '{name}'.");
                    status = RunProc(proc, args.Select(a => (a.name, a.value, a.type)).ToList(), w, pf =>
                    {
                        // Only output arguments passed by name (@p = @var OUTPUT) are copied back,
                        // because src is looked up by a.name. SQL Server also writes back
                        // positional OUTPUT arguments.
                        foreach (var a in args.Where(a => a.p.IsOutput && a.p.ParameterValue is VariableReference))
                        {
                            var target = f.Get(((VariableReference)a.p.ParameterValue).Name);
                            var src = a.name != "" ? pf.Get(a.name) : null;
                            if (src != null) target.Value = src.Value;
                        }
                    });
                    break;
                }
        }
        if (spec.Variable != null) f.Get(spec.Variable.Name).Value = (long)status;
        w.ReturnStatus(status);
        w.Done(TdsWriter.DoneProcToken, TdsWriter.DoneMore, 0, 0);
    }

    static List<(string, SqlType)> ParseParamDecl(string decl)
    {
        List<(string, SqlType)> list = new();
        int depth = 0, start = 0;
        for (int i = 0; i <= decl.Length; i++)
        {
            if (i < decl.Length && decl[i] == '(') depth++;
            else if (i < decl.Length && decl[i] == ')') depth--;
            else if (i == decl.Length || (decl[i] == ',' && depth == 0))
            {
                string part = decl[start..i].Trim();
                start = i + 1;
                if (part == "") continue;
                string[] bits = part.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                string type = bits.Length > 1 ? System.Text.RegularExpressions.Regex.Replace(bits[1], @"\s+(OUT|OUTPUT|=.*)$", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim() : "sql_variant";
                list.Add((bits[0], SqlType.Parse(type) ?? SqlType.NVarCharMax));
            }
        }
        return list;
    }

    void Rename(string obj, string newName, string kind)
    {
        if (obj == null || newName == null) throw new SqlError(15248, "Either the parameter @objname is ambiguous or the claimed @objtype is wrong.");
        string[] parts = obj.Split('.').Select(p => p.Trim('[', ']')).ToArray();
        if (string.Equals(kind, "COLUMN", StringComparison.OrdinalIgnoreCase))
        {
            TableDef t = Db.Table(parts[^2]) ?? throw new SqlError(15248, "Either the parameter @objname is ambiguous or the claimed @objtype (COLUMN) is wrong.");
            ColumnDef c = t.Column(parts[^1]) ?? throw new SqlError(15248, "Either the parameter @objname is ambiguous or the claimed @objtype (COLUMN) is wrong.");
            // sp_rename sends no message here. SQL Server also sends its informational caution
            // that changing part of an object name can break scripts and stored procedures.
            Sql($"ALTER TABLE {Translator.Q(t.Name)} RENAME COLUMN {Translator.Q(c.Name)} TO {Translator.Q(newName)}");
            for (int i = 0; i < t.PrimaryKey.Count; i++) if (t.PrimaryKey[i].Equals(c.Name, StringComparison.OrdinalIgnoreCase)) t.PrimaryKey[i] = newName;
            c.Name = newName;
            Db.SaveTable(conn, t);
            return;
        }
        TableDef tb = Db.Table(parts[^1]) ?? throw new SqlError(15248, "Either the parameter @objname is ambiguous or the claimed @objtype (OBJECT) is wrong.");
        Sql($"ALTER TABLE {Translator.Q(tb.Name)} RENAME TO {Translator.Q(newName)}");
        Sql("UPDATE __ident SET tbl = @n WHERE tbl = @o", new() { ["@n"] = newName, ["@o"] = tb.Name });
        Db.DropTable(conn, tb.Name);
        tb.Name = newName;
        Db.SaveTable(conn, tb);
    }

    // ---------------------------------------------------------------- logins, users, roles

    static string LiteralText(Literal l) => l?.Value;

    void CreateLogin(CreateLoginStatement cl)
    {
        // Only password logins are created. FROM WINDOWS, certificate and other sources always
        // give 15401. SQL Server creates a Windows login when the account exists.
        if (cl.Source is not PasswordCreateLoginSource ps)
            throw new SqlError(15401, $"Windows NT user or group '{cl.Name.Value}' not found. Check the name again.");
        string db = null;
        // Of the WITH options only DEFAULT_DATABASE is read. CHECK_POLICY, CHECK_EXPIRATION,
        // DEFAULT_LANGUAGE and the rest are ignored rather than applied as SQL Server does.
        foreach (PrincipalOption o in ps.Options)
            if (o.OptionKind == PrincipalOptionKind.DefaultDatabase && o is IdentifierPrincipalOption io) db = io.Identifier.Value;
        server.CreateLogin(cl.Name.Value, LiteralText(ps.Password), db);
    }

    void AlterLogin(AlterLoginOptionsStatement al)
    {
        string pwd = null, db = null;
        foreach (PrincipalOption o in al.Options)
        {
            if (o is PasswordAlterPrincipalOption p) pwd = LiteralText(p.Password);
            else if (o.OptionKind == PrincipalOptionKind.DefaultDatabase && o is IdentifierPrincipalOption io) db = io.Identifier.Value;
        }
        server.AlterLogin(al.Name.Value, pwd, db, null);
    }

    void CreateUser(CreateUserStatement cu)
    {
        string name = cu.Name.Value;
        if (Db.Principals.ContainsKey(name)) throw new SqlError(15023, $"User, group, or role '{name}' already exists in the current database.");
        string login = cu.UserLoginOption?.UserLoginOptionType == UserLoginOptionType.WithoutLogin ? null
            : cu.UserLoginOption?.Identifier?.Value ?? name;
        if (login != null && !server.LoginExists(login)) throw new SqlError(15007, $"'{login}' is not a valid login or you do not have permission.");
        if (login != null && Db.UserOf(login) != null && !login.Equals("sa", StringComparison.OrdinalIgnoreCase))
            throw new SqlError(15063, "The login already has an account under a different user name.");
        int id = 5 + Db.Principals.Values.Count(p => p.Type == "S");
        Db.SavePrincipal(conn, new Principal { Name = name, Type = "S", Login = login, Id = id });
    }

    void RoleMember(string role, string member, bool add)
    {
        if (role == null || !Db.Principals.TryGetValue(role, out Principal r) || r.Type != "R")
            throw new SqlError(15151, $"Cannot alter the role '{role}', because it does not exist or you do not have permission.");
        if (member == null || !Db.Principals.ContainsKey(member))
            throw new SqlError(15151, $"Cannot add the principal '{member}', because it does not exist or you do not have permission.");
        lock (Db.Lock)
        {
            r.Members.RemoveAll(m => m.Equals(member, StringComparison.OrdinalIgnoreCase));
            if (add) r.Members.Add(Db.Principals[member].Name);
        }
        Db.SavePrincipal(conn, r);
    }
}
