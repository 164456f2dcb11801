// Stand-in for SQL Server (written for this project's tests, not Microsoft's code).
// RpcReader: decodes an RPC request (MS-TDS 2.2.6.6) and its typed parameters.
using System.Text;

namespace SqlServerStandIn;

public sealed class RpcParameter
{
    public string Name = "";
    public SqlType Type;
    public object Value;   // .NET value or null
    public bool Output;
}

public sealed class RpcRequest
{
    public string ProcName = "";
    public List<RpcParameter> Parameters = new();
}

static class RpcReader
{
    static readonly string[] ProcIds = { "", "sp_cursor", "sp_cursoropen", "sp_cursorprepare", "sp_cursorexecute", "sp_cursorprepexec",
        "sp_cursorunprepare", "sp_cursorfetch", "sp_cursoroption", "sp_cursorclose", "sp_executesql", "sp_prepare", "sp_execute",
        "sp_prepexec", "sp_prepexecrpc", "sp_unprepare" };

    public static RpcRequest Read(byte[] d, int p)
    {
        RpcRequest r = new();
        int nameLen = U16(d, ref p);
        if (nameLen == 0xFFFF) r.ProcName = ProcIds[U16(d, ref p)];
        else { r.ProcName = Encoding.Unicode.GetString(d, p, nameLen * 2); p += nameLen * 2; }
        // The option flags (recompile, no-metadata and the like) are skipped unread, so none of
        // them changes how the call runs, unlike SQL Server, which honors them.
        p += 2; // option flags
        while (p < d.Length)
        {
            if (d[p] == 0x80 || d[p] == 0xFF) break; // next RPC of a batch: not used by SqlClient here
            RpcParameter prm = new();
            int n = d[p++];
            prm.Name = Encoding.Unicode.GetString(d, p, n * 2); p += n * 2;
            // Only the by-reference (output) bit of the status byte is read; the default-value
            // flag, which SQL Server honors, is ignored here.
            prm.Output = (d[p++] & 1) != 0;
            ReadTypedValue(d, ref p, prm);
            r.Parameters.Add(prm);
        }
        return r;
    }

    static int U16(byte[] d, ref int p) { int v = BitConverter.ToUInt16(d, p); p += 2; return v; }

    static void ReadTypedValue(byte[] d, ref int p, RpcParameter prm)
    {
        byte t = d[p++];
        switch (t)
        {
            case 0x26: { int len = d[p++]; prm.Type = len switch { 1 => new SqlType(TypeKind.TinyInt), 2 => new SqlType(TypeKind.SmallInt), 4 => SqlType.Int, _ => SqlType.BigInt }; prm.Value = Fixed(d, ref p, t); return; }
            case 0x30: prm.Type = new SqlType(TypeKind.TinyInt); prm.Value = (long)d[p++]; return;
            case 0x34: prm.Type = new SqlType(TypeKind.SmallInt); prm.Value = (long)BitConverter.ToInt16(d, p); p += 2; return;
            case 0x38: prm.Type = SqlType.Int; prm.Value = (long)BitConverter.ToInt32(d, p); p += 4; return;
            case 0x7F: prm.Type = SqlType.BigInt; prm.Value = BitConverter.ToInt64(d, p); p += 8; return;
            case 0x32: prm.Type = SqlType.Bit; prm.Value = d[p++] != 0; return;
            case 0x3E: prm.Type = SqlType.Float; prm.Value = BitConverter.ToDouble(d, p); p += 8; return;
            case 0x3B: prm.Type = new SqlType(TypeKind.Real); prm.Value = (double)BitConverter.ToSingle(d, p); p += 4; return;
            case 0x68: p++; prm.Type = SqlType.Bit; prm.Value = Fixed(d, ref p, t); return;
            case 0x6D: { int len = d[p++]; prm.Type = len == 4 ? new SqlType(TypeKind.Real) : SqlType.Float; prm.Value = Fixed(d, ref p, t); return; }
            case 0x6E: { int len = d[p++]; prm.Type = new SqlType(len == 4 ? TypeKind.SmallMoney : TypeKind.Money); prm.Value = Fixed(d, ref p, t); return; }
            case 0x6F: { int len = d[p++]; prm.Type = len == 4 ? new SqlType(TypeKind.SmallDateTime) : SqlType.DateTime; prm.Value = Fixed(d, ref p, t); return; }
            case 0x24: p++; prm.Type = SqlType.Guid; prm.Value = Fixed(d, ref p, t); return;
            case 0x6A: case 0x6C:
                {
                    p++; byte prec = d[p++], scale = d[p++];
                    prm.Type = new SqlType(t == 0x6A ? TypeKind.Decimal : TypeKind.Numeric, 0, prec, scale);
                    int len = d[p++];
                    if (len == 0) return;
                    bool positive = d[p] == 1;
                    byte[] mag = new byte[len]; Array.Copy(d, p + 1, mag, 0, len - 1);
                    decimal m = (decimal)new System.Numerics.BigInteger(mag);
                    for (int i = 0; i < scale; i++) m /= 10;
                    prm.Value = positive ? m : -m; p += len; return;
                }
            case 0x28: { prm.Type = new SqlType(TypeKind.Date); int len = d[p++]; if (len > 0) { prm.Value = Date3(d, p); p += len; } return; }
            case 0x29: case 0x2A: case 0x2B:
                {
                    byte scale = d[p++];
                    prm.Type = new SqlType(t == 0x29 ? TypeKind.Time : t == 0x2A ? TypeKind.DateTime2 : TypeKind.DateTimeOffset, 0, 0, scale) { Scale = scale };
                    int len = d[p++];
                    if (len == 0) return;
                    int tl = scale <= 2 ? 3 : scale <= 4 ? 4 : 5;
                    ulong units = 0;
                    for (int i = 0; i < tl; i++) units |= (ulong)d[p + i] << (8 * i);
                    TimeSpan ts = TimeSpan.FromTicks((long)units * (long)Math.Pow(10, 7 - scale));
                    if (t == 0x29) prm.Value = ts;
                    else
                    {
                        DateTime dt = Date3(d, p + tl).Add(ts);
                        // The offset is added onto the stored time and the result kept as a plain
                        // DateTime, so the offset itself is lost, unlike SQL Server's
                        // datetimeoffset, which keeps it.
                        if (t == 0x2B) { short off = BitConverter.ToInt16(d, p + tl + 3); prm.Value = dt.AddMinutes(off); }
                        else prm.Value = dt;
                    }
                    p += len; return;
                }
            case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
                {
                    int max = U16(d, ref p);
                    bool unicode = t is 0xE7 or 0xEF, chars = t is 0xE7 or 0xEF or 0xA7 or 0xAF;
                    if (chars) p += 5;
                    TypeKind kind = t switch { 0xE7 => TypeKind.NVarChar, 0xEF => TypeKind.NChar, 0xA7 => TypeKind.VarChar, 0xAF => TypeKind.Char, 0xA5 => TypeKind.VarBinary, _ => TypeKind.Binary };
                    prm.Type = new SqlType(kind, max == 0xFFFF ? -1 : unicode ? max / 2 : max);
                    byte[] raw = max == 0xFFFF ? Plp(d, ref p) : Short(d, ref p);
                    // Non-Unicode text is decoded as Latin-1 whatever the five collation bytes
                    // skipped above say, whereas SQL Server uses the collation's code page.
                    prm.Value = raw == null ? null : !chars ? raw : unicode ? Encoding.Unicode.GetString(raw) : Encoding.Latin1.GetString(raw);
                    return;
                }
            case 0xF1:
                {
                    byte schema = d[p++];
                    if (schema != 0) { p += d[p] * 2 + 1; p += d[p] * 2 + 1; p += BitConverter.ToUInt16(d, p) * 2 + 2; }
                    prm.Type = SqlType.Xml;
                    byte[] raw = Plp(d, ref p);
                    prm.Value = raw == null ? null : Encoding.Unicode.GetString(raw);
                    return;
                }
            case 0x23: case 0x63: case 0x22:
                {
                    p += 4; if (t != 0x22) p += 5;
                    prm.Type = new SqlType(t == 0x23 ? TypeKind.Text : t == 0x63 ? TypeKind.NText : TypeKind.Image, -1);
                    int len = BitConverter.ToInt32(d, p); p += 4;
                    if (len < 0) return;
                    byte[] raw = d[p..(p + len)]; p += len;
                    prm.Value = t == 0x22 ? raw : t == 0x63 ? Encoding.Unicode.GetString(raw) : Encoding.Latin1.GetString(raw);
                    return;
                }
            case 0x1F: prm.Type = SqlType.Int; return;
        }
        // Types with no case above, such as table-valued parameters or sql_variant, end here with
        // error 8009, though SQL Server accepts them.
        throw new SqlError(8009, $"The incoming tabular data stream (TDS) remote procedure call (RPC) protocol stream is incorrect. Parameter \"{prm.Name}\": data type 0x{t:X2} is unknown.");
    }

    static DateTime Date3(byte[] d, int p) => DateTime.MinValue.AddDays(d[p] | (d[p + 1] << 8) | (d[p + 2] << 16));

    static object Fixed(byte[] d, ref int p, byte t)
    {
        int len = d[p++];
        if (len == 0) return null;
        int at = p; p += len;
        switch (t)
        {
            case 0x26: return len switch { 1 => (long)d[at], 2 => (long)BitConverter.ToInt16(d, at), 4 => (long)BitConverter.ToInt32(d, at), _ => BitConverter.ToInt64(d, at) };
            case 0x68: return d[at] != 0;
            case 0x6D: return len == 4 ? BitConverter.ToSingle(d, at) : BitConverter.ToDouble(d, at);
            case 0x6E:
                if (len == 4) return BitConverter.ToInt32(d, at) / 10000m;
                return (((long)BitConverter.ToInt32(d, at) << 32) | BitConverter.ToUInt32(d, at + 4)) / 10000m;
            case 0x6F:
                if (len == 4) return new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(d, at)).AddMinutes(BitConverter.ToUInt16(d, at + 2));
                return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(d, at)).AddTicks((long)Math.Round(BitConverter.ToUInt32(d, at + 4) * (TimeSpan.TicksPerSecond / 300.0)));
            case 0x24: return new Guid(d[at..(at + 16)]);
        }
        return null;
    }

    static byte[] Short(byte[] d, ref int p)
    {
        int len = U16(d, ref p);
        if (len == 0xFFFF) return null;
        byte[] r = d[p..(p + len)]; p += len; return r;
    }

    static byte[] Plp(byte[] d, ref int p)
    {
        ulong total = BitConverter.ToUInt64(d, p); p += 8;
        if (total == ulong.MaxValue) return null;
        MemoryStream ms = new();
        while (true)
        {
            int chunk = BitConverter.ToInt32(d, p); p += 4;
            if (chunk == 0) break;
            ms.Write(d, p, chunk); p += chunk;
        }
        return ms.ToArray();
    }
}
