// Stand-in for SQL Server (written for this project's tests, not Microsoft's code).
// SqlType: a SQL Server data type as declared, and the conversions between SQLite's stored values and .NET values.
using System.Globalization;
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

public enum TypeKind
{
    TinyInt, SmallInt, Int, BigInt, Bit, Real, Float, Decimal, Numeric, Money, SmallMoney,
    DateTime, SmallDateTime, DateTime2, Date, Time, DateTimeOffset, UniqueIdentifier,
    NVarChar, VarChar, NChar, Char, NText, Text, VarBinary, Binary, Image, Xml, Timestamp
}

public sealed class SqlType
{
    public TypeKind Kind;
    public int Length;      // characters for strings, bytes for binary; -1 = max
    public byte Precision;
    public byte Scale;

    public SqlType(TypeKind kind, int length = 0, byte precision = 0, byte scale = 0)
    {
        Kind = kind; Length = length; Precision = precision; Scale = scale;
        if ((kind == TypeKind.Decimal || kind == TypeKind.Numeric) && Precision == 0) { Precision = 18; }
        if ((kind == TypeKind.DateTime2 || kind == TypeKind.Time || kind == TypeKind.DateTimeOffset) && precision == 0 && scale == 0) Scale = 7;
    }

    public static readonly SqlType Int = new(TypeKind.Int), BigInt = new(TypeKind.BigInt), Bit = new(TypeKind.Bit),
        Float = new(TypeKind.Float), DateTime = new(TypeKind.DateTime), Guid = new(TypeKind.UniqueIdentifier),
        NVarChar4000 = new(TypeKind.NVarChar, 4000), NVarCharMax = new(TypeKind.NVarChar, -1), SysName = new(TypeKind.NVarChar, 128),
        VarBinaryMax = new(TypeKind.VarBinary, -1), Numeric38 = new(TypeKind.Numeric, 0, 38, 0), Xml = new(TypeKind.Xml, -1);

    public bool IsString => Kind is TypeKind.NVarChar or TypeKind.VarChar or TypeKind.NChar or TypeKind.Char or TypeKind.NText or TypeKind.Text or TypeKind.Xml;
    public bool IsBinary => Kind is TypeKind.VarBinary or TypeKind.Binary or TypeKind.Image or TypeKind.Timestamp;
    public bool IsDateLike => Kind is TypeKind.DateTime or TypeKind.SmallDateTime or TypeKind.DateTime2 or TypeKind.Date or TypeKind.Time or TypeKind.DateTimeOffset;
    public bool IsInteger => Kind is TypeKind.TinyInt or TypeKind.SmallInt or TypeKind.Int or TypeKind.BigInt;
    public bool IsNumeric => IsInteger || Kind is TypeKind.Bit or TypeKind.Real or TypeKind.Float or TypeKind.Decimal or TypeKind.Numeric or TypeKind.Money or TypeKind.SmallMoney;
    public bool IsMax => Length == -1 || Kind is TypeKind.NText or TypeKind.Text or TypeKind.Image or TypeKind.Xml;

    /// <summary>The name as INFORMATION_SCHEMA.COLUMNS.DATA_TYPE shows it.</summary>
    public string Name => Kind.ToString().ToLowerInvariant();

    /// <summary>SQLite affinity used for the storage column.</summary>
    public string Affinity => Kind switch
    {
        TypeKind.TinyInt or TypeKind.SmallInt or TypeKind.Int or TypeKind.BigInt or TypeKind.Bit => "INTEGER",
        TypeKind.Real or TypeKind.Float => "REAL",
        TypeKind.Decimal or TypeKind.Numeric or TypeKind.Money or TypeKind.SmallMoney => "NUMERIC",
        TypeKind.VarBinary or TypeKind.Binary or TypeKind.Image or TypeKind.Timestamp => "BLOB",
        _ => "TEXT",
    };

    public override string ToString() => Kind switch
    {
        TypeKind.NVarChar or TypeKind.VarChar or TypeKind.NChar or TypeKind.Char or TypeKind.VarBinary or TypeKind.Binary
            => $"{Name}({(Length < 0 ? "max" : Length.ToString(CultureInfo.InvariantCulture))})",
        TypeKind.Decimal or TypeKind.Numeric => $"{Name}({Precision},{Scale})",
        TypeKind.DateTime2 or TypeKind.Time or TypeKind.DateTimeOffset => $"{Name}({Scale})",
        _ => Name,
    };

    static readonly Regex TypeRx = new(@"^\s*\[?(\w+)\]?\s*(?:\(\s*(max|\d+)\s*(?:,\s*(\d+)\s*)?\))?\s*$", RegexOptions.IgnoreCase);

    /// <summary>Parses "nvarchar(50)", "decimal(18,2)", "int"...; null when the name is not a type.</summary>
    public static SqlType Parse(string text)
    {
        Match m = TypeRx.Match(text ?? "");
        if (!m.Success) return null;
        string name = m.Groups[1].Value.ToLowerInvariant();
        string a = m.Groups[2].Value, b = m.Groups[3].Value;
        int n = a == "" ? 0 : a.Equals("max", StringComparison.OrdinalIgnoreCase) ? -1 : int.Parse(a, CultureInfo.InvariantCulture);
        int s = b == "" ? 0 : int.Parse(b, CultureInfo.InvariantCulture);
        if (name == "sysname") return SysName;
        if (name == "rowversion") name = "timestamp";
        if (name == "integer") name = "int";
        if (name == "dec") name = "decimal";
        if (name == "double") name = "float";
        if (!Enum.TryParse(name, true, out TypeKind kind) || int.TryParse(name, out _)) return null;
        switch (kind)
        {
            case TypeKind.NVarChar: case TypeKind.VarChar: case TypeKind.VarBinary:
                // A bare varchar, nvarchar or varbinary gets length 1 here wherever it is parsed,
                // whereas SQL Server uses 1 only in declarations and uses 30 in CAST and CONVERT.
                return new SqlType(kind, a == "" ? 1 : n);
            case TypeKind.NChar: case TypeKind.Char: case TypeKind.Binary:
                return new SqlType(kind, a == "" ? 1 : n);
            case TypeKind.Decimal: case TypeKind.Numeric:
                return new SqlType(kind, 0, (byte)(a == "" ? 18 : n), (byte)s);
            case TypeKind.Float:
                return a != "" && n <= 24 ? new SqlType(TypeKind.Real) : new SqlType(TypeKind.Float);
            case TypeKind.DateTime2: case TypeKind.Time: case TypeKind.DateTimeOffset:
                return new SqlType(kind, 0, 0, (byte)(a == "" ? 7 : n)) { Scale = (byte)(a == "" ? 7 : n) };
            case TypeKind.NText: case TypeKind.Text: case TypeKind.Image: case TypeKind.Xml:
                return new SqlType(kind, -1);
            case TypeKind.Timestamp:
                return new SqlType(kind, 8);
            default:
                return new SqlType(kind);
        }
    }

    /// <summary>Type precedence (higher wins), as SQL Server orders them for implicit conversions.</summary>
    public int Precedence => Kind switch
    {
        TypeKind.Xml => 27, TypeKind.DateTimeOffset => 26, TypeKind.DateTime2 => 25, TypeKind.DateTime => 24, TypeKind.SmallDateTime => 23,
        TypeKind.Date => 22, TypeKind.Time => 21, TypeKind.Float => 20, TypeKind.Real => 19, TypeKind.Decimal or TypeKind.Numeric => 18,
        TypeKind.Money => 17, TypeKind.SmallMoney => 16, TypeKind.BigInt => 15, TypeKind.Int => 14, TypeKind.SmallInt => 13,
        TypeKind.TinyInt => 12, TypeKind.Bit => 11, TypeKind.NText => 10, TypeKind.Text => 9, TypeKind.Image => 8,
        TypeKind.UniqueIdentifier => 6, TypeKind.NVarChar => 5, TypeKind.NChar => 4, TypeKind.VarChar => 3, TypeKind.Char => 2, _ => 1,
    };

    /// <summary>
    /// Timestamp has no entry in Precedence and falls to 1 with binary and varbinary, below
    /// uniqueidentifier and every string type, whereas SQL Server ranks timestamp above
    /// uniqueidentifier.
    /// </summary>
    public static SqlType Higher(SqlType a, SqlType b) => a == null ? b : b == null ? a : (b.Precedence > a.Precedence ? b : a);

    // ---------------------------------------------------------------- values

    public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
    static readonly string[] DateFormats =
    {
        "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss",
        "yyyyMMdd", "yyyyMMdd HH:mm:ss", "yyyyMMdd HH:mm:ss.FFF", "dd/MM/yyyy", "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy HH:mm", "dd.MM.yyyy", "dd-MM-yyyy",
        "HH:mm:ss.FFFFFFF", "HH:mm:ss", "HH:mm", "yyyy-MM-dd HH:mm:ss.FFFFFFFzzz",
    };

    public static bool TryParseDate(string s, out System.DateTime d)
    {
        s = s.Trim();
        // The dd/MM/yyyy formats and the French-culture fallback read 01/02/2024 as 1 February,
        // whereas SQL Server under us_english reads it month first and follows SET DATEFORMAT,
        // which this stub never consults.
        return System.DateTime.TryParseExact(s, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out d)
            || System.DateTime.TryParse(s, CultureInfo.GetCultureInfo("fr-FR"), DateTimeStyles.AllowWhiteSpaces, out d);
    }

    /// <summary>Converts a .NET value (from a parameter or a function) to what SQLite stores for this type.</summary>
    public object ToStorage(object v)
    {
        if (v == null || v is DBNull) return DBNull.Value;
        return Kind switch
        {
            _ when IsDateLike => FormatDate(ToDateTime(v)),
            TypeKind.Bit => ToBool(v) ? 1L : 0L,
            _ when IsInteger => Convert.ToInt64(v is string s ? decimal.Parse(s, CultureInfo.InvariantCulture) : v, CultureInfo.InvariantCulture),
            TypeKind.Real or TypeKind.Float => Convert.ToDouble(v, CultureInfo.InvariantCulture),
            TypeKind.Decimal or TypeKind.Numeric or TypeKind.Money or TypeKind.SmallMoney => v is decimal m ? (m == decimal.Truncate(m) && Math.Abs(m) < long.MaxValue ? (object)(long)m : (double)m) : Convert.ToDouble(v, CultureInfo.InvariantCulture),
            TypeKind.UniqueIdentifier => ToGuid(v).ToString().ToUpperInvariant(),
            _ when IsBinary => v is byte[] ? v : v is Guid g ? g.ToByteArray() : System.Text.Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture)),
            _ => v is byte[] bytes ? System.Text.Encoding.Unicode.GetString(bytes) : v is bool bo ? (bo ? "1" : "0") : v is System.DateTime dt ? FormatDate(dt) : Convert.ToString(v, CultureInfo.InvariantCulture),
        };
    }

    /// <summary>
    /// Under smalldatetime the seconds are simply dropped, while SQL Server rounds to the nearest
    /// minute, so 10:00:40 is kept as 10:00 here rather than 10:01.
    /// </summary>
    string FormatDate(System.DateTime d) => Kind switch
    {
        TypeKind.Date => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        TypeKind.Time => d.ToString("HH:mm:ss.fffffff", CultureInfo.InvariantCulture),
        TypeKind.DateTime2 or TypeKind.DateTimeOffset => d.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture),
        TypeKind.SmallDateTime => d.ToString("yyyy-MM-dd HH:mm:00", CultureInfo.InvariantCulture),
        _ => RoundDateTime(d).ToString(DateFormat, CultureInfo.InvariantCulture),
    };

    /// <summary>datetime keeps 1/300 s.</summary>
    public static System.DateTime RoundDateTime(System.DateTime d)
    {
        long ticks = d.TimeOfDay.Ticks;
        long t300 = (long)Math.Round(ticks * 300.0 / TimeSpan.TicksPerSecond);
        return d.Date.AddTicks((long)Math.Round(t300 * (double)TimeSpan.TicksPerSecond / 300.0));
    }

    public static System.DateTime ToDateTime(object v)
    {
        switch (v)
        {
            case System.DateTime d: return d;
            // Only the clock time of a DateTimeOffset is kept and its offset is lost, and
            // FromStorage then attaches a zero offset, whereas SQL Server stores and returns the
            // original offset.
            case DateTimeOffset o: return o.DateTime;
            case TimeSpan ts: return new System.DateTime(1900, 1, 1).Add(ts);
            case long or int or double or decimal: return new System.DateTime(1900, 1, 1).AddDays(Convert.ToDouble(v, CultureInfo.InvariantCulture));
            case string s when TryParseDate(s, out var d2): return d2;
        }
        throw new SqlError(241, "Conversion failed when converting date and/or time from character string.");
    }

    public static bool ToBool(object v) => v switch
    {
        bool b => b,
        long l => l != 0,
        int i => i != 0,
        double d => d != 0,
        decimal m => m != 0,
        string s when s.Trim().Equals("true", StringComparison.OrdinalIgnoreCase) => true,
        string s when s.Trim().Equals("false", StringComparison.OrdinalIgnoreCase) => false,
        string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) => d != 0,
        _ => throw new SqlError(245, $"Conversion failed when converting the nvarchar value '{v}' to data type bit."),
    };

    public static Guid ToGuid(object v) => v switch
    {
        Guid g => g,
        byte[] b when b.Length == 16 => new Guid(b),
        string s when System.Guid.TryParse(s.Trim(), out Guid g) => g,
        _ => throw new SqlError(8169, "Conversion failed when converting from a character string to uniqueidentifier."),
    };

    /// <summary>Converts a stored SQLite value to the .NET value sent for this type.</summary>
    public object FromStorage(object v)
    {
        if (v == null || v is DBNull) return null;
        try
        {
            switch (Kind)
            {
                case TypeKind.Bit: return ToBool(v);
                case TypeKind.TinyInt: return Convert.ToByte(Num(v), CultureInfo.InvariantCulture);
                case TypeKind.SmallInt: return Convert.ToInt16(Num(v), CultureInfo.InvariantCulture);
                case TypeKind.Int: return Convert.ToInt32(Num(v), CultureInfo.InvariantCulture);
                case TypeKind.BigInt: return Convert.ToInt64(Num(v), CultureInfo.InvariantCulture);
                case TypeKind.Real: return Convert.ToSingle(Num(v), CultureInfo.InvariantCulture);
                case TypeKind.Float: return Convert.ToDouble(Num(v), CultureInfo.InvariantCulture);
                case TypeKind.Decimal: case TypeKind.Numeric: case TypeKind.Money: case TypeKind.SmallMoney:
                    {
                        decimal m = v is double d ? (decimal)d : Convert.ToDecimal(Num(v), CultureInfo.InvariantCulture);
                        int scale = Kind is TypeKind.Money or TypeKind.SmallMoney ? 4 : Scale;
                        return Math.Round(m, scale, MidpointRounding.AwayFromZero);
                    }
                case TypeKind.UniqueIdentifier: return ToGuid(v);
                case TypeKind.DateTimeOffset: return new DateTimeOffset(ToDateTime(v), TimeSpan.Zero);
                case TypeKind.Time: return ToDateTime(v).TimeOfDay;
                case TypeKind.Date: return ToDateTime(v).Date;
                case TypeKind.DateTime: case TypeKind.SmallDateTime: case TypeKind.DateTime2: return ToDateTime(v);
                case TypeKind.VarBinary: case TypeKind.Binary: case TypeKind.Image: case TypeKind.Timestamp:
                    // An integer becomes eight bytes in the machine's byte order, little-endian on
                    // usual hardware, while SQL Server gives big-endian bytes; binary(n) is also
                    // not padded with zeros to n bytes as SQL Server pads it.
                    return v is byte[] b ? b : v is string s ? System.Text.Encoding.Unicode.GetBytes(s) : BitConverter.GetBytes(Convert.ToInt64(v, CultureInfo.InvariantCulture));
                default:
                    {
                        string text = v switch
                        {
                            double d => d.ToString("R", CultureInfo.InvariantCulture),
                            byte[] bytes => System.Text.Encoding.Unicode.GetString(bytes),
                            _ => Convert.ToString(v, CultureInfo.InvariantCulture),
                        };
                        if (Kind is TypeKind.NChar or TypeKind.Char && Length > 0) text = text.PadRight(Length);
                        return text;
                    }
            }
        }
        catch (SqlError) { throw; }
        catch (Exception)
        {
            throw new SqlError(245, $"Conversion failed when converting the value '{v}' to data type {Name}.");
        }
    }

    static object Num(object v)
    {
        if (v is string s)
        {
            if (decimal.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out decimal m)) return m;
            throw new SqlError(245, $"Conversion failed when converting the nvarchar value '{s}' to data type int.");
        }
        if (v is bool b) return b ? 1 : 0;
        return v;
    }

    /// <summary>The type of a .NET value when nothing else is known.</summary>
    public static SqlType OfValue(object v) => v switch
    {
        null or DBNull => null,
        long l => l is >= int.MinValue and <= int.MaxValue ? Int : BigInt,
        int => Int,
        double => Float,
        byte[] => VarBinaryMax,
        _ => NVarChar4000,
    };
}

/// <summary>An error to send as a TDS ERROR token with SQL Server's number.</summary>
public sealed class SqlError : Exception
{
    public int Number { get; }
    public byte Class { get; }
    public byte State { get; }
    /// <summary>Errors that end the statement but let the batch go on (constraint violations...).</summary>
    public bool StatementOnly { get; init; }

    public SqlError(int number, string message, byte cls = 16, byte state = 1) : base(message)
    {
        Number = number; Class = cls; State = state;
    }
}
