// Stand-in for SQL Server (written for this project's tests, not Microsoft's code).
// Exec: what each T-SQL statement does (queries, DML, control flow, procedures, DDL, logins/users/roles).
using System.Globalization;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

public sealed partial class Session
{
    void Exec(TSqlStatement st, Frame f, TdsWriter w, bool inProc)
    {
        switch (st)
        {
            case SelectStatement s: Select(s, f, w, inProc); return;
            case InsertStatement s: Insert(s, f, w, inProc); return;
            case UpdateStatement s: Update(s, f, w, inProc); return;
            case DeleteStatement s: Delete(s, f, w, inProc); return;
            case IfStatement s:
                if (Test(s.Predicate, f)) Exec(s.ThenStatement, f, w, inProc);
                else if (s.ElseStatement != null) Exec(s.ElseStatement, f, w, inProc);
                return;
            case BeginEndBlockStatement b: RunList(b.StatementList.Statements, f, w, inProc); return;
            case ReturnStatement r:
                throw new ReturnSignal { Value = r.Expression == null ? 0 : Convert.ToInt32(Eval(r.Expression, f, out _) ?? 0L, CultureInfo.InvariantCulture) };
            case DeclareVariableStatement d:
                foreach (DeclareVariableElement el in d.Declarations)
                {
                    SqlType t = Translator.DataType(el.DataType);
                    object v = null;
                    if (el.Value != null) { object raw = Eval(el.Value, f, out SqlType src); v = Functions.ConvertTo(t.ToString(), raw, -1, src?.ToString()); }
                    f.Declare(el.VariableName.Value, t, v);
                }
                return;
            case SetVariableStatement sv:
                {
                    Variable v = f.Get(sv.Variable.Name);
                    if (sv.Expression == null) throw new SqlError(102, "Incorrect syntax near 'SET'. (The SQL Server stand-in does not support this SET form.)");
                    object raw = Eval(sv.Expression, f, out SqlType src);
                    if (sv.AssignmentKind == AssignmentKind.AddEquals)
                        raw = v.Type.IsString ? (v.Value is DBNull || raw is DBNull or null ? null : v.Value + Convert.ToString(raw, CultureInfo.InvariantCulture)) : Scalar("SELECT tsql_add(@a, @b)", new() { ["@a"] = v.Value, ["@b"] = raw ?? DBNull.Value });
                    v.Value = Functions.ConvertTo(v.Type.ToString(), raw, -1, src?.ToString()) ?? DBNull.Value;
                    return;
                }
            case ExecuteStatement ex: Execute(ex, f, w, inProc); return;
            case WaitForStatement wf:
                {
                    string v = Convert.ToString(Eval(wf.Parameter, f, out _), CultureInfo.InvariantCulture) ?? "0";
                    TimeSpan span = wf.WaitForOption == WaitForOption.Delay ? TimeSpan.Parse(v, CultureInfo.InvariantCulture) : (DateTime.Parse(v, CultureInfo.InvariantCulture).TimeOfDay - DateTime.Now.TimeOfDay);
                    DateTime until = DateTime.Now + span;
                    while (DateTime.Now < until)
                    {
                        if (cancelled) throw new SqlError(3617, "Query was cancelled by the client.", 0);
                        Thread.Sleep(20);
                    }
                    return;
                }
            case PredicateSetStatement ps:
                if (ps.Options.HasFlag(SetOptions.NoCount)) noCount = ps.IsOn;
                if (ps.Options.HasFlag(SetOptions.FmtOnly)) fmtOnly = ps.IsOn;
                if (ps.Options.HasFlag(SetOptions.NoBrowsetable)) browse = ps.IsOn;
                return;
            // These SET statements are accepted and have no effect. SET ROWCOUNT does not limit
            // rows, SET TEXTSIZE does not cut text, and the isolation level is not changed, unlike
            // in SQL Server.
            case SetTransactionIsolationLevelStatement or SetCommandStatement or SetStatisticsStatement or SetRowCountStatement or SetErrorLevelStatement or SetTextSizeStatement:
                return;
            case CreateDatabaseStatement cd:
                if (server.Databases.Exists(d => d.Name.Equals(cd.DatabaseName.Value, StringComparison.OrdinalIgnoreCase)))
                    throw new SqlError(1801, $"Database '{cd.DatabaseName.Value}' already exists. Choose a different database name.");
                server.GetDatabase(cd.DatabaseName.Value, true, Login);
                return;
            case AlterDatabaseStatement:
                return; // SET SINGLE_USER, ENABLE_BROKER...: nothing to do on a file; the broker stays off.
            case GrantStatement or DenyStatement or RevokeStatement or AlterAuthorizationStatement:
                return; // permissions are not enforced by the stand-in
            case CreateLoginStatement cl: CreateLogin(cl); return;
            case AlterLoginOptionsStatement al: AlterLogin(al); return;
            case AlterLoginEnableDisableStatement ae: server.AlterLogin(ae.Name.Value, null, null, ae.IsEnable); return;
            case CreateUserStatement cu: CreateUser(cu); return;
            case DropUserStatement du:
                if (Db.Principals.TryGetValue(du.Name.Value, out Principal pu) && pu.Type == "S") { lock (Db.Lock) Db.Principals.Remove(pu.Name); Db.Delete(conn, "U", pu.Name); }
                else if (!du.IsIfExists) throw new SqlError(15151, $"Cannot drop the user '{du.Name.Value}', because it does not exist or you do not have permission.");
                return;
            case AlterRoleStatement ar:
                if (ar.Action is AddMemberAlterRoleAction add) RoleMember(ar.Name.Value, add.Member.Value, true);
                else if (ar.Action is DropMemberAlterRoleAction drop) RoleMember(ar.Name.Value, drop.Member.Value, false);
                return;
            case CreateTableStatement ct: CreateTable(ct); return;
            case AlterTableAddTableElementStatement at: AlterAdd(at, f); return;
            case AlterTableDropTableElementStatement ad: AlterDrop(ad); return;
            case AlterTableAlterColumnStatement ac: AlterColumn(ac); return;
            case DropTableStatement dt: DropTable(dt); return;
            case CreateViewStatement cv: CreateView(cv, f); return;
            case DropViewStatement dv:
                foreach (SchemaObjectName n in dv.Objects)
                {
                    TableDef t = Db.Table(n.BaseIdentifier.Value);
                    if (t == null || t.Kind != "V") { if (dv.IsIfExists) continue; throw new SqlError(3701, $"Cannot drop the view '{Translator.Dotted(n)}', because it does not exist or you do not have permission."); }
                    Sql($"DROP VIEW {Translator.Q(t.Name)}"); Db.DropTable(conn, t.Name);
                }
                return;
            case ProcedureStatementBody pb: CreateProc(pb); return;
            case DropProcedureStatement dp:
                foreach (SchemaObjectName pr in dp.Objects)
                {
                    string n = pr.BaseIdentifier.Value;
                    if (Db.Proc(n) == null) { if (dp.IsIfExists) continue; throw new SqlError(3701, $"Cannot drop the procedure '{n}', because it does not exist or you do not have permission."); }
                    Db.DropProc(conn, n);
                }
                return;
        }
        throw new SqlError(102, $"Incorrect syntax near '{st.ScriptTokenStream?[st.FirstTokenIndex].Text}'. (The SQL Server stand-in does not support {st.GetType().Name}.)");
    }

    // ---------------------------------------------------------------- SELECT

    void Select(SelectStatement s, Frame f, TdsWriter w, bool inProc)
    {
        Translator tr = new(this, f);
        if (s.QueryExpression is QuerySpecification spec && spec.SelectElements.Count > 0 && spec.SelectElements.All(e => e is SelectSetVariable))
        {
            AssignSelect(s, spec, f, tr);
            return;
        }
        XmlForClause forXml = null;
        if (s.QueryExpression is QuerySpecification q && q.ForClause is XmlForClause xf) { forXml = xf; q.ForClause = null; }
        else if (s.QueryExpression is QuerySpecification q2 && q2.ForClause != null)
            throw new SqlError(102, "Incorrect syntax near 'FOR'. (The SQL Server stand-in supports FOR XML only.)");
        string sql = tr.Select(s, out List<OutCol> cols);
        if (s.Into != null) { SelectInto(s.Into, sql, cols, tr, w, inProc); return; }
        SendRows(sql, cols, tr, w, inProc, forXml);
    }

    void AssignSelect(SelectStatement s, QuerySpecification spec, Frame f, Translator tr)
    {
        List<SelectSetVariable> sets = spec.SelectElements.Cast<SelectSetVariable>().ToList();
        QuerySpecification copy = new()
        {
            FromClause = spec.FromClause, WhereClause = spec.WhereClause, GroupByClause = spec.GroupByClause,
            HavingClause = spec.HavingClause, OrderByClause = spec.OrderByClause, TopRowFilter = spec.TopRowFilter, UniqueRowFilter = spec.UniqueRowFilter,
        };
        foreach (SelectSetVariable sv in sets) copy.SelectElements.Add(new SelectScalarExpression { Expression = sv.Expression });
        string sql = tr.Query(copy, null, out List<OutCol> cols);
        FillSystemViews(tr);
        List<object[]> rows = Rows(sql, tr.Params, out _);
        rowCount = rows.Count;
        if (rows.Count == 0) return;
        object[] last = rows[^1];
        for (int i = 0; i < sets.Count; i++)
        {
            Variable v = f.Get(sets[i].Variable.Name);
            v.Value = Functions.ConvertTo(v.Type.ToString(), last[i], -1, cols[i].Type?.ToString()) ?? DBNull.Value;
        }
    }

    void SelectInto(SchemaObjectName into, string sql, List<OutCol> cols, Translator tr, TdsWriter w, bool inProc)
    {
        string name = into.BaseIdentifier.Value;
        bool isTemp = name.StartsWith('#');
        if ((isTemp ? TempTable(name) : Db.Table(name)) != null) throw new SqlError(2714, $"There is already an object named '{name}' in the database.");
        TableDef t = new() { Name = name, ObjectId = Db.NewObjectId(), Storage = isTemp ? name : null };
        // Every copied column is made nullable. SQL Server's SELECT INTO keeps NOT NULL from a
        // plain source column.
        foreach (OutCol c in cols)
            t.Columns.Add(new ColumnDef { Name = c.Name, TypeText = (c.Type ?? SqlType.NVarChar4000).ToString(), Nullable = true, Identity = c.Column?.Identity == true, Seed = c.Column?.Seed ?? 1, Increment = c.Column?.Increment ?? 1 });
        CreateStorage(t, isTemp);
        FillSystemViews(tr);
        int n = Sql($"INSERT INTO {(isTemp ? "temp." : "")}{Translator.Q(name)} SELECT * FROM ({sql})", tr.Params);
        rowCount = n;
        Done(w, inProc, TdsWriter.CmdInsert, n);
    }

    // ---------------------------------------------------------------- INSERT / UPDATE / DELETE

    string Target(TableReference target, Translator tr, out TableDef t)
    {
        if (target is not NamedTableReference n) throw new SqlError(102, "Incorrect syntax near the target of the statement. (The SQL Server stand-in needs a table name.)");
        Source src = new();
        string sql = tr.NamedTable(n.SchemaObject, src);
        t = src.Table;
        // Every view is refused as a target. SQL Server lets INSERT, UPDATE and DELETE go through
        // a view whose modified columns come from one base table.
        if (t == null || t.Storage != null && !t.Storage.StartsWith('#') || t.Kind != "U")
            throw new SqlError(4406, $"Update or insert of view or function '{n.SchemaObject.BaseIdentifier.Value}' failed because it contains a derived or constant field.");
        return sql;
    }

    static string ConvFor(ColumnDef c, string sql, SqlType srcType)
    {
        SqlType t = c.Type();
        if (t.IsDateLike || t.Kind is TypeKind.Bit or TypeKind.UniqueIdentifier || (t.IsInteger && srcType != null && srcType.IsString))
            return $"tsql_convert('{t}', {sql}, NULL, {(srcType == null ? "NULL" : Translator.Lit(srcType.ToString()))})";
        if (t.IsString && t.Length > 0 && t.Kind is not TypeKind.NText and not TypeKind.Text && srcType != null && srcType.IsString && (srcType.IsMax || srcType.Length > t.Length))
            return $"tsql_checklen({sql}, {t.Length}, {Translator.Lit(c.Name)})";
        return sql;
    }

    string DefaultSql(ColumnDef c, Frame f)
    {
        if (c.Default == null) return "NULL";
        TSql160Parser p = new(true);
        var frag = p.Parse(new StringReader("SELECT " + c.Default), out var errs);
        if (errs.Count > 0) throw new SqlError(102, $"Incorrect syntax in the default of column '{c.Name}'.");
        ScalarExpression e = ((SelectScalarExpression)((QuerySpecification)((SelectStatement)((TSqlScript)frag).Batches[0].Statements[0]).QueryExpression).SelectElements[0]).Expression;
        Translator tr = new(this, f);
        E x = tr.Expr(e, new NameScope());
        return ConvFor(c, x.Sql, x.Type);
    }

    void Insert(InsertStatement s, Frame f, TdsWriter w, bool inProc)
    {
        InsertSpecification spec = s.InsertSpecification;
        Translator tr = new(this, f);
        string target = Target(spec.Target, tr, out TableDef t);
        List<ColumnDef> cols = spec.Columns.Count > 0
            ? spec.Columns.Select(c => t.Column(c.MultiPartIdentifier.Identifiers[^1].Value) ?? throw new SqlError(207, $"Invalid column name '{c.MultiPartIdentifier.Identifiers[^1].Value}'.")).ToList()
            : t.Columns.Where(c => !c.Identity && c.Computed == null).ToList();
        foreach (ColumnDef c in cols)
        {
            if (c.Identity)
                throw new SqlError(544, $"Cannot insert explicit value for identity column in table '{t.Name}' when IDENTITY_INSERT is set to OFF.") { StatementOnly = true };
            if (c.Computed != null) throw new SqlError(271, $"The column \"{c.Name}\" cannot be modified because it is either a computed column or is the result of a UNION operator.");
        }
        List<ColumnDef> defaults = t.Columns.Where(c => !cols.Contains(c) && !c.Identity && c.Computed == null && c.Default != null).ToList();
        List<string> names = cols.Concat(defaults).Select(c => Translator.Q(c.Name)).ToList();
        string sql;
        switch (spec.InsertSource)
        {
            case ValuesInsertSource v when v.IsDefaultValues:
                sql = defaults.Count == 0 ? $"INSERT INTO {target} DEFAULT VALUES"
                    : $"INSERT INTO {target} ({string.Join(", ", names)}) VALUES ({string.Join(", ", defaults.Select(d => DefaultSql(d, f)))})";
                break;
            case ValuesInsertSource v:
                {
                    List<string> rows = new();
                    foreach (RowValue rv in v.RowValues)
                    {
                        if (rv.ColumnValues.Count != cols.Count)
                            throw new SqlError(rv.ColumnValues.Count > cols.Count ? 110 : 109, $"There are {(rv.ColumnValues.Count > cols.Count ? "more" : "fewer")} columns in the INSERT statement than values specified in the VALUES clause. The number of values in the VALUES clause must match the number of columns specified in the INSERT statement.");
                        List<string> vals = new();
                        for (int i = 0; i < cols.Count; i++)
                        {
                            if (rv.ColumnValues[i] is DefaultLiteral) { vals.Add(DefaultSql(cols[i], f)); continue; }
                            E e = tr.Expr(rv.ColumnValues[i], new NameScope());
                            vals.Add(ConvFor(cols[i], e.Sql, e.Type));
                        }
                        vals.AddRange(defaults.Select(d => DefaultSql(d, f)));
                        rows.Add("(" + string.Join(", ", vals) + ")");
                    }
                    sql = $"INSERT INTO {target} ({string.Join(", ", names)}) VALUES {string.Join(", ", rows)}";
                    break;
                }
            case SelectInsertSource si:
                {
                    string q = tr.Query(si.Select, null, out List<OutCol> qc);
                    if (qc.Count != cols.Count)
                        throw new SqlError(120, "The select list for the INSERT statement contains " + (qc.Count < cols.Count ? "fewer" : "more") + " items than the insert list. The number of SELECT values must match the number of INSERT columns.");
                    List<string> vals = new();
                    for (int i = 0; i < cols.Count; i++) vals.Add(ConvFor(cols[i], $"\"__s\".\"__i{i}\"", qc[i].Type));
                    vals.AddRange(defaults.Select(d => DefaultSql(d, f)));
                    string inner = $"SELECT * FROM ({q})";
                    sql = $"INSERT INTO {target} ({string.Join(", ", names)}) SELECT {string.Join(", ", vals)} FROM (SELECT {string.Join(", ", qc.Select((_, i) => $"column{i + 1} AS \"__i{i}\""))} FROM (VALUES({string.Join(", ", qc.Select(_ => "NULL"))})) WHERE 0 UNION ALL {inner}) AS \"__s\"";
                    break;
                }
            default: throw new SqlError(102, "Incorrect syntax near 'INSERT'. (The SQL Server stand-in does not support INSERT ... EXEC.)");
        }
        FillSystemViews(tr);
        if (fmtOnly) return;
        int n = Sql(sql, tr.Params);
        rowCount = n;
        ColumnDef ident = t.Columns.Find(c => c.Identity);
        if (ident != null && n > 0)
        {
            // The identity of this session's last inserted row, not the table's current one (another session may have inserted since)
            ScopeIdentity = Scalar($"SELECT {Translator.Q(ident.Name)} FROM {target} WHERE rowid = last_insert_rowid()", new()) ?? DBNull.Value;
            Sql($"INSERT OR REPLACE INTO __ident(tbl, cur) VALUES (@t, max(coalesce((SELECT cur FROM __ident WHERE tbl = @t), {ident.Seed - ident.Increment}), (SELECT max({Translator.Q(ident.Name)}) FROM {target})))", new() { ["@t"] = t.Name });
        }
        Done(w, inProc, TdsWriter.CmdInsert, n);
    }

    void Update(UpdateStatement s, Frame f, TdsWriter w, bool inProc)
    {
        UpdateSpecification spec = s.UpdateSpecification;
        Translator tr = new(this, f);
        NameScope sc = new();
        string targetName = (spec.Target as NamedTableReference)?.SchemaObject.BaseIdentifier.Value ?? throw new SqlError(102, "Incorrect syntax near 'UPDATE'.");
        string from = "";
        Source targetSrc;
        TableDef t;
        if (spec.FromClause != null)
        {
            from = string.Join(", ", spec.FromClause.TableReferences.Select(r => tr.TableRef(r, sc)));
            targetSrc = sc.Sources.Find(x => x.Alias.Equals(targetName, StringComparison.OrdinalIgnoreCase))
                ?? sc.Sources.Find(x => x.Table != null && x.Table.Name.Equals(targetName, StringComparison.OrdinalIgnoreCase));
            if (targetSrc == null)
            {
                Source src = new() { Alias = targetName };
                string tsql = tr.NamedTable(((NamedTableReference)spec.Target).SchemaObject, src);
                sc.Sources.Insert(0, src);
                from = $"{tsql} AS {Translator.Q(targetName)}, " + from;
                targetSrc = src;
            }
            t = targetSrc.Table;
        }
        else
        {
            Target(spec.Target, tr, out t);
            targetSrc = new Source { Alias = t.Name, Table = t };
            sc.Sources.Add(targetSrc);
        }
        if (t == null || t.Kind != "U") throw new SqlError(4406, $"Update or insert of view or function '{targetName}' failed because it contains a derived or constant field.");
        List<(ColumnDef col, E value)> sets = new();
        foreach (SetClause set in spec.SetClauses)
        {
            if (set is not AssignmentSetClause a || a.Column == null) throw new SqlError(102, "Incorrect syntax near 'SET'. (The SQL Server stand-in does not support this SET clause.)");
            ColumnDef c = t.Column(a.Column.MultiPartIdentifier.Identifiers[^1].Value) ?? throw new SqlError(207, $"Invalid column name '{a.Column.MultiPartIdentifier.Identifiers[^1].Value}'.");
            // Computed columns are not refused here as they are in Insert. SQL Server raises 271
            // when SET names a computed column.
            if (c.Identity) throw new SqlError(8102, $"Cannot update identity column '{c.Name}'.");
            E v = tr.Expr(a.NewValue, sc);
            if (a.AssignmentKind == AssignmentKind.AddEquals) v = new E($"tsql_add({Translator.Q(targetSrc.Alias)}.{Translator.Q(c.Name)}, {v.Sql})", c.Type());
            sets.Add((c, v));
        }
        string where = spec.WhereClause?.SearchCondition != null ? " WHERE " + tr.Bool(spec.WhereClause.SearchCondition, sc) : "";
        string top = spec.TopRowFilter != null ? " LIMIT " + tr.Expr(spec.TopRowFilter.Expression, sc).Sql : "";
        string q = Translator.Q(t.SqliteName), tq = (t.Storage != null ? "temp." : "") + q;
        string sql;
        if (spec.FromClause == null && top == "")
            sql = $"UPDATE {tq} AS {Translator.Q(targetSrc.Alias)} SET {string.Join(", ", sets.Select(x => Translator.Q(x.col.Name) + " = " + ConvFor(x.col, x.value.Sql, x.value.Type)))}{where}";
        else
        {
            if (from == "") from = $"{tq} AS {Translator.Q(targetSrc.Alias)}";
            string sub = $"SELECT {Translator.Q(targetSrc.Alias)}.rowid AS \"__rid\"{string.Concat(sets.Select((x, i) => $", {x.value.Sql} AS \"__v{i}\""))} FROM {from}{where}{top}";
            sql = $"UPDATE {tq} SET {string.Join(", ", sets.Select((x, i) => Translator.Q(x.col.Name) + " = " + ConvFor(x.col, $"\"__u\".\"__v{i}\"", x.value.Type)))} FROM ({sub}) AS \"__u\" WHERE {tq}.rowid = \"__u\".\"__rid\"";
        }
        FillSystemViews(tr);
        if (fmtOnly) return;
        int n = Sql(sql, tr.Params);
        rowCount = n;
        Done(w, inProc, TdsWriter.CmdUpdate, n);
    }

    void Delete(DeleteStatement s, Frame f, TdsWriter w, bool inProc)
    {
        DeleteSpecification spec = s.DeleteSpecification;
        Translator tr = new(this, f);
        NameScope sc = new();
        string targetName = (spec.Target as NamedTableReference)?.SchemaObject.BaseIdentifier.Value ?? throw new SqlError(102, "Incorrect syntax near 'DELETE'.");
        string sql;
        TableDef t;
        string where;
        if (spec.FromClause != null)
        {
            string from = string.Join(", ", spec.FromClause.TableReferences.Select(r => tr.TableRef(r, sc)));
            Source src = sc.Sources.Find(x => x.Alias.Equals(targetName, StringComparison.OrdinalIgnoreCase))
                ?? sc.Sources.Find(x => x.Table != null && x.Table.Name.Equals(targetName, StringComparison.OrdinalIgnoreCase))
                ?? throw new SqlError(208, $"Invalid object name '{targetName}'.");
            t = src.Table;
            where = spec.WhereClause?.SearchCondition != null ? " WHERE " + tr.Bool(spec.WhereClause.SearchCondition, sc) : "";
            string top = spec.TopRowFilter != null ? " LIMIT " + tr.Expr(spec.TopRowFilter.Expression, sc).Sql : "";
            sql = $"DELETE FROM {(t.Storage != null ? "temp." : "")}{Translator.Q(t.SqliteName)} WHERE rowid IN (SELECT {Translator.Q(src.Alias)}.rowid FROM {from}{where}{top})";
        }
        else
        {
            string target = Target(spec.Target, tr, out t);
            sc.Sources.Add(new Source { Alias = t.Name, Table = t });
            where = spec.WhereClause?.SearchCondition != null ? " WHERE " + tr.Bool(spec.WhereClause.SearchCondition, sc) : "";
            sql = spec.TopRowFilter != null
                ? $"DELETE FROM {target} WHERE rowid IN (SELECT rowid FROM {target} AS {Translator.Q(t.Name)}{where} LIMIT {tr.Expr(spec.TopRowFilter.Expression, sc).Sql})"
                : $"DELETE FROM {target}{where}";
        }
        // Any view gives 4405 here. SQL Server deletes through a view over a single base table.
        if (t == null || t.Kind != "U") throw new SqlError(4405, $"View or function '{targetName}' is not updatable.");
        FillSystemViews(tr);
        if (fmtOnly) return;
        int n = Sql(sql, tr.Params);
        rowCount = n;
        Done(w, inProc, TdsWriter.CmdDelete, n);
    }
}
