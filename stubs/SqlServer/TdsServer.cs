// Stand-in for SQL Server (written for this project's tests, not Microsoft's code).
// TdsServer: listens on 127.0.0.1 and speaks TDS 7.4 (MS-TDS) to Microsoft.Data.SqlClient; the work goes to SQLite.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;

namespace SqlServerStandIn;

public sealed class TdsServer : IDisposable
{
    readonly TcpListener listener;
    readonly CancellationTokenSource stop = new();
    readonly List<TcpClient> clients = new();
    int nextSpid = 51;

    public Server Engine { get; }
    /// <summary>The port listened on (the one asked for, or the one picked when 0 was asked).</summary>
    public int Port { get; private set; }
    public bool Log { get; set; }

    public TdsServer(int port, string dataFolder, string saPassword)
    {
        Engine = new Server(dataFolder, saPassword);
        listener = new TcpListener(IPAddress.Loopback, port);
        Port = port;
    }

    public void Start()
    {
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        _ = AcceptLoop();
    }

    async Task AcceptLoop()
    {
        while (!stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(stop.Token); }
            catch { return; }
            client.NoDelay = true;
            lock (clients) clients.Add(client);
            int spid = Interlocked.Increment(ref nextSpid);
            _ = Task.Run(async () =>
            {
                try { await new TdsConnection(this, client, spid).Run(stop.Token); }
                catch (Exception ex) { if (Log) Console.Error.WriteLine($"[{spid}] {ex.GetType().Name}: {ex.Message}"); }
                finally { lock (clients) clients.Remove(client); client.Dispose(); }
            });
        }
    }

    public void Dispose()
    {
        stop.Cancel();
        try { listener.Stop(); } catch { }
        lock (clients) foreach (TcpClient c in clients.ToArray()) c.Dispose();
        Engine.Dispose();
    }
}

/// <summary>One client connection: packets in, messages dispatched, responses out.</summary>
sealed class TdsConnection
{
    const byte PktBatch = 1, PktRpc = 3, PktResponse = 4, PktAttention = 6, PktLogin7 = 16, PktPrelogin = 18;

    readonly TdsServer server;
    readonly TcpClient client;
    readonly NetworkStream stream;
    readonly int spid;
    readonly Channel<(byte type, byte status, byte[] data)> inbox = Channel.CreateUnbounded<(byte, byte, byte[])>();
    readonly SemaphoreSlim sendLock = new(1, 1);
    int packetSize = 4096;
    Session session;

    public TdsConnection(TdsServer server, TcpClient client, int spid)
    {
        this.server = server; this.client = client; this.spid = spid;
        stream = client.GetStream();
    }

    public async Task Run(CancellationToken ct)
    {
        Task reader = ReadLoop(ct);
        try
        {
            await foreach (var (type, status, data) in inbox.Reader.ReadAllAsync(ct))
            {
                TdsWriter w = new();
                switch (type)
                {
                    case PktPrelogin: Prelogin(w); break;
                    case PktLogin7: if (!Login(data, w)) { await Send(w); return; } break;
                    case PktAttention:
                        session?.ClearCancel();
                        w.Done(TdsWriter.DoneToken, TdsWriter.DoneAttn, 0, 0);
                        break;
                    case PktBatch or PktRpc:
                        if (session == null) return;
                        if ((status & 0x18) != 0) { session.Reset(); w.EnvResetAck(); }
                        if (session.Cancelled) break; // an attention is queued for this request
                        try { Dispatch(type, data, w); }
                        catch (Exception ex) when (ex is not OperationCanceledException)
                        {
                            w.Message(true, 50000, 1, 16, "Internal error of the SQL Server stand-in: " + ex.Message);
                            w.Done(TdsWriter.DoneToken, TdsWriter.DoneError, 0, 0);
                        }
                        break;
                }
                await Send(w);
            }
        }
        finally
        {
            session?.Dispose();
            client.Close();
            await reader.ContinueWith(_ => { });
        }
    }

    void Dispatch(byte type, byte[] data, TdsWriter w)
    {
        int pos = SkipAllHeaders(data);
        if (type == PktBatch)
        {
            string sql = Encoding.Unicode.GetString(data, pos, data.Length - pos);
            if (server.Log) Console.Error.WriteLine($"[{spid}] BATCH {sql}");
            session.ExecuteBatch(sql, w);
        }
        else
        {
            RpcRequest rpc = RpcReader.Read(data, pos);
            if (server.Log) Console.Error.WriteLine($"[{spid}] RPC {rpc.ProcName} {string.Join(", ", rpc.Parameters.Select(p => p.Name + "=" + p.Value))}");
            session.ExecuteRpc(rpc, w);
        }
    }

    static int SkipAllHeaders(byte[] data)
    {
        if (data.Length < 4) return 0;
        int total = BitConverter.ToInt32(data, 0);
        // A request without an ALL_HEADERS block is still accepted and read from offset 0, whereas
        // SQL Server requires that block from TDS 7.2 clients.
        return total >= 4 && total <= data.Length ? total : 0;
    }

    async Task ReadLoop(CancellationToken ct)
    {
        byte[] header = new byte[8];
        MemoryStream message = new();
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await stream.ReadExactlyAsync(header, ct);
                int length = (header[2] << 8) | header[3];
                byte[] body = new byte[length - 8];
                await stream.ReadExactlyAsync(body, ct);
                byte type = header[0], status = header[1];
                if (type == PktAttention)
                {
                    session?.Cancel();
                    await inbox.Writer.WriteAsync((type, status, Array.Empty<byte>()), ct);
                    continue;
                }
                if (message.Length == 0) messageStatus = status;
                message.Write(body);
                if ((status & 0x01) != 0)
                {
                    await inbox.Writer.WriteAsync((type, messageStatus, message.ToArray()), ct);
                    message.SetLength(0);
                }
            }
        }
        catch { }
        finally { inbox.Writer.TryComplete(); }
    }
    byte messageStatus;

    async Task Send(TdsWriter w)
    {
        byte[] data = w.ToArray();
        await sendLock.WaitAsync();
        try
        {
            int pos = 0, packetId = 1, max = packetSize - 8;
            do
            {
                int n = Math.Min(max, data.Length - pos);
                byte[] pkt = new byte[n + 8];
                pkt[0] = PktResponse;
                pkt[1] = (byte)(pos + n >= data.Length ? 1 : 0);
                pkt[2] = (byte)((n + 8) >> 8); pkt[3] = (byte)(n + 8);
                pkt[4] = (byte)(spid >> 8); pkt[5] = (byte)spid;
                pkt[6] = (byte)packetId++;
                Array.Copy(data, pos, pkt, 8, n);
                await stream.WriteAsync(pkt);
                pos += n;
            } while (pos < data.Length);
            await stream.FlushAsync();
        }
        finally { sendLock.Release(); }
    }

    // ---------------------------------------------------------------- PRELOGIN and LOGIN7

    void Prelogin(TdsWriter w)
    {
        // Options: VERSION, ENCRYPTION (ENCRYPT_NOT_SUP), INSTOPT, THREADID, MARS; then the terminator.
        byte[][] values = { new byte[] { 16, 0, 0x0F, 0xA0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, Array.Empty<byte>(), new byte[] { 0 } };
        // ENCRYPTION is answered with 2, not supported, so a client that demands encryption ends
        // the connection, where SQL Server would negotiate TLS.
        int offset = values.Length * 5 + 1;
        MemoryStream ms = new();
        for (int i = 0; i < values.Length; i++)
        {
            ms.WriteByte((byte)i);
            ms.WriteByte((byte)(offset >> 8)); ms.WriteByte((byte)offset);
            ms.WriteByte((byte)(values[i].Length >> 8)); ms.WriteByte((byte)values[i].Length);
            offset += values[i].Length;
        }
        ms.WriteByte(0xFF);
        foreach (byte[] v in values) ms.Write(v);
        w.Raw(ms.ToArray());
    }

    bool Login(byte[] d, TdsWriter w)
    {
        string Str(int at)
        {
            int off = BitConverter.ToUInt16(d, at), len = BitConverter.ToUInt16(d, at + 2);
            return len == 0 ? "" : Encoding.Unicode.GetString(d, off, len * 2);
        }
        int requested = BitConverter.ToInt32(d, 8);
        string user = Str(40), database = Str(68), app = Str(48), host = Str(36);
        int pwOff = BitConverter.ToUInt16(d, 44), pwLen = BitConverter.ToUInt16(d, 46);
        byte[] pw = new byte[pwLen * 2];
        for (int i = 0; i < pw.Length; i++)
        {
            byte b = (byte)(d[pwOff + i] ^ 0xA5);
            pw[i] = (byte)((b << 4) | (b >> 4));
        }
        string password = Encoding.Unicode.GetString(pw);
        if (server.Log) Console.Error.WriteLine($"[{spid}] LOGIN {user} db={database} app={app} host={host}");

        string failure = server.Engine.CheckLogin(user, password);
        if (failure != null)
        {
            w.Message(true, 18456, 1, 14, $"Login failed for user '{user}'.", "", 1);
            w.Done(TdsWriter.DoneToken, TdsWriter.DoneError, 0, 0);
            return false;
        }
        try
        {
            session = new Session(server.Engine, user, database);
        }
        catch (SqlError e)
        {
            w.Message(true, e.Number, 1, e.Class, e.Message);
            w.Message(true, 18456, 1, 14, $"Login failed for user '{user}'.");
            w.Done(TdsWriter.DoneToken, TdsWriter.DoneError, 0, 0);
            return false;
        }
        if (requested >= 512 && requested <= 32767) packetSize = requested;
        w.EnvChange(1, session.DatabaseName, "master");
        w.Message(false, 5701, 2, 0, $"Changed database context to '{session.DatabaseName}'.");
        w.EnvCollation();
        w.EnvChange(2, "us_english", "");
        w.Message(false, 5703, 1, 0, "Changed language setting to us_english.");
        w.LoginAck("Microsoft SQL Server");
        w.EnvChange(4, packetSize.ToString(), "4096");
        w.Done(TdsWriter.DoneToken, 0, 0, 0);
        return true;
    }
}
