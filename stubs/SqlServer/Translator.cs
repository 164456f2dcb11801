// Stand-in for SQL Server (written for this project's tests, not Microsoft's code).
// Translator: turns T-SQL queries and expressions (parsed by ScriptDom) into SQLite SQL, resolving names against the
// catalogue so that each result column keeps its SQL Server type, base table, key and identity.
using System.Globalization;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

public sealed class OutCol
{
    public string Name = "";
    public SqlType Type;
    public bool Nullable = true;
    public TableDef Table;
    public ColumnDef Column;
}

sealed class Source
{
    public string Alias = "";
    public TableDef Table;
    public List<OutCol> Cols;
    public bool OuterNullable;

    public IEnumerable<OutCol> Columns => Cols ?? Table.Columns.Select(c => new OutCol
    {
        Name = c.Name, Type = c.Type(), Nullable = c.Nullable || OuterNullable, Table = Table.Kind == "U" && Table.Storage == null ? Table : null, Column = c,
    });
}

sealed class NameScope
{
    public List<Source> Sources = new();
    public NameScope Outer;
    public List<OutCol> Output;
}

readonly record struct E(string Sql, SqlType Type, OutCol Origin = null);

sealed class Translator
{
    readonly Session s;
    readonly Frame frame;
    public readonly Dictionary<string, object> Params = new();
    public readonly HashSet<string> SysViews = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, List<OutCol>> ctes = new(StringComparer.OrdinalIgnoreCase);
    int pn;

    public Translator(Session s, Frame frame) { this.s = s; this.frame = frame; }

    public static string Q(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";
    public static string Lit(string v) => "'" + v.Replace("'", "''") + "'";
    public string Param(object storageValue) { string n = "@p" + (++pn); Params[n] = storageValue ?? DBNull.Value; return n; }

    static SqlError Unsupported(TSqlFragment f, string what = null)
        => new(102, $"Incorrect syntax near '{(f.FirstTokenIndex >= 0 && f.ScriptTokenStream != null ? f.ScriptTokenStream[f.FirstTokenIndex].Text : what)}'. (The SQL Server stand-in does not support {what ?? f.GetType().Name}.)");

    // ---------------------------------------------------------------- queries

    public string Select(SelectStatement st, out List<OutCol> cols)
    {
        string with = Ctes(st.WithCtesAndXmlNamespaces);
        return with + Query(st.QueryExpression, null, out cols);
    }

    string Ctes(WithCtesAndXmlNamespaces w)
    {
        if (w == null || w.CommonTableExpressions.Count == 0) return "";
        StringBuilder sb = new("WITH RECURSIVE ");
        bool first = true;
        foreach (CommonTableExpression cte in w.CommonTableExpressions)
        {
            string name = cte.ExpressionName.Value;
            QueryExpression anchor = cte.QueryExpression;
            while (anchor is BinaryQueryExpression b) anchor = b.FirstQueryExpression;
            Query(anchor, null, out List<OutCol> acols);
            Rename(acols, cte.Columns);
            ctes[name] = acols;
            string sql = Query(cte.QueryExpression, null, out List<OutCol> cols);
            Rename(cols, cte.Columns);
            ctes[name] = cols;
            sb.Append(first ? "" : ", ").Append(Q(name)).Append('(').Append(string.Join(", ", cols.Select(c => Q(c.Name)))).Append(") AS (").Append(sql).Append(')');
            first = false;
        }
        return sb.Append(' ').ToString();
    }

    static void Rename(List<OutCol> cols, IList<Identifier> names)
    {
        for (int i = 0; i < names.Count && i < cols.Count; i++) cols[i].Name = names[i].Value;
    }

    public string Query(QueryExpression q, NameScope outer, out List<OutCol> cols)
    {
        switch (q)
        {
            case QuerySpecification spec: return Spec(spec, outer, out cols);
            case QueryParenthesisExpression p: return Query(p.QueryExpression, outer, out cols);
            case BinaryQueryExpression b:
                {
                    string l = Query(b.FirstQueryExpression, outer, out cols);
                    string r = Query(b.SecondQueryExpression, outer, out List<OutCol> rcols);
                    if (rcols.Count != cols.Count) throw new SqlError(205, "All queries combined using a UNION, INTERSECT or EXCEPT operator must have an equal number of expressions in their target lists.");
                    for (int i = 0; i < cols.Count; i++)
                        cols[i] = new OutCol { Name = cols[i].Name, Type = SqlType.Higher(cols[i].Type, rcols[i].Type), Nullable = true };
                    string op = b.BinaryQueryExpressionType switch
                    {
                        BinaryQueryExpressionType.Union => b.All ? "UNION ALL" : "UNION",
                        BinaryQueryExpressionType.Except => "EXCEPT",
                        _ => "INTERSECT",
                    };
                    string sql = $"SELECT * FROM ({l}) {op} SELECT * FROM ({r})";
                    if (b.OrderByClause != null)
                    {
                        NameScope sc = new() { Outer = outer, Output = cols };
                        sql = $"SELECT * FROM ({sql}) " + OrderBy(b.OrderByClause, sc, cols);
                    }
                    return sql;
                }
        }
        throw Unsupported(q);
    }

    string Spec(QuerySpecification q, NameScope outer, out List<OutCol> cols)
    {
        NameScope sc = new() { Outer = outer };
        StringBuilder sb = new("SELECT ");
        if (q.UniqueRowFilter == UniqueRowFilter.Distinct) sb.Append("DISTINCT ");
        string from = q.FromClause == null ? "" : " FROM " + string.Join(", ", q.FromClause.TableReferences.Select(t => TableRef(t, sc)));
        cols = new();
        List<string> items = new();
        foreach (SelectElement el in q.SelectElements)
        {
            switch (el)
            {
                case SelectStarExpression star:
                    {
                        string qual = star.Qualifier?.Identifiers.Last().Value;
                        bool any = false;
                        foreach (Source src in sc.Sources)
                        {
                            // A star qualifier also matches a source's table name when that source
                            // has an alias, whereas SQL Server rejects the table name once an
                            // alias is given and raises error 4104.
                            if (qual != null && !src.Alias.Equals(qual, StringComparison.OrdinalIgnoreCase) && !(src.Table?.Name.Equals(qual, StringComparison.OrdinalIgnoreCase) ?? false)) continue;
                            foreach (OutCol c in src.Columns)
                            {
                                items.Add($"{Q(src.Alias)}.{Q(c.Name)}");
                                cols.Add(c);
                                any = true;
                            }
                        }
                        if (!any && qual != null) throw new SqlError(4104, $"The multi-part identifier \"{qual}\" could not be bound.");
                        if (!any) throw new SqlError(263, "Must specify table to select from.");
                        break;
                    }
                case SelectScalarExpression sse:
                    {
                        E e = Expr(sse.Expression, sc);
                        string name = sse.ColumnName?.Value ?? e.Origin?.Name ?? (sse.Expression is ColumnReferenceExpression cr ? cr.MultiPartIdentifier.Identifiers.Last().Value : "");
                        OutCol oc = e.Origin != null
                            ? new OutCol { Name = name, Type = e.Origin.Type, Nullable = e.Origin.Nullable, Table = e.Origin.Table, Column = e.Origin.Column }
                            : new OutCol { Name = name, Type = e.Type };
                        items.Add(e.Sql + " AS " + Q(name == "" ? "__c" + cols.Count : name));
                        cols.Add(oc);
                        break;
                    }
                case SelectSetVariable:
                    throw new SqlError(141, "A SELECT statement that assigns a value to a variable must not be combined with data-retrieval operations.");
                default: throw Unsupported(el);
            }
        }
        sc.Output = cols;
        sb.Append(string.Join(", ", items)).Append(from);
        if (q.WhereClause != null) sb.Append(" WHERE ").Append(Bool(q.WhereClause.SearchCondition, sc));
        if (q.GroupByClause != null)
            sb.Append(" GROUP BY ").Append(string.Join(", ", q.GroupByClause.GroupingSpecifications.Select(g =>
                g is ExpressionGroupingSpecification eg ? Expr(eg.Expression, sc).Sql : throw Unsupported(g))));
        if (q.HavingClause != null) sb.Append(" HAVING ").Append(Bool(q.HavingClause.SearchCondition, sc));
        if (q.OrderByClause != null) sb.Append(' ').Append(OrderBy(q.OrderByClause, sc, cols));
        // TOP with PERCENT adds no limit at all, and WITH TIES is not read, whereas SQL Server
        // returns the stated percentage of rows and also returns rows that tie with the last one.
        if (q.TopRowFilter != null && !q.TopRowFilter.Percent) sb.Append(" LIMIT ").Append(Expr(q.TopRowFilter.Expression, sc).Sql);
        else if (q.OffsetClause != null)
            sb.Append(" LIMIT ").Append(q.OffsetClause.FetchExpression != null ? Expr(q.OffsetClause.FetchExpression, sc).Sql : "-1")
              .Append(" OFFSET ").Append(Expr(q.OffsetClause.OffsetExpression, sc).Sql);
        if (q.ForClause != null) throw new SqlError(102, "FOR XML is only supported on the outermost SELECT or in a scalar subquery.");
        return sb.ToString();
    }

    string OrderBy(OrderByClause ob, NameScope sc, List<OutCol> cols)
    {
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        return "ORDER BY " + string.Join(", ", ob.OrderByElements.Select(o =>
        {
            string e;
            if (o.Expression is ColumnReferenceExpression cr && cr.MultiPartIdentifier?.Count == 1
                && cols.Exists(c => c.Name.Equals(cr.MultiPartIdentifier[0].Value, StringComparison.OrdinalIgnoreCase))
                && TryColumn(cr.MultiPartIdentifier.Identifiers, sc, out _, false) == null)
                e = Q(cr.MultiPartIdentifier[0].Value);
            else e = Expr(o.Expression, sc).Sql;
            if (!seen.Add(e))
                throw new SqlError(169, "A column has been specified more than once in the order by list. Columns in the order by list must be unique.");
            return e + (o.SortOrder == SortOrder.Descending ? " DESC" : "");
        }));
    }

    public string TableRef(TableReference t, NameScope sc)
    {
        switch (t)
        {
            case NamedTableReference n:
                {
                    string alias = n.Alias?.Value ?? n.SchemaObject.BaseIdentifier.Value;
                    Source src = new() { Alias = alias };
                    string sql = NamedTable(n.SchemaObject, src);
                    sc.Sources.Add(src);
                    return $"{sql} AS {Q(alias)}";
                }
            case QueryDerivedTable d:
                {
                    string sql = Query(d.QueryExpression, sc.Outer, out List<OutCol> cols);
                    Rename(cols, d.Columns);
                    string alias = d.Alias?.Value ?? "__d" + sc.Sources.Count;
                    sc.Sources.Add(new Source { Alias = alias, Cols = cols });
                    return $"({sql}) AS {Q(alias)}";
                }
            case InlineDerivedTable v:
                {
                    List<OutCol> cols = new();
                    List<string> rows = new();
                    foreach (RowValue rv in v.RowValues)
                    {
                        List<E> vals = rv.ColumnValues.Select(x => Expr(x, sc)).ToList();
                        if (cols.Count == 0) for (int i = 0; i < vals.Count; i++) cols.Add(new OutCol { Name = i < v.Columns.Count ? v.Columns[i].Value : "column" + (i + 1), Type = vals[i].Type });
                        rows.Add("SELECT " + string.Join(", ", vals.Select((x, i) => x.Sql + " AS " + Q(cols[i].Name))));
                    }
                    string alias = v.Alias?.Value ?? "__v";
                    sc.Sources.Add(new Source { Alias = alias, Cols = cols });
                    return $"({string.Join(" UNION ALL ", rows)}) AS {Q(alias)}";
                }
            case QualifiedJoin j:
                {
                    int before = sc.Sources.Count;
                    string l = TableRef(j.FirstTableReference, sc);
                    int mid = sc.Sources.Count;
                    string r = TableRef(j.SecondTableReference, sc);
                    if (j.QualifiedJoinType is QualifiedJoinType.LeftOuter or QualifiedJoinType.FullOuter)
                        for (int i = mid; i < sc.Sources.Count; i++) sc.Sources[i].OuterNullable = true;
                    if (j.QualifiedJoinType is QualifiedJoinType.RightOuter or QualifiedJoinType.FullOuter)
                        for (int i = before; i < mid; i++) sc.Sources[i].OuterNullable = true;
                    string kind = j.QualifiedJoinType switch
                    {
                        QualifiedJoinType.Inner => "INNER JOIN", QualifiedJoinType.LeftOuter => "LEFT JOIN",
                        QualifiedJoinType.RightOuter => "RIGHT JOIN", _ => "FULL JOIN",
                    };
                    return $"{l} {kind} {r} ON {Bool(j.SearchCondition, sc)}";
                }
            case UnqualifiedJoin u:
                {
                    string l = TableRef(u.FirstTableReference, sc);
                    if (u.UnqualifiedJoinType != UnqualifiedJoinType.CrossJoin) throw Unsupported(u, "APPLY");
                    return $"{l} CROSS JOIN {TableRef(u.SecondTableReference, sc)}";
                }
            case JoinParenthesisTableReference p: return "(" + TableRef(p.Join, sc) + ")";
        }
        throw Unsupported(t);
    }

    /// <summary>Resolves a table name: CTE, temp table, system view or catalogue table; returns the SQLite name.</summary>
    public string NamedTable(SchemaObjectName name, Source src)
    {
        string baseName = name.BaseIdentifier.Value;
        string schema = name.SchemaIdentifier?.Value;
        if (name.DatabaseIdentifier != null && !name.DatabaseIdentifier.Value.Equals(s.DatabaseName, StringComparison.OrdinalIgnoreCase)
            && SystemViews.Find(schema, baseName) == null)
            throw new SqlError(208, $"Invalid object name '{Dotted(name)}'.");
        if (schema == null && ctes.TryGetValue(baseName, out List<OutCol> cteCols))
        {
            src.Cols = cteCols.Select(c => new OutCol { Name = c.Name, Type = c.Type, Nullable = c.Nullable, Table = c.Table, Column = c.Column }).ToList();
            return Q(baseName);
        }
        TableDef sys = SystemViews.Find(schema, baseName);
        if (sys != null)
        {
            SysViews.Add(sys.Name);
            src.Table = sys;
            return "temp." + Q(sys.Storage);
        }
        if (baseName.StartsWith('#'))
        {
            src.Table = s.TempTable(baseName) ?? throw new SqlError(208, $"Invalid object name '{baseName}'.");
            return "temp." + Q(baseName);
        }
        src.Table = s.Db.Table(baseName) ?? throw new SqlError(208, $"Invalid object name '{Dotted(name)}'.");
        return Q(src.Table.Name);
    }

    public static string Dotted(SchemaObjectName n) => string.Join(".", n.Identifiers.Select(i => i.Value));

    // ---------------------------------------------------------------- names

    /// <summary>Finds a column in scope; null result with error text when not found.</summary>
    string TryColumn(IList<Identifier> ids, NameScope sc, out E e, bool throwAmbiguous = true)
    {
        string col = ids[^1].Value;
        string qual = ids.Count >= 2 ? ids[^2].Value : null;
        for (NameScope cur = sc; cur != null; cur = cur.Outer)
        {
            Source found = null; OutCol oc = null;
            foreach (Source src in cur.Sources)
            {
                if (qual != null && !src.Alias.Equals(qual, StringComparison.OrdinalIgnoreCase)
                    && !(src.Table != null && src.Alias.Equals(src.Table.Name, StringComparison.OrdinalIgnoreCase) && src.Table.Name.Equals(qual, StringComparison.OrdinalIgnoreCase)))
                    continue;
                OutCol c = src.Columns.FirstOrDefault(x => x.Name.Equals(col, StringComparison.OrdinalIgnoreCase));
                if (c == null) continue;
                if (found != null && throwAmbiguous) throw new SqlError(209, $"Ambiguous column name '{col}'.");
                found = src; oc = c;
            }
            if (found != null)
            {
                e = new E($"{Q(found.Alias)}.{Q(oc.Name)}", oc.Type, oc);
                return null;
            }
        }
        e = default;
        return qual != null && !sc.Sources.Exists(x => x.Alias.Equals(qual, StringComparison.OrdinalIgnoreCase))
            ? $"The multi-part identifier \"{string.Join(".", ids.Select(i => i.Value))}\" could not be bound."
            : $"Invalid column name '{col}'.";
    }

    E Column(IList<Identifier> ids, NameScope sc)
    {
        string err = TryColumn(ids, sc, out E e);
        if (err == null) return e;
        if (sc.Output != null && ids.Count == 1 && sc.Output.Exists(c => c.Name.Equals(ids[0].Value, StringComparison.OrdinalIgnoreCase)))
            return new E(Q(ids[0].Value), null);
        throw new SqlError(err.StartsWith("The multi") ? 4104 : 207, err);
    }

    // ---------------------------------------------------------------- boolean expressions

    public string Bool(BooleanExpression b, NameScope sc)
    {
        switch (b)
        {
            case BooleanBinaryExpression bb:
                return $"({Bool(bb.FirstExpression, sc)} {(bb.BinaryExpressionType == BooleanBinaryExpressionType.And ? "AND" : "OR")} {Bool(bb.SecondExpression, sc)})";
            case BooleanNotExpression n: return $"(NOT {Bool(n.Expression, sc)})";
            case BooleanParenthesisExpression p: return "(" + Bool(p.Expression, sc) + ")";
            case BooleanIsNullExpression isn: return $"({Expr(isn.Expression, sc).Sql} IS {(isn.IsNot ? "NOT " : "")}NULL)";
            case BooleanComparisonExpression c:
                {
                    E l = Expr(c.FirstExpression, sc), r = Expr(c.SecondExpression, sc);
                    Harmonize(ref l, ref r);
                    string op = c.ComparisonType switch
                    {
                        BooleanComparisonType.Equals => "=", BooleanComparisonType.GreaterThan => ">", BooleanComparisonType.LessThan => "<",
                        BooleanComparisonType.GreaterThanOrEqualTo or BooleanComparisonType.NotLessThan => ">=",
                        BooleanComparisonType.LessThanOrEqualTo or BooleanComparisonType.NotGreaterThan => "<=",
                        _ => "<>",
                    };
                    return $"({l.Sql} {op} {r.Sql})";
                }
            case LikePredicate lk:
                {
                    string esc = lk.EscapeExpression != null ? " ESCAPE " + Expr(lk.EscapeExpression, sc).Sql : "";
                    // The pattern is passed unchanged to SQLite's LIKE, which has no bracket
                    // character classes, so a pattern such as [a-c] only matches literally,
                    // whereas SQL Server treats brackets as a character range or set.
                    return $"({Expr(lk.FirstExpression, sc).Sql} {(lk.NotDefined ? "NOT " : "")}LIKE {Expr(lk.SecondExpression, sc).Sql}{esc})";
                }
            case InPredicate ip:
                {
                    E l = Expr(ip.Expression, sc);
                    string list = ip.Subquery != null
                        ? Query(ip.Subquery.QueryExpression, sc, out _)
                        : string.Join(", ", ip.Values.Select(v => { E r = Expr(v, sc); Harmonize(ref l, ref r); return r.Sql; }));
                    return $"({l.Sql} {(ip.NotDefined ? "NOT " : "")}IN ({list}))";
                }
            case ExistsPredicate ex: return $"EXISTS ({Query(ex.Subquery.QueryExpression, sc, out _)})";
            case BooleanTernaryExpression t:
                {
                    E a = Expr(t.FirstExpression, sc), lo = Expr(t.SecondExpression, sc), hi = Expr(t.ThirdExpression, sc);
                    Harmonize(ref a, ref lo); Harmonize(ref a, ref hi);
                    return $"({a.Sql} {(t.TernaryExpressionType == BooleanTernaryExpressionType.NotBetween ? "NOT " : "")}BETWEEN {lo.Sql} AND {hi.Sql})";
                }
        }
        throw Unsupported(b);
    }

    /// <summary>Comparing a date (or guid, bit) column with a string: convert the string the way SQL Server would.</summary>
    static void Harmonize(ref E l, ref E r)
    {
        if (l.Type != null && r.Type != null)
        {
            if ((l.Type.IsDateLike || l.Type.Kind is TypeKind.UniqueIdentifier or TypeKind.Bit) && r.Type.IsString) r = Conv(r, l.Type);
            else if ((r.Type.IsDateLike || r.Type.Kind is TypeKind.UniqueIdentifier or TypeKind.Bit) && l.Type.IsString) l = Conv(l, r.Type);
        }
    }

    static E Conv(E e, SqlType to) => new($"tsql_convert('{to}', {e.Sql}, NULL, '{e.Type}')", to);

    // ---------------------------------------------------------------- scalar expressions

    public E Expr(ScalarExpression x, NameScope sc)
    {
        switch (x)
        {
            case null: return new E("NULL", null);
            case ColumnReferenceExpression cr:
                if (cr.ColumnType == ColumnType.Wildcard) return new E("*", null);
                if (cr.MultiPartIdentifier == null) throw Unsupported(cr);
                return Column(cr.MultiPartIdentifier.Identifiers, sc);
            case IntegerLiteral i:
                {
                    long v = long.Parse(i.Value, CultureInfo.InvariantCulture);
                    return new E(i.Value, v is >= int.MinValue and <= int.MaxValue ? SqlType.Int : new SqlType(TypeKind.Numeric, 0, (byte)Math.Min(38, i.Value.Length), 0));
                }
            case NumericLiteral nl:
                {
                    string v = nl.Value;
                    int dot = v.IndexOf('.');
                    byte scale = (byte)(dot < 0 ? 0 : v.Length - dot - 1);
                    byte prec = (byte)Math.Max(scale, v.Replace(".", "").TrimStart('0').Length);
                    return new E(v.StartsWith('.') ? "0" + v : v, new SqlType(TypeKind.Numeric, 0, Math.Max((byte)1, prec), scale));
                }
            case RealLiteral rl: return new E(rl.Value, SqlType.Float);
            case MoneyLiteral ml: return new E(ml.Value.TrimStart('$'), new SqlType(TypeKind.Money));
            case StringLiteral sl: return new E(Lit(sl.Value), new SqlType(sl.IsNational ? TypeKind.NVarChar : TypeKind.VarChar, Math.Max(1, sl.Value.Length)));
            case NullLiteral: return new E("NULL", null);
            case BinaryLiteral bl: return new E("X'" + bl.Value[2..] + (bl.Value.Length % 2 == 1 ? "0" : "") + "'", new SqlType(TypeKind.VarBinary, Math.Max(1, (bl.Value.Length - 2) / 2)));
            case DefaultLiteral: throw new SqlError(102, "Incorrect syntax near the keyword 'DEFAULT'.");
            case VariableReference vr:
                {
                    Variable v = frame.Get(vr.Name);
                    return new E(Param(v.Value), v.Type);
                }
            case ParenthesisExpression p: { E e = Expr(p.Expression, sc); return new E("(" + e.Sql + ")", e.Type, e.Origin); }
            case UnaryExpression u:
                {
                    E e = Expr(u.Expression, sc);
                    return new E((u.UnaryExpressionType switch { UnaryExpressionType.Negative => "-", UnaryExpressionType.BitwiseNot => "~", _ => "+" }) + e.Sql, e.Type);
                }
            case BinaryExpression b: return Binary(b, sc);
            case ScalarSubquery sq: return Subquery(sq, sc);
            case CastCall c: return Cast(Expr(c.Parameter, sc), DataType(c.DataType), null);
            case ConvertCall c: return Cast(Expr(c.Parameter, sc), DataType(c.DataType), c.Style == null ? null : Expr(c.Style, sc).Sql);
            case TryCastCall c: return Cast(Expr(c.Parameter, sc), DataType(c.DataType), null);
            case TryConvertCall c: return Cast(Expr(c.Parameter, sc), DataType(c.DataType), c.Style == null ? null : Expr(c.Style, sc).Sql);
            case IIfCall iif:
                {
                    E t = Expr(iif.ThenExpression, sc), f = Expr(iif.ElseExpression, sc);
                    return new E($"(CASE WHEN {Bool(iif.Predicate, sc)} THEN {t.Sql} ELSE {f.Sql} END)", SqlType.Higher(t.Type, f.Type));
                }
            case SearchedCaseExpression searchedCase:
                {
                    StringBuilder sb = new("(CASE");
                    SqlType type = null;
                    foreach (SearchedWhenClause w in searchedCase.WhenClauses)
                    {
                        E t = Expr(w.ThenExpression, sc); type = SqlType.Higher(type, t.Type);
                        sb.Append(" WHEN ").Append(Bool(w.WhenExpression, sc)).Append(" THEN ").Append(t.Sql);
                    }
                    if (searchedCase.ElseExpression != null) { E el = Expr(searchedCase.ElseExpression, sc); type = SqlType.Higher(type, el.Type); sb.Append(" ELSE ").Append(el.Sql); }
                    return new E(sb.Append(" END)").ToString(), type);
                }
            case SimpleCaseExpression simpleCase:
                {
                    E input = Expr(simpleCase.InputExpression, sc);
                    StringBuilder sb = new("(CASE " + input.Sql);
                    SqlType type = null;
                    foreach (SimpleWhenClause w in simpleCase.WhenClauses)
                    {
                        E t = Expr(w.ThenExpression, sc); type = SqlType.Higher(type, t.Type);
                        sb.Append(" WHEN ").Append(Expr(w.WhenExpression, sc).Sql).Append(" THEN ").Append(t.Sql);
                    }
                    if (simpleCase.ElseExpression != null) { E el = Expr(simpleCase.ElseExpression, sc); type = SqlType.Higher(type, el.Type); sb.Append(" ELSE ").Append(el.Sql); }
                    return new E(sb.Append(" END)").ToString(), type);
                }
            case CoalesceExpression co:
                {
                    List<E> es = co.Expressions.Select(e => Expr(e, sc)).ToList();
                    return new E("coalesce(" + string.Join(", ", es.Select(e => e.Sql)) + ")", es.Select(e => e.Type).Aggregate((SqlType)null, SqlType.Higher));
                }
            case NullIfExpression ni:
                {
                    E a = Expr(ni.FirstExpression, sc), b = Expr(ni.SecondExpression, sc);
                    return new E($"nullif({a.Sql}, {b.Sql})", a.Type);
                }
            case ParameterlessCall pc:
                return pc.ParameterlessCallType switch
                {
                    ParameterlessCallType.CurrentTimestamp => new E("tsql_getdate('datetime')", SqlType.DateTime),
                    ParameterlessCallType.SystemUser => new E("tsql_suser()", SqlType.SysName),
                    _ => new E("tsql_user()", SqlType.SysName),
                };
            case LeftFunctionCall lf: return new E($"tsql_left({Expr(lf.Parameters[0], sc).Sql}, {Expr(lf.Parameters[1], sc).Sql})", StringOf(Expr(lf.Parameters[0], sc).Type));
            case RightFunctionCall rf: return new E($"tsql_right({Expr(rf.Parameters[0], sc).Sql}, {Expr(rf.Parameters[1], sc).Sql})", StringOf(Expr(rf.Parameters[0], sc).Type));
            case FunctionCall fc: return Function(fc, sc);
        }
        throw Unsupported(x);
    }

    static SqlType StringOf(SqlType t) => t != null && t.IsString ? new SqlType(t.Kind is TypeKind.NText or TypeKind.NChar or TypeKind.NVarChar or TypeKind.Xml ? TypeKind.NVarChar : TypeKind.VarChar, t.Length) : SqlType.NVarChar4000;

    E Binary(BinaryExpression b, NameScope sc)
    {
        E l = Expr(b.FirstExpression, sc), r = Expr(b.SecondExpression, sc);
        SqlType t = SqlType.Higher(l.Type, r.Type);
        switch (b.BinaryExpressionType)
        {
            case BinaryExpressionType.Add:
                if (l.Type != null && r.Type != null && l.Type.IsString && r.Type.IsString)
                    return new E($"({l.Sql} || {r.Sql})", new SqlType(l.Type.Kind is TypeKind.VarChar or TypeKind.Char && r.Type.Kind is TypeKind.VarChar or TypeKind.Char ? TypeKind.VarChar : TypeKind.NVarChar,
                        l.Type.IsMax || r.Type.IsMax || l.Type.Length + r.Type.Length > 4000 ? -1 : l.Type.Length + r.Type.Length));
                if (l.Type != null && r.Type != null && l.Type.IsNumeric && r.Type.IsNumeric)
                    return new E($"({l.Sql} + {r.Sql})", t);
                if (l.Type != null && l.Type.IsDateLike && r.Type != null && r.Type.IsNumeric)
                    return new E($"tsql_dateadd('day', {r.Sql}, {l.Sql})", l.Type);
                return new E($"tsql_add({l.Sql}, {r.Sql})", t == null || t.IsString ? (l.Type?.IsString == true || r.Type?.IsString == true ? SqlType.NVarChar4000 : t) : t);
            case BinaryExpressionType.Subtract:
                if (l.Type != null && l.Type.IsDateLike && r.Type != null && r.Type.IsNumeric)
                    return new E($"tsql_dateadd('day', -({r.Sql}), {l.Sql})", l.Type);
                return new E($"({l.Sql} - {r.Sql})", t);
            case BinaryExpressionType.Multiply: return new E($"({l.Sql} * {r.Sql})", t);
            case BinaryExpressionType.Divide:
                // Decimal, numeric or money divided by an integer is computed in floating point
                // and typed decimal(38,6) whatever the operands are, whereas SQL Server divides
                // exactly and derives the precision and scale from both operands.
                if (l.Type?.Kind is TypeKind.Decimal or TypeKind.Numeric or TypeKind.Money && (r.Type?.IsInteger ?? false))
                    return new E($"(CAST({l.Sql} AS REAL) / {r.Sql})", new SqlType(TypeKind.Decimal, 0, 38, 6));
                return new E($"({l.Sql} / {r.Sql})", t);
            case BinaryExpressionType.Modulo: return new E($"({l.Sql} % {r.Sql})", t);
            case BinaryExpressionType.BitwiseAnd: return new E($"({l.Sql} & {r.Sql})", t);
            case BinaryExpressionType.BitwiseOr: return new E($"({l.Sql} | {r.Sql})", t);
            default: return new E($"(({l.Sql} | {r.Sql}) - ({l.Sql} & {r.Sql}))", t);
        }
    }

    E Cast(E e, SqlType to, string style)
        => new($"tsql_convert('{to}', {e.Sql}, {style ?? "NULL"}, {(e.Type == null ? "NULL" : Lit(e.Type.ToString()))})", to);

    public static SqlType DataType(DataTypeReference d)
    {
        switch (d)
        {
            case XmlDataTypeReference: return SqlType.Xml;
            case SqlDataTypeReference sd:
                {
                    string name = sd.SqlDataTypeOption.ToString();
                    if (sd.Parameters.Count > 0)
                        name += "(" + string.Join(",", sd.Parameters.Select(p => p is MaxLiteral ? "max" : p.Value)) + ")";
                    return SqlType.Parse(name) ?? throw new SqlError(2715, $"Column, parameter, or variable: Cannot find data type {name}.");
                }
            case UserDataTypeReference ud:
                {
                    string name = ud.Name.BaseIdentifier.Value;
                    if (ud.Parameters.Count > 0) name += "(" + string.Join(",", ud.Parameters.Select(p => p is MaxLiteral ? "max" : p.Value)) + ")";
                    return SqlType.Parse(name) ?? throw new SqlError(2715, $"Column, parameter, or variable #1: Cannot find data type {ud.Name.BaseIdentifier.Value}.");
                }
        }
        throw new SqlError(2715, "Cannot find data type.");
    }

    E Subquery(ScalarSubquery sq, NameScope sc)
    {
        QueryExpression q = sq.QueryExpression;
        if (q is QuerySpecification spec && spec.ForClause is XmlForClause xf)
            return new E(ForXmlSubquery(spec, xf, sc), SqlType.NVarCharMax);
        string sql = Query(q, sc, out List<OutCol> cols);
        if (cols.Count != 1) throw new SqlError(116, "Only one expression can be specified in the select list when the subquery is not introduced with EXISTS.");
        return new E("(" + sql + ")", cols[0].Type);
    }

    /// <summary>(SELECT ... FOR XML PATH('')) as a scalar: the rows' XML joined, the classic string aggregation.</summary>
    string ForXmlSubquery(QuerySpecification spec, XmlForClause xf, NameScope sc)
    {
        string element = "row";
        bool raw = false;
        foreach (XmlForClauseOption o in xf.Options)
        {
            if (o.OptionKind is XmlForClauseOptions.Path or XmlForClauseOptions.Raw)
            {
                raw = o.OptionKind == XmlForClauseOptions.Raw;
                element = o.Value?.Value ?? "row";
            }
            else if (o.OptionKind is not (XmlForClauseOptions.Type or XmlForClauseOptions.Elements or XmlForClauseOptions.ElementsXsiNil)) throw Unsupported(o, "this FOR XML option");
        }
        var saved = spec.ForClause;
        spec.ForClause = null;
        try
        {
            string inner = Spec(spec, sc, out List<OutCol> cols);
            StringBuilder row = new();
            List<string> attrs = new(), parts = new();
            for (int i = 0; i < cols.Count; i++)
            {
                string v = $"tsql_xmlescape(\"__x\".{Q(cols[i].Name == "" ? "__c" + i : cols[i].Name)})";
                string n = cols[i].Name;
                if (raw) { attrs.Add($"coalesce(' {n}=\"' || {v} || '\"', '')"); continue; }
                if (n.StartsWith('@')) attrs.Add($"coalesce(' {n[1..]}=\"' || {v} || '\"', '')");
                else if (n == "" || n == "*" || n.Equals("text()", StringComparison.OrdinalIgnoreCase) || n.Equals("data()", StringComparison.OrdinalIgnoreCase))
                    parts.Add(cols[i].Type?.Kind == TypeKind.Xml ? $"coalesce(\"__x\".{Q(n == "" ? "__c" + i : n)}, '')" : $"coalesce({v}, '')");
                else parts.Add($"coalesce('<{n}>' || {v} || '</{n}>', '')");
            }
            string body = parts.Count == 0 ? "''" : string.Join(" || ", parts);
            string attr = attrs.Count == 0 ? "''" : string.Join(" || ", attrs);
            string rowExpr = element == "" ? body : $"'<{element}' || {attr} || '>' || {body} || '</{element}>'";
            return $"(SELECT group_concat({rowExpr}, '') FROM ({inner}) AS \"__x\")";
        }
        finally { spec.ForClause = saved; }
    }

    static readonly Dictionary<string, string> Simple = new(StringComparer.OrdinalIgnoreCase)
    {
        ["UPPER"] = "tsql_upper", ["LOWER"] = "tsql_lower", ["LTRIM"] = "ltrim", ["RTRIM"] = "rtrim", ["TRIM"] = "trim",
        ["REPLACE"] = "tsql_replace", ["SUBSTRING"] = "tsql_substring", ["CONCAT"] = "tsql_concat", ["CONCAT_WS"] = "tsql_concat_ws",
        ["QUOTENAME"] = "tsql_quotename", ["ABS"] = "abs", ["FLOOR"] = "tsql_floor", ["ROUND"] = "tsql_round", ["ISNULL"] = "ifnull",
    };

    E Function(FunctionCall fc, NameScope sc)
    {
        string name = fc.FunctionName.Value.ToUpperInvariant();
        if (fc.CallTarget != null) return XmlMethod(fc, sc);
        List<E> args() => fc.Parameters.Select(p => Expr(p, sc)).ToList();
        string over = fc.OverClause == null ? "" : Over(fc.OverClause, sc);
        string distinct = fc.UniqueRowFilter == UniqueRowFilter.Distinct ? "DISTINCT " : "";
        switch (name)
        {
            case "COUNT":
            case "COUNT_BIG":
                {
                    string a = fc.Parameters.Count == 1 && fc.Parameters[0] is ColumnReferenceExpression { ColumnType: ColumnType.Wildcard } ? "*" : distinct + Expr(fc.Parameters[0], sc).Sql;
                    return new E($"count({a}){over}", name == "COUNT" ? SqlType.Int : SqlType.BigInt);
                }
            case "SUM": case "AVG": case "MIN": case "MAX":
                {
                    E a = Expr(fc.Parameters[0], sc);
                    SqlType t = a.Type;
                    if (name is "SUM" or "AVG" && t != null)
                        t = t.Kind switch
                        {
                            TypeKind.TinyInt or TypeKind.SmallInt or TypeKind.Int or TypeKind.Bit => SqlType.Int,
                            TypeKind.Decimal or TypeKind.Numeric => new SqlType(TypeKind.Decimal, 0, 38, Math.Max(t.Scale, name == "AVG" ? (byte)6 : t.Scale)),
                            TypeKind.Real => SqlType.Float,
                            _ => t,
                        };
                    string sql = $"{name.ToLowerInvariant()}({distinct}{a.Sql}){over}";
                    if (name == "AVG" && t != null && t.IsInteger) sql = $"CAST({sql} AS INTEGER)";
                    return new E(sql, t);
                }
            // STRING_AGG is always typed nvarchar(max), and any WITHIN GROUP ordering is not
            // applied, whereas SQL Server types the result from its input, for example
            // varchar(8000) for a varchar(n) input and nvarchar(4000) for an nvarchar(n) input.
            case "STRING_AGG": { var a = args(); return new E($"group_concat({a[0].Sql}, {a[1].Sql})", SqlType.NVarCharMax); }
            case "ROW_NUMBER": case "RANK": case "DENSE_RANK": case "NTILE":
                return new E($"{name.ToLowerInvariant()}({string.Join(", ", args().Select(a => a.Sql))}){over}", SqlType.BigInt);
            case "LAG": case "LEAD": case "FIRST_VALUE": case "LAST_VALUE":
                { var a = args(); return new E($"{name.ToLowerInvariant()}({string.Join(", ", a.Select(x => x.Sql))}){over}", a[0].Type); }
            case "GETDATE": case "CURRENT_TIMESTAMP": return new E("tsql_getdate('datetime')", SqlType.DateTime);
            case "GETUTCDATE": return new E("tsql_getdate('utc')", SqlType.DateTime);
            // SYSDATETIMEOFFSET is typed datetime2 and gets the same value as SYSDATETIME, whereas
            // SQL Server returns a datetimeoffset(7) that carries the server's time zone offset.
            case "SYSDATETIME": case "SYSDATETIMEOFFSET": return new E("tsql_getdate('datetime2')", new SqlType(TypeKind.DateTime2));
            case "NEWID": case "NEWSEQUENTIALID": return new E("tsql_newid()", SqlType.Guid);
            case "LEN": return new E($"tsql_len({args()[0].Sql})", SqlType.Int);
            case "CHARINDEX": return new E($"tsql_charindex({string.Join(", ", args().Select(a => a.Sql))})", SqlType.Int);
            case "ISNUMERIC": return new E($"tsql_isnumeric({args()[0].Sql})", SqlType.Int);
            case "USER_NAME": case "CURRENT_USER": return new E("tsql_user()", SqlType.SysName);
            // APP_NAME always yields the fixed text shown, whereas SQL Server returns the
            // application name the client sent at login.
            case "APP_NAME": return new E(Lit("SqlClient"), SqlType.SysName);
            case "DB_ID": return new E(s.Db.Id.ToString(CultureInfo.InvariantCulture), SqlType.Int);
            case "SCOPE_IDENTITY": return new E(Param(s.ScopeIdentity), SqlType.Numeric38);
            case "IDENT_CURRENT":
                {
                    E a = args()[0];
                    return new E($"(SELECT cur FROM main.__ident WHERE tbl = {a.Sql})", SqlType.Numeric38);
                }
            case "OBJECT_ID":
                {
                    // The name is read only from a string literal, so a variable or any other
                    // expression yields NULL, and the optional object type argument is ignored,
                    // whereas SQL Server evaluates the expression and filters by the given type.
                    string n = Constant(fc.Parameters[0]);
                    return new E(n == null ? "NULL" : s.ObjectId(n)?.ToString(CultureInfo.InvariantCulture) ?? "NULL", SqlType.Int);
                }
            case "COL_LENGTH":
                {
                    ColumnDef c = s.Db.Table(Constant(fc.Parameters[0]) ?? "")?.Column(Constant(fc.Parameters[1]) ?? "");
                    return new E(c == null ? "NULL" : (c.Type().IsString && c.Type().Kind is TypeKind.NVarChar or TypeKind.NChar ? c.Type().Length * 2 : c.Type().Length).ToString(CultureInfo.InvariantCulture), new SqlType(TypeKind.SmallInt));
                }
            case "IS_MEMBER": case "IS_ROLEMEMBER":
                {
                    string role = Constant(fc.Parameters[0]);
                    string user = fc.Parameters.Count > 1 ? Constant(fc.Parameters[1]) : s.UserName;
                    return new E(role == null ? "NULL" : s.Db.IsMember(user ?? "", role) ? "1" : "0", SqlType.Int);
                }
            case "IS_SRVROLEMEMBER":
                // The role argument is ignored, so the result is 1 for the login sa and 0 for
                // every other login, whereas SQL Server checks membership in the named fixed
                // server role and returns NULL for a role name it does not know.
                return new E(s.Login.Equals("sa", StringComparison.OrdinalIgnoreCase) ? "1" : "0", SqlType.Int);
            case "YEAR": case "MONTH": case "DAY": return new E($"tsql_datepart('{name.ToLowerInvariant()}', {Expr(fc.Parameters[0], sc).Sql})", SqlType.Int);
            case "LEFT": case "RIGHT": { var a = args(); return new E($"tsql_{name.ToLowerInvariant()}({a[0].Sql}, {a[1].Sql})", StringOf(a[0].Type)); }
        }
        if (Simple.TryGetValue(name, out string fn))
        {
            var a = args();
            SqlType t = name switch
            {
                "ISNULL" => a[0].Type ?? a[1].Type,
                "ABS" or "FLOOR" or "ROUND" => a[0].Type,
                "CONCAT" or "CONCAT_WS" or "QUOTENAME" => SqlType.NVarChar4000,
                _ => StringOf(a[0].Type),
            };
            string sql = $"{fn}({string.Join(", ", a.Select(e => e.Sql))})";
            if (name is "LTRIM" or "RTRIM" or "TRIM" && a.Count == 1) sql = $"{fn}({a[0].Sql}, ' ')";
            return new E(sql, t);
        }
        throw new SqlError(195, $"'{fc.FunctionName.Value}' is not a recognized built-in function name.");
    }

    static string Constant(ScalarExpression e) => e is StringLiteral sl ? sl.Value : null;

    string Over(OverClause o, NameScope sc)
    {
        List<string> parts = new();
        if (o.Partitions.Count > 0) parts.Add("PARTITION BY " + string.Join(", ", o.Partitions.Select(p => Expr(p, sc).Sql)));
        if (o.OrderByClause != null) parts.Add("ORDER BY " + string.Join(", ", o.OrderByClause.OrderByElements.Select(e => Expr(e.Expression, sc).Sql + (e.SortOrder == SortOrder.Descending ? " DESC" : ""))));
        // Any ROWS or RANGE frame in the OVER clause is dropped, so the default frame applies,
        // whereas SQL Server honours the frame that is given.
        return " OVER (" + string.Join(" ", parts) + ")";
    }

    E XmlMethod(FunctionCall fc, NameScope sc)
    {
        E target = fc.CallTarget switch
        {
            MultiPartIdentifierCallTarget m => Column(m.MultiPartIdentifier.Identifiers, sc),
            ExpressionCallTarget ec => Expr(ec.Expression, sc),
            _ => throw Unsupported(fc.CallTarget),
        };
        List<E> a = fc.Parameters.Select(p => Expr(p, sc)).ToList();
        switch (fc.FunctionName.Value.ToLowerInvariant())
        {
            case "query": return new E($"tsql_xml_query({target.Sql}, {a[0].Sql})", SqlType.Xml);
            case "value":
                {
                    SqlType t = SqlType.Parse(Constant(fc.Parameters[1]) ?? "nvarchar(max)") ?? SqlType.NVarCharMax;
                    return new E($"tsql_convert('{t}', tsql_xml_value({target.Sql}, {a[0].Sql}), NULL, 'nvarchar(max)')", t);
                }
        }
        throw new SqlError(195, $"'{fc.FunctionName.Value}' is not a recognized built-in function name.");
    }
}
