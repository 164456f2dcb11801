// Stand-in for SQL Server (written for this project's tests, not Microsoft's code).
// Functions: T-SQL built-in functions registered in SQLite (named tsql_*), and the case-insensitive collation TSQL.
using System.Globalization;
using System.Text;
using System.Xml;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

/// <summary>
/// Registers SQLite functions and a case-insensitive collation that imitate T-SQL built-ins; each
/// function is wrapped so that a SqlError or a conversion failure is stored on the session before
/// the SQLite call fails.
/// </summary>
static class Functions
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly CompareInfo Cmp = CultureInfo.InvariantCulture.CompareInfo;

    public static int Compare(string a, string b) => Cmp.Compare(a.TrimEnd(' '), b.TrimEnd(' '), CompareOptions.IgnoreCase);

    public static void RegisterCollation(SqliteConnection c) => c.CreateCollation("TSQL", (a, b) => Compare(a, b));

    static bool Null(object v) => v == null || v is DBNull;
    static string S(object v) => v switch { null or DBNull => null, string s => s, double d => d.ToString("R", Inv), byte[] b => Encoding.Unicode.GetString(b), _ => Convert.ToString(v, Inv) };
    static long L(object v) => v switch { long l => l, double d => (long)d, string s => (long)decimal.Parse(s.Trim(), NumberStyles.Float, Inv), _ => Convert.ToInt64(v, Inv) };
    static double D(object v) => v switch { long l => l, double d => d, string s => double.Parse(s.Trim(), NumberStyles.Float, Inv), _ => Convert.ToDouble(v, Inv) };
    static string Date(DateTime d) => SqlType.RoundDateTime(d).ToString(SqlType.DateFormat, Inv);

    static void F(SqliteConnection c, Session s, string name, Func<object[], object> f, bool deterministic = true)
        => c.CreateFunction<object>(name, args =>
        {
            try { return f(args) ?? DBNull.Value; }
            catch (SqlError e) { s.pendingError = e; throw; }
            catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
            {
                s.pendingError = new SqlError(245, $"Conversion failed in {name}: {e.Message}");
                throw;
            }
        }, deterministic);

    public static void Register(SqliteConnection c, Session s)
    {
        F(c, s, "tsql_add", a => Add(a[0], a[1]));
        F(c, s, "tsql_len", a => Null(a[0]) ? null : (object)(long)S(a[0]).TrimEnd(' ').Length);
        F(c, s, "tsql_left", a => Null(a[0]) || Null(a[1]) ? null : Left(S(a[0]), L(a[1])));
        F(c, s, "tsql_right", a => Null(a[0]) || Null(a[1]) ? null : Right(S(a[0]), L(a[1])));
        F(c, s, "tsql_substring", a => Null(a[0]) ? null : Substring(S(a[0]), L(a[1]), L(a[2])));
        F(c, s, "tsql_upper", a => S(a[0])?.ToUpperInvariant());
        F(c, s, "tsql_lower", a => S(a[0])?.ToLowerInvariant());
        F(c, s, "tsql_replace", a => Null(a[0]) || Null(a[1]) || Null(a[2]) ? null : S(a[1]) == "" ? S(a[0]) : S(a[0]).Replace(S(a[1]), S(a[2]), StringComparison.OrdinalIgnoreCase));
        F(c, s, "tsql_charindex", a => Null(a[0]) || Null(a[1]) ? null : (object)(long)(S(a[1]).IndexOf(S(a[0]), Math.Max(0, (int)(a.Length > 2 && !Null(a[2]) ? L(a[2]) - 1 : 0)), StringComparison.OrdinalIgnoreCase) + 1));
        F(c, s, "tsql_concat", a => string.Concat(a.Select(x => S(x) ?? "")));
        F(c, s, "tsql_concat_ws", a => Null(a[0]) ? null : string.Join(S(a[0]), a.Skip(1).Where(x => !Null(x)).Select(S)));
        F(c, s, "tsql_getdate", a => S(a[0]) switch
        {
            "datetime2" => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffffff", Inv),
            "utc" => Date(DateTime.UtcNow),
            _ => Date(DateTime.Now),
        }, false);
        F(c, s, "tsql_newid", a => Guid.NewGuid().ToString().ToUpperInvariant(), false);
        F(c, s, "tsql_dateadd", a => Null(a[1]) || Null(a[2]) ? null : DateAdd(S(a[0]), L(a[1]), SqlType.ToDateTime(a[2]), S(a[2])));
        F(c, s, "tsql_datepart", a => Null(a[1]) ? null : (object)DatePart(S(a[0]), SqlType.ToDateTime(a[1])));
        F(c, s, "tsql_convert", a => ConvertTo(S(a[0]), a[1], a.Length > 2 && !Null(a[2]) ? (int)L(a[2]) : -1, a.Length > 3 ? S(a[3]) : null));
        F(c, s, "tsql_floor", a => Null(a[0]) ? null : a[0] is long ? a[0] : Math.Floor(D(a[0])));
        F(c, s, "tsql_round", a => Null(a[0]) ? null : Round(a[0], a.Length > 1 ? (int)L(a[1]) : 0, a.Length > 2 && !Null(a[2]) && L(a[2]) != 0));
        F(c, s, "tsql_isnumeric", a => (object)(long)(Null(a[0]) ? 0 : a[0] is long or double ? 1 : double.TryParse(S(a[0]).Trim(), NumberStyles.Float | NumberStyles.AllowThousands | NumberStyles.AllowCurrencySymbol, Inv, out _) ? 1 : 0));
        F(c, s, "tsql_quotename", a => Null(a[0]) ? null : "[" + S(a[0]).Replace("]", "]]") + "]");
        F(c, s, "tsql_xml_query", a => Null(a[0]) ? null : XmlQuery(S(a[0]), S(a[1])));
        F(c, s, "tsql_xml_value", a => Null(a[0]) ? null : XmlValue(S(a[0]), S(a[1])));
        F(c, s, "tsql_xmlescape", a => Null(a[0]) ? null : System.Security.SecurityElement.Escape(S(a[0])));
        F(c, s, "tsql_checklen", a => Null(a[0]) || S(a[0]).Length <= L(a[1]) ? a[0] : throw new SqlError(2628, $"String or binary data would be truncated in column '{S(a[2])}'. Truncated value: '{S(a[0])[..(int)L(a[1])]}'.") { StatementOnly = true });
        F(c, s, "tsql_user", a => s.UserName, false);
        F(c, s, "tsql_suser", a => s.Login, false);
    }

    // ---------------------------------------------------------------- helpers

    static object Add(object a, object b)
    {
        if (Null(a) || Null(b)) return null;
        if (a is string sa && b is string sb) return sa + sb;
        if (a is byte[] ba && b is byte[] bb) return ba.Concat(bb).ToArray();
        object x = Number(a), y = Number(b);
        if (x is long lx && y is long ly) return lx + ly;
        return D(x) + D(y);
    }

    static object Number(object v)
    {
        if (v is string s)
        {
            s = s.Trim();
            if (long.TryParse(s, NumberStyles.Integer, Inv, out long l)) return l;
            if (double.TryParse(s, NumberStyles.Float, Inv, out double d)) return d;
            throw new SqlError(245, $"Conversion failed when converting the nvarchar value '{s}' to data type int.");
        }
        return v;
    }

    static string Left(string s, long n) => n < 0 ? throw new SqlError(536, "Invalid length parameter passed to the LEFT or SUBSTRING function.") : s[..(int)Math.Min(n, s.Length)];
    static string Right(string s, long n) => n < 0 ? throw new SqlError(536, "Invalid length parameter passed to the RIGHT function.") : s[(int)(s.Length - Math.Min(n, s.Length))..];
    static string Substring(string s, long start, long len)
    {
        if (len < 0) throw new SqlError(537, "Invalid length parameter passed to the LEFT or SUBSTRING function.");
        long end = start + len; // exclusive, 1-based
        long from = Math.Max(start, 1), to = Math.Min(end, s.Length + 1);
        return to <= from ? "" : s.Substring((int)from - 1, (int)(to - from));
    }

    static object Round(object v, int n, bool truncate)
    {
        if (v is long l)
        {
            if (n >= 0) return l;
            long p = (long)Math.Pow(10, -n);
            return truncate ? l / p * p : (long)Math.Round((double)l / p, MidpointRounding.AwayFromZero) * p;
        }
        decimal m = (decimal)D(v);
        if (truncate) { decimal p = (decimal)Math.Pow(10, n); return (double)(decimal.Truncate(m * p) / p); }
        return n >= 0 ? (double)Math.Round(m, n, MidpointRounding.AwayFromZero) : Math.Round(D(v) / Math.Pow(10, -n), MidpointRounding.AwayFromZero) * Math.Pow(10, -n);
    }

    static string Part(string p) => p.ToLowerInvariant() switch
    {
        "yy" or "yyyy" or "year" => "year", "qq" or "q" or "quarter" => "quarter", "mm" or "m" or "month" => "month",
        "dy" or "y" or "dayofyear" => "dayofyear", "dd" or "d" or "day" => "day", "wk" or "ww" or "week" => "week",
        "dw" or "w" or "weekday" => "weekday", "hh" or "hour" => "hour", "mi" or "n" or "minute" => "minute",
        "ss" or "s" or "second" => "second", "ms" or "millisecond" => "millisecond", "mcs" or "microsecond" => "microsecond",
        "ns" or "nanosecond" => "nanosecond", "iso_week" or "isowk" or "isoww" => "iso_week",
        var x => throw new SqlError(155, $"'{x}' is not a recognized datepart option."),
    };

    static string DateAdd(string part, long n, DateTime d, string original)
    {
        DateTime r = Part(part) switch
        {
            "year" => d.AddYears((int)n), "quarter" => d.AddMonths((int)n * 3), "month" => d.AddMonths((int)n),
            "dayofyear" or "day" or "weekday" => d.AddDays(n), "week" => d.AddDays(7 * n), "hour" => d.AddHours(n),
            "minute" => d.AddMinutes(n), "second" => d.AddSeconds(n), "millisecond" => d.AddMilliseconds(n),
            _ => d.AddTicks(n / 100),
        };
        return original != null && original.Length == 10 ? r.ToString("yyyy-MM-dd", Inv) : Date(r);
    }

    /// <summary>
    /// Microsecond and nanosecond both fall to the last arm, which gives the microseconds within
    /// the second. For nanosecond this is 1000 times smaller than SQL Server, which returns the
    /// fraction of the second in nanoseconds.
    /// </summary>
    static long DatePart(string part, DateTime d) => Part(part) switch
    {
        "year" => d.Year, "quarter" => (d.Month - 1) / 3 + 1, "month" => d.Month, "dayofyear" => d.DayOfYear, "day" => d.Day,
        "week" => Inv.Calendar.GetWeekOfYear(d, CalendarWeekRule.FirstDay, DayOfWeek.Sunday), "weekday" => (int)d.DayOfWeek + 1,
        "hour" => d.Hour, "minute" => d.Minute, "second" => d.Second, "millisecond" => d.Millisecond,
        "iso_week" => ISOWeek.GetWeekOfYear(d), _ => d.Ticks % TimeSpan.TicksPerSecond / 10,
    };

    // ---------------------------------------------------------------- CAST / CONVERT

    public static object ConvertTo(string typeText, object v, int style, string sourceType)
    {
        if (Null(v)) return null;
        SqlType t = SqlType.Parse(typeText) ?? throw new SqlError(243, $"Type {typeText} is not a defined system type.");
        SqlType src = sourceType == null ? null : SqlType.Parse(sourceType);
        if (t.IsString)
        {
            string s;
            if ((src != null && src.IsDateLike) || (src == null && style >= 0 && v is string ds && SqlType.TryParseDate(ds, out _) && ds.Length >= 8))
                s = FormatDate(SqlType.ToDateTime(v), style, src?.Kind ?? TypeKind.DateTime);
            else if (v is byte[] b) s = src?.Kind is TypeKind.VarBinary or TypeKind.Binary && style is 1 or 2 ? (style == 1 ? "0x" : "") + Convert.ToHexString(b) : (t.Kind is TypeKind.NVarChar or TypeKind.NChar ? Encoding.Unicode.GetString(b) : Encoding.Latin1.GetString(b));
            else if (v is double d && src?.Kind is TypeKind.Decimal or TypeKind.Numeric) s = Math.Round((decimal)d, src.Scale).ToString("F" + src.Scale, Inv);
            else if (v is double d2) s = src?.Kind is TypeKind.Float or TypeKind.Real || src == null ? FloatText(d2) : d2.ToString(Inv);
            else s = S(v);
            int max = t.Length == 1 && !typeText.Contains('(') ? 30 : t.Length;
            if (t.Kind is TypeKind.NVarChar or TypeKind.VarChar or TypeKind.NChar or TypeKind.Char && max > 0 && s.Length > max)
            {
                if (src != null && src.IsNumeric && src.IsInteger) throw new SqlError(8115, $"Arithmetic overflow error converting {src.Name} to data type {t.Name}.");
                s = s[..max];
            }
            return s;
        }
        if (t.IsDateLike)
        {
            if (v is string s)
            {
                DateTime d;
                string[] formats = style switch
                {
                    103 or 3 => new[] { "dd/MM/yyyy", "dd/MM/yy", "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy HH:mm" },
                    101 or 1 => new[] { "MM/dd/yyyy", "MM/dd/yy" },
                    104 or 4 => new[] { "dd.MM.yyyy", "dd.MM.yy" },
                    105 or 5 => new[] { "dd-MM-yyyy", "dd-MM-yy" },
                    112 => new[] { "yyyyMMdd" },
                    _ => null,
                };
                if (formats != null && DateTime.TryParseExact(s.Trim(), formats, Inv, DateTimeStyles.None, out d)) { }
                else if (!SqlType.TryParseDate(s, out d)) throw new SqlError(241, "Conversion failed when converting date and/or time from character string.");
                return t.ToStorage(d);
            }
            return t.ToStorage(SqlType.ToDateTime(v));
        }
        if (t.Kind == TypeKind.Bit) return v is string bs && !double.TryParse(bs, NumberStyles.Float, Inv, out _) && !bs.Trim().Equals("true", StringComparison.OrdinalIgnoreCase) && !bs.Trim().Equals("false", StringComparison.OrdinalIgnoreCase)
            ? throw new SqlError(245, $"Conversion failed when converting the nvarchar value '{bs}' to data type bit.") : SqlType.ToBool(v) ? 1L : 0L;
        if (t.IsInteger)
        {
            if (v is string s)
            {
                if (!long.TryParse(s.Trim(), NumberStyles.AllowLeadingSign | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, Inv, out long l))
                    throw new SqlError(245, $"Conversion failed when converting the {(src?.Name ?? "nvarchar")} value '{s}' to data type {t.Name}.");
                return l;
            }
            if (v is byte[]) throw new SqlError(529, $"Explicit conversion from data type varbinary to {t.Name} is not allowed.");
            // A double is truncated, and a long passes through with no range check against the
            // target type. So a value that is too large for int comes back unchanged here, where
            // SQL Server raises an arithmetic overflow error.
            return v is double d ? (long)Math.Truncate(d) : v;
        }
        if (t.Kind is TypeKind.Decimal or TypeKind.Numeric or TypeKind.Money or TypeKind.SmallMoney)
        {
            double d;
            if (v is string s && !double.TryParse(s.Trim(), NumberStyles.Float, Inv, out d))
                throw new SqlError(8114, $"Error converting data type {(src?.Name ?? "nvarchar")} to {t.Name}.");
            d = D(v);
            int scale = t.Kind is TypeKind.Money or TypeKind.SmallMoney ? 4 : t.Scale;
            return (double)Math.Round((decimal)d, scale, MidpointRounding.AwayFromZero);
        }
        if (t.Kind is TypeKind.Float or TypeKind.Real)
        {
            if (v is string s && !double.TryParse(s.Trim(), NumberStyles.Float, Inv, out _))
                throw new SqlError(8114, $"Error converting data type {(src?.Name ?? "nvarchar")} to float.");
            return D(v);
        }
        if (t.Kind == TypeKind.UniqueIdentifier) return SqlType.ToGuid(v is string g ? g.Trim('{', '}', ' ') : v).ToString().ToUpperInvariant();
        if (t.IsBinary)
            return v switch
            {
                byte[] b => t.Length > 0 && b.Length > t.Length ? b[..t.Length] : b,
                string s => src?.Kind is TypeKind.VarChar or TypeKind.Char ? Encoding.Latin1.GetBytes(s) : Encoding.Unicode.GetBytes(s),
                long l => BitConverter.GetBytes(l).Reverse().ToArray(),
                _ => BitConverter.GetBytes(D(v)),
            };
        return v;
    }

    static string FloatText(double d)
    {
        string r = d.ToString("G6", Inv);
        return r.Contains('E') ? d.ToString("0.#####e+0", Inv) : r;
    }

    static readonly string[] Months = { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };

    public static string FormatDate(DateTime d, int style, TypeKind kind)
    {
        string fmt = style switch
        {
            1 => "MM/dd/yy", 101 => "MM/dd/yyyy", 2 => "yy.MM.dd", 102 => "yyyy.MM.dd", 3 => "dd/MM/yy", 103 => "dd/MM/yyyy",
            4 => "dd.MM.yy", 104 => "dd.MM.yyyy", 5 => "dd-MM-yy", 105 => "dd-MM-yyyy", 10 => "MM-dd-yy", 110 => "MM-dd-yyyy",
            11 => "yy/MM/dd", 111 => "yyyy/MM/dd", 12 => "yyMMdd", 112 => "yyyyMMdd", 8 or 108 or 24 => "HH:mm:ss",
            14 or 114 => "HH:mm:ss:fff", 20 or 120 => "yyyy-MM-dd HH:mm:ss", 21 or 25 or 121 => "yyyy-MM-dd HH:mm:ss.fff",
            23 => "yyyy-MM-dd", 126 or 127 => "yyyy-MM-ddTHH:mm:ss.fff", 6 => "dd MMM yy", 106 => "dd MMM yyyy",
            7 => "MMM dd, yy", 107 => "MMM dd, yyyy",
            _ => null,
        };
        if (fmt != null) return d.ToString(fmt, Inv);
        return kind switch
        {
            TypeKind.Date => d.ToString("yyyy-MM-dd", Inv),
            TypeKind.Time => d.ToString("HH:mm:ss.fffffff", Inv),
            TypeKind.DateTime2 => d.ToString("yyyy-MM-dd HH:mm:ss.fffffff", Inv),
            _ => $"{Months[d.Month - 1]} {d.Day,2} {d.Year} {(d.Hour % 12 == 0 ? 12 : d.Hour % 12),2}:{d.Minute:00}{(d.Hour < 12 ? "AM" : "PM")}",
        };
    }

    // ---------------------------------------------------------------- xml methods (XPath subset of XQuery)

    static List<XmlNode> XmlNodes(string xml, string path)
    {
        // The path runs as XPath 1.0 through XmlDocument, not as XQuery. XQuery-only syntax such
        // as FLWOR expressions fails here with error 2389, where SQL Server would evaluate it.
        XmlDocument doc = new();
        doc.LoadXml("<__root>" + xml + "</__root>");
        path = path.Trim();
        if (path.StartsWith('/') && !path.StartsWith("//")) path = "/__root" + path;
        else if (!path.StartsWith('/')) path = "/__root/" + path;
        try
        {
            return doc.SelectNodes(path)?.Cast<XmlNode>().ToList() ?? new();
        }
        catch (System.Xml.XPath.XPathException e)
        {
            throw new SqlError(2389, "XQuery: " + e.Message);
        }
    }

    static string XmlQuery(string xml, string path) => string.Concat(XmlNodes(xml, path).Select(n => n.OuterXml));

    static string XmlValue(string xml, string path)
    {
        string p = path.Trim();
        // A path without the (...)[1] wrapper is accepted here, and its first node is used. SQL
        // Server rejects a value() path that is not a singleton.
        if (p.StartsWith('(') && p.EndsWith("[1]")) p = p[1..p.LastIndexOf(')')];
        List<XmlNode> nodes = XmlNodes(xml, p);
        return nodes.Count == 0 ? null : nodes[0] is XmlAttribute a ? a.Value : nodes[0].InnerText;
    }
}
