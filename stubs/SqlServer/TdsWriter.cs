// Stand-in for SQL Server (written for this project's tests, not Microsoft's code).
// TdsWriter: builds the tokens of a TDS response (MS-TDS 2.2.7) in memory.
using System.Text;

namespace SqlServerStandIn;

/// <summary>A column of a result set, with what browse mode (TABNAME/COLINFO) tells about it.</summary>
public sealed class ResultColumn
{
    public string Name = "";
    public SqlType Type;
    public bool Nullable = true;
    public bool Identity;
    public bool ReadOnly;
    public string BaseTable;
    public string BaseColumn;
    public bool IsKey;
    public bool IsExpression => BaseTable == null;
}

public sealed class TdsWriter
{
    public const byte DoneToken = 0xFD, DoneProcToken = 0xFE, DoneInProcToken = 0xFF;
    public const ushort DoneMore = 0x1, DoneError = 0x2, DoneCount = 0x10, DoneAttn = 0x20;
    public const ushort CmdSelect = 0xC1, CmdInsert = 0xC3, CmdDelete = 0xC4, CmdUpdate = 0xC5;
    /// <summary>Latin1_General_CI_AS-like collation: LCID 0x0409, case-insensitive, sort id 52.</summary>
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    readonly MemoryStream ms = new();
    /// <summary>
    /// The server name written into every INFO and ERROR token defaults to a fixed text, whereas
    /// SQL Server sends its own instance name there.
    /// </summary>
    public string ServerName = "STANDIN";

    public byte[] ToArray() => ms.ToArray();
    public void Raw(byte[] b) => Bytes(b);

    void B(byte b) => ms.WriteByte(b);
    void U16(int v) { B((byte)v); B((byte)(v >> 8)); }
    void U32(uint v) { U16((int)(v & 0xFFFF)); U16((int)(v >> 16)); }
    void U64(ulong v) { U32((uint)v); U32((uint)(v >> 32)); }
    void Bytes(byte[] b) => ms.Write(b, 0, b.Length);
    void BVarChar(string s) { s ??= ""; B((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    void UsVarChar(string s) { s ??= ""; U16(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

    /// <summary>Writes a token whose body is prefixed by a USHORT length.</summary>
    void WithLength(byte token, Action body)
    {
        B(token);
        long at = ms.Position;
        U16(0);
        body();
        long end = ms.Position;
        ms.Position = at;
        U16((int)(end - at - 2));
        ms.Position = end;
    }

    public void LoginAck(string progName)
    {
        WithLength(0xAD, () =>
        {
            B(1);
            // The TDS version here and the product version written after the program name are both
            // fixed, whatever the client asked for at login, whereas SQL Server acknowledges the
            // TDS version it negotiated and reports its real build.
            B(0x74); B(0x00); B(0x00); B(0x04); // TDS 7.4
            BVarChar(progName);
            B(16); B(0); U16(0x0FA0); // 16.0.4000
        });
    }

    public void EnvChange(byte type, string newValue, string oldValue)
        => WithLength(0xE3, () => { B(type); BVarChar(newValue); BVarChar(oldValue); });

    public void EnvCollation()
        => WithLength(0xE3, () => { B(7); B((byte)Collation.Length); Bytes(Collation); B(0); });

    public void EnvResetAck() => WithLength(0xE3, () => { B(18); B(0); B(0); });

    public void Message(bool error, int number, byte state, byte cls, string text, string proc = "", int line = 1)
    {
        WithLength(error ? (byte)0xAA : (byte)0xAB, () =>
        {
            U32((uint)number); B(state); B(cls);
            UsVarChar(text); BVarChar(ServerName); BVarChar(proc); U32((uint)line);
        });
    }

    public void Done(byte token, ushort status, ushort curCmd, long count)
    {
        B(token); U16(status); U16(curCmd); U64((ulong)count);
    }

    public void ReturnStatus(int value) { B(0x79); U32((uint)value); }

    // ---------------------------------------------------------------- results

    public void ColMetadata(IList<ResultColumn> cols)
    {
        B(0x81);
        U16(cols.Count);
        foreach (ResultColumn c in cols)
        {
            U32(0);
            int flags = (c.Nullable ? 0x1 : 0) | (c.ReadOnly ? 0 : 0x8) | (c.Identity ? 0x10 : 0) | (c.IsExpression && !c.Identity ? 0x20 : 0);
            U16(flags);
            TypeInfo(c.Type, c.Nullable);
            BVarChar(c.Name);
        }
    }

    /// <summary>TABNAME and COLINFO tokens, sent in browse mode (SET NO_BROWSETABLE ON).</summary>
    public void BrowseInfo(IList<ResultColumn> cols)
    {
        List<string> tables = new();
        foreach (ResultColumn c in cols)
            if (c.BaseTable != null && !tables.Contains(c.BaseTable, StringComparer.OrdinalIgnoreCase))
                tables.Add(c.BaseTable);
        WithLength(0xA4, () =>
        {
            foreach (string t in tables)
            {
                // Every table is named in two parts with the schema dbo, whereas SQL Server writes
                // each table's real schema.
                B(2); UsVarChar("dbo"); UsVarChar(t);
            }
        });
        WithLength(0xA5, () =>
        {
            for (int i = 0; i < cols.Count; i++)
            {
                ResultColumn c = cols[i];
                B((byte)(i + 1));
                int tableNum = c.BaseTable == null ? 0 : tables.FindIndex(t => t.Equals(c.BaseTable, StringComparison.OrdinalIgnoreCase)) + 1;
                B((byte)tableNum);
                bool different = c.BaseColumn != null && c.BaseColumn != c.Name;
                B((byte)((c.IsExpression ? 0x04 : 0) | (c.IsKey ? 0x08 : 0) | (different ? 0x20 : 0)));
                if (different) BVarChar(c.BaseColumn);
            }
        });
    }

    /// <summary>Fixed-length TDS type used by SQL Server for a NOT NULL column of this type, or 0.</summary>
    static byte FixedType(SqlType t) => t.Kind switch
    {
        TypeKind.TinyInt => 0x30, TypeKind.SmallInt => 0x34, TypeKind.Int => 0x38, TypeKind.BigInt => 0x7F, TypeKind.Bit => 0x32,
        TypeKind.Real => 0x3B, TypeKind.Float => 0x3E, TypeKind.DateTime => 0x3D, TypeKind.SmallDateTime => 0x3A,
        TypeKind.Money => 0x3C, TypeKind.SmallMoney => 0x7A, _ => 0,
    };

    void TypeInfo(SqlType t, bool nullable)
    {
        if (!nullable && FixedType(t) != 0) { B(FixedType(t)); return; }
        switch (t.Kind)
        {
            case TypeKind.TinyInt: B(0x26); B(1); break;
            case TypeKind.SmallInt: B(0x26); B(2); break;
            case TypeKind.Int: B(0x26); B(4); break;
            case TypeKind.BigInt: B(0x26); B(8); break;
            case TypeKind.Bit: B(0x68); B(1); break;
            case TypeKind.Real: B(0x6D); B(4); break;
            case TypeKind.Float: B(0x6D); B(8); break;
            case TypeKind.Money: B(0x6E); B(8); break;
            case TypeKind.SmallMoney: B(0x6E); B(4); break;
            case TypeKind.Decimal: case TypeKind.Numeric:
                B(t.Kind == TypeKind.Decimal ? (byte)0x6A : (byte)0x6C); B(DecimalLength(t.Precision)); B(t.Precision); B(t.Scale); break;
            case TypeKind.DateTime: B(0x6F); B(8); break;
            case TypeKind.SmallDateTime: B(0x6F); B(4); break;
            case TypeKind.Date: B(0x28); break;
            case TypeKind.Time: B(0x29); B(t.Scale); break;
            case TypeKind.DateTime2: B(0x2A); B(t.Scale); break;
            case TypeKind.DateTimeOffset: B(0x2B); B(t.Scale); break;
            case TypeKind.UniqueIdentifier: B(0x24); B(16); break;
            case TypeKind.Xml: B(0xF1); B(0); break;
            // Char columns are described as NCHAR with the length doubled, the same as NChar,
            // whereas SQL Server describes char(n) as BIGCHAR with its length in bytes.
            case TypeKind.NChar: case TypeKind.Char:
                B(0xEF); U16(Math.Min(t.Length, 4000) * 2); Bytes(Collation); break;
            // Binary, image and timestamp columns are all described as BIGVARBINARY, whereas SQL
            // Server uses BIGBINARY for binary and timestamp and its own IMAGE type for image.
            case TypeKind.VarBinary: case TypeKind.Binary: case TypeKind.Image: case TypeKind.Timestamp:
                B(0xA5); U16(t.IsMax || t.Length > 8000 ? 0xFFFF : t.Length); break;
            // Every remaining kind, varchar and ntext included, is described as NVARCHAR or its
            // max form, whereas SQL Server describes varchar as BIGVARCHAR and gives ntext its own
            // type.
            default:
                B(0xE7); U16(t.IsMax || t.Length > 4000 ? 0xFFFF : t.Length * 2); Bytes(Collation); break;
        }
    }

    static byte DecimalLength(int precision) => precision <= 9 ? (byte)5 : precision <= 19 ? (byte)9 : precision <= 28 ? (byte)13 : (byte)17;

    public void Row(IList<ResultColumn> cols, object[] values)
    {
        B(0xD1);
        for (int i = 0; i < cols.Count; i++) Value(cols[i].Type, values[i], cols[i].Nullable);
    }

    void Value(SqlType t, object v, bool nullable)
    {
        if (!nullable && FixedType(t) != 0 && v != null)
        {
            long at = ms.Position;
            Value(t, v, true);
            // drop the length byte that the nullable form starts with
            long end = ms.Position;
            byte[] buf = ms.GetBuffer();
            Array.Copy(buf, at + 1, buf, at, end - at - 1);
            ms.SetLength(end - 1);
            ms.Position = end - 1;
            return;
        }
        bool plp = t.Kind == TypeKind.Xml || ((t.IsString || t.IsBinary) && t.Kind is not (TypeKind.NChar or TypeKind.Char) && (t.IsMax || (t.IsString ? t.Length > 4000 : t.Length > 8000)));
        if (v == null)
        {
            if (plp) U64(ulong.MaxValue);
            else if (t.IsString || t.IsBinary) U16(0xFFFF);
            else B(0);
            return;
        }
        switch (t.Kind)
        {
            case TypeKind.TinyInt: B(1); B((byte)v); return;
            case TypeKind.SmallInt: B(2); U16((short)v); return;
            case TypeKind.Int: B(4); U32((uint)(int)v); return;
            case TypeKind.BigInt: B(8); U64((ulong)(long)v); return;
            case TypeKind.Bit: B(1); B((bool)v ? (byte)1 : (byte)0); return;
            case TypeKind.Real: B(4); Bytes(BitConverter.GetBytes((float)v)); return;
            case TypeKind.Float: B(8); Bytes(BitConverter.GetBytes((double)v)); return;
            case TypeKind.Money:
                {
                    long m = (long)decimal.Round((decimal)v * 10000m);
                    B(8); U32((uint)(m >> 32)); U32((uint)m); return;
                }
            case TypeKind.SmallMoney: B(4); U32((uint)(int)decimal.Round((decimal)v * 10000m)); return;
            case TypeKind.Decimal: case TypeKind.Numeric:
                {
                    decimal d = decimal.Round((decimal)v, t.Scale, MidpointRounding.AwayFromZero);
                    System.Numerics.BigInteger bi = new(decimal.Truncate(Math.Abs(d) * Pow10(t.Scale)));
                    byte len = DecimalLength(t.Precision);
                    byte[] raw = bi.ToByteArray();
                    byte[] mag = new byte[len - 1];
                    Array.Copy(raw, mag, Math.Min(raw.Length, mag.Length));
                    B(len); B(d < 0 ? (byte)0 : (byte)1); Bytes(mag); return;
                }
            case TypeKind.DateTime:
                {
                    DateTime dt = (DateTime)v;
                    int days = (int)(dt.Date - new DateTime(1900, 1, 1)).TotalDays;
                    uint ticks = (uint)Math.Round(dt.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
                    if (ticks >= 300u * 86400u) ticks = 300u * 86400u - 1;
                    B(8); U32((uint)days); U32(ticks); return;
                }
            case TypeKind.SmallDateTime:
                {
                    DateTime dt = (DateTime)v;
                    B(4); U16((int)(dt.Date - new DateTime(1900, 1, 1)).TotalDays); U16((int)dt.TimeOfDay.TotalMinutes); return;
                }
            case TypeKind.Date: B(3); Date3((DateTime)v); return;
            case TypeKind.Time: { TimeSpan ts = (TimeSpan)v; int n = TimeLength(t.Scale); B((byte)n); Time(ts, t.Scale, n); return; }
            case TypeKind.DateTime2:
                {
                    DateTime dt = (DateTime)v; int n = TimeLength(t.Scale);
                    B((byte)(n + 3)); Time(dt.TimeOfDay, t.Scale, n); Date3(dt); return;
                }
            case TypeKind.DateTimeOffset:
                {
                    DateTimeOffset o = (DateTimeOffset)v; int n = TimeLength(t.Scale);
                    DateTime utc = o.UtcDateTime;
                    B((byte)(n + 5)); Time(utc.TimeOfDay, t.Scale, n); Date3(utc); U16((short)o.Offset.TotalMinutes); return;
                }
            case TypeKind.UniqueIdentifier: B(16); Bytes(((Guid)v).ToByteArray()); return;
        }
        byte[] data = v is byte[] b ? b : Encoding.Unicode.GetBytes((string)v);
        if (plp)
        {
            U64((ulong)data.Length);
            if (data.Length > 0) { U32((uint)data.Length); Bytes(data); }
            U32(0);
        }
        else
        {
            int max = t.IsString ? Math.Min(t.Length, 4000) * 2 : Math.Min(t.Length, 8000);
            if (data.Length > max && max > 0) Array.Resize(ref data, max);
            U16(data.Length); Bytes(data);
        }
    }

    static decimal Pow10(int n) { decimal r = 1; for (int i = 0; i < n; i++) r *= 10; return r; }
    static int TimeLength(int scale) => scale <= 2 ? 3 : scale <= 4 ? 4 : 5;

    void Date3(DateTime d)
    {
        int days = (int)(d.Date - DateTime.MinValue).TotalDays;
        B((byte)days); B((byte)(days >> 8)); B((byte)(days >> 16));
    }

    void Time(TimeSpan ts, int scale, int n)
    {
        ulong units = (ulong)(ts.Ticks / (long)Math.Pow(10, 7 - scale));
        for (int i = 0; i < n; i++) B((byte)(units >> (8 * i)));
    }
}
