// SqlServerStandIn: a stand-in for Microsoft SQL Server, used for development and tests where
// SQL Server cannot run. It speaks just enough TDS (MS-TDS) and SQL Server Browser (MC-SQLR)
// for Mono's System.Data.SqlClient, and runs every statement it receives on SQLite files,
// one file per database: <datadir>/<database>.db. The T-SQL subset it accepts is in TSql.cs.
//
//   mono SqlServerStandIn.exe serve <datadir> [port]              TDS on 127.0.0.1:port (14330),
//                                                                 browser on UDP 127.0.0.1:1434
//   mono SqlServerStandIn.exe run <datadir> <database> <script.sql>   run a script (GO batches)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStandIn
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length >= 2 && args[0] == "serve") return Serve(args[1], args.Length > 2 ? int.Parse(args[2]) : 14330);
            if (args.Length == 4 && args[0] == "run") return RunScript(args[1], args[2], args[3]);
            Console.Error.WriteLine("usage: SqlServerStandIn.exe serve <datadir> [port]\n       SqlServerStandIn.exe run <datadir> <database> <script.sql>");
            return 2;
        }

        static int Serve(string dataDir, int port)
        {
            dataDir = Path.GetFullPath(dataDir);
            Directory.CreateDirectory(dataDir);
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            StartBrowser(port);
            Console.WriteLine("listening on 127.0.0.1:" + port + " (data in " + dataDir + ")");
            Console.Out.Flush();
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => new TdsSession(client, dataDir).Run()) { IsBackground = true }.Start();
            }
        }

        /// <summary>SQL Server Browser (MC-SQLR): tells the client the TCP port of any instance it names.</summary>
        static void StartBrowser(int port)
        {
            // Mono sets SO_REUSEADDR by default; a second server must not share the browser port.
            var udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ExclusiveAddressUse = true };
            try { udp.Bind(new IPEndPoint(IPAddress.Loopback, 1434)); }
            catch (SocketException e) { Console.Error.WriteLine("browser not started (udp 1434): " + e.Message); return; }
            new Thread(() =>
            {
                var buffer = new byte[1024];
                while (true)
                {
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    int length;
                    try { length = udp.ReceiveFrom(buffer, ref from); } catch (SocketException) { continue; }
                    var req = buffer.Take(length).ToArray();
                    if (req.Length == 0 || req[0] < 2 || req[0] > 4) continue;
                    string instance = req[0] == 4 ? Encoding.ASCII.GetString(req, 1, req.Length - 1).Split('\0')[0] : "MSSQLSERVER";
                    byte[] text = Encoding.ASCII.GetBytes("ServerName;" + Environment.MachineName + ";InstanceName;" + instance
                        + ";IsClustered;No;Version;15.0.2000.5;tcp;" + port + ";;");
                    var resp = new byte[3 + text.Length];
                    resp[0] = 0x05;
                    resp[1] = (byte)text.Length;
                    resp[2] = (byte)(text.Length >> 8);
                    text.CopyTo(resp, 3);
                    udp.SendTo(resp, from);
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>Runs a T-SQL script, batch by batch (GO lines), into <datadir>/<database>.db.</summary>
        static int RunScript(string dataDir, string database, string file)
        {
            Directory.CreateDirectory(dataDir);
            string path = Path.Combine(dataDir, database + ".db");
            var lines = File.ReadAllLines(file);
            using (var engine = new Engine(path))
            {
                var batch = new StringBuilder();
                int start = 1, count = 0;
                for (int i = 0; i <= lines.Length; i++)
                {
                    bool go = i == lines.Length || Regex.IsMatch(lines[i], @"^\s*GO\s*(\d+\s*)?(--.*)?$", RegexOptions.IgnoreCase);
                    if (!go) { batch.AppendLine(lines[i]); continue; }
                    try
                    {
                        if (batch.ToString().Trim().Length > 0) count++;
                        engine.RunBatch(batch.ToString(), null, false, r => { });
                    }
                    catch (SqlError e)
                    {
                        Console.Error.WriteLine(file + ": batch at line " + start + ": Msg " + e.Number + ": " + e.Message);
                        return 1;
                    }
                    batch.Clear();
                    start = i + 2;
                }
                Console.WriteLine("ran " + count + " batches of " + file + " into " + path);
            }
            return 0;
        }
    }

    /// <summary>One TDS client connection, with its own SQLite connection.</summary>
    class TdsSession
    {
        const byte Batch = 1, Rpc = 3, Reply = 4, Attention = 6, Login7 = 16, Prelogin = 18;
        const byte DoneToken = 0xFD, DoneProcToken = 0xFE, DoneInProcToken = 0xFF;
        const ushort DoneError = 2, DoneCount = 0x10, DoneAttn = 0x20;
        // PRELOGIN reply: options VERSION 15.0.2000, ENCRYPTION = 2 (not supported), INSTOPT = 0 (OK), MARS = 0.
        static readonly byte[] PreloginReply = {
            0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 2, 0, 0 };
        readonly TcpClient client;
        readonly Stream net;
        readonly string dataDir;
        Engine engine;
        int packetSize = 4096;

        public TdsSession(TcpClient client, string dataDir)
        {
            this.client = client;
            this.dataDir = dataDir;
            net = client.GetStream();
        }

        public void Run()
        {
            try
            {
                byte type;
                byte[] msg;
                while (ReadMessage(out type, out msg))
                {
                    var w = new TdsWriter();
                    int newPacketSize = packetSize;
                    if (type == Prelogin) w.Write(PreloginReply);
                    else if (type == Login7)
                    {
                        if (!Login(msg, w, ref newPacketSize)) { Send(w.ToArray()); break; }
                    }
                    else if (type == Attention) w.Done(DoneToken, DoneAttn, 0, 0);
                    else if ((type == Batch || type == Rpc) && engine != null) Execute(type, msg, w);
                    else
                    {
                        w.Error(40000, "Unsupported TDS request (packet type " + type + ").", 16);
                        w.Done(DoneToken, DoneError, 0, 0);
                    }
                    Send(w.ToArray());
                    packetSize = newPacketSize;
                }
            }
            catch (IOException) { }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                if (engine != null) engine.Dispose();
                client.Close();
            }
        }

        /// <summary>Reads one message, joining its packets up to the one with the EOM status bit.</summary>
        bool ReadMessage(out byte type, out byte[] payload)
        {
            var ms = new MemoryStream();
            var header = new byte[8];
            type = 0;
            payload = null;
            while (true)
            {
                if (!ReadFull(header)) return false;
                type = header[0];
                int length = (header[2] << 8) | header[3];
                if (length < 8) return false;
                var body = new byte[length - 8];
                if (!ReadFull(body)) return false;
                ms.Write(body, 0, body.Length);
                if ((header[1] & 1) != 0) break;
            }
            payload = ms.ToArray();
            return true;
        }

        bool ReadFull(byte[] buf)
        {
            for (int off = 0, n; off < buf.Length; off += n)
                if ((n = net.Read(buf, off, buf.Length - off)) <= 0) return false;
            return true;
        }

        /// <summary>Sends a reply message, split into packets of the negotiated size.</summary>
        void Send(byte[] data)
        {
            int chunk = packetSize - 8;
            byte id = 1;
            for (int off = 0; ; off += chunk)
            {
                int n = Math.Min(chunk, data.Length - off);
                bool last = off + n >= data.Length;
                var packet = new byte[8 + n];
                packet[0] = Reply;
                packet[1] = (byte)(last ? 1 : 0);
                packet[2] = (byte)((n + 8) >> 8);
                packet[3] = (byte)(n + 8);
                packet[6] = id++;
                Array.Copy(data, off, packet, 8, n);
                net.Write(packet, 0, packet.Length);
                if (last) break;
            }
            net.Flush();
        }

        /// <summary>LOGIN7: any user and password; the catalog must exist as <datadir>/<catalog>.db.</summary>
        bool Login(byte[] msg, TdsWriter w, ref int newPacketSize)
        {
            uint tdsVersion = BitConverter.ToUInt32(msg, 4);
            int requested = BitConverter.ToInt32(msg, 8);
            string user = LoginString(msg, 40), database = LoginString(msg, 68);
            if (database.Length == 0) database = "master";
            string path = Path.Combine(dataDir, database + ".db");
            if (!File.Exists(path))  // catalog names are case-insensitive, as on SQL Server
                path = Directory.GetFiles(dataDir, "*.db").FirstOrDefault(f => Path.GetFileName(f).Equals(database + ".db", StringComparison.OrdinalIgnoreCase)) ?? path;
            bool valid = database.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && !database.Contains("..") && File.Exists(path);
            if (valid)
            {
                try { engine = new Engine(path); }
                catch (SqlError) { valid = false; }
            }
            if (!valid)
            {
                w.Error(4060, "Cannot open database \"" + database + "\" requested by the login. The login failed.", 11);
                w.Error(18456, "Login failed for user '" + user + "'.", 14);
                w.Done(DoneToken, DoneError, 0, 0);
                return false;
            }
            newPacketSize = requested >= 512 && requested <= 32767 ? requested : 4096;
            w.EnvChange(1, database, "master");
            w.EnvChangeCollation();
            const string prog = "Microsoft SQL Server";
            w.Write((byte)0xAD);
            w.Write((ushort)(1 + 4 + 1 + 2 * prog.Length + 4));
            w.Write((byte)1);
            w.WriteBigEndian(tdsVersion);
            w.BVarChar(prog);
            w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            w.EnvChange(4, newPacketSize.ToString(), "4096");
            w.Done(DoneToken, 0, 0, 0);
            return true;
        }

        static string LoginString(byte[] msg, int at)
        {
            int offset = BitConverter.ToUInt16(msg, at), length = BitConverter.ToUInt16(msg, at + 2);
            return Encoding.Unicode.GetString(msg, offset, length * 2);
        }

        /// <summary>A SQL batch or an RPC (sp_executesql, or a stored procedure by name).</summary>
        void Execute(byte type, byte[] msg, TdsWriter w)
        {
            bool rpc = type == Rpc;
            try
            {
                var r = new TdsReader(msg, SkipAllHeaders(msg));
                if (!rpc) engine.RunBatch(r.Chars((msg.Length - r.Pos) / 2), null, false, s => WriteResult(w, s));
                else
                {
                    int nameLength = r.UShort();
                    // Only ProcID 10 (sp_executesql) is run here. SQL Server also runs the other
                    // special procedures that TDS names by ProcID, such as sp_prepare and
                    // sp_execute, but here these end as an unknown procedure name.
                    string proc = nameLength == 0xFFFF ? (r.UShort() == 10 ? "sp_executesql" : "unsupported system procedure") : r.Chars(nameLength);
                    r.UShort();
                    var args = new List<KeyValuePair<string, object>>();
                    while (r.Pos < msg.Length && msg[r.Pos] != 0x80 && msg[r.Pos] != 0xFF)
                    {
                        string name = r.Chars(r.Byte());
                        r.Byte();
                        args.Add(new KeyValuePair<string, object>(name.Length > 0 ? name : null, r.Value()));
                    }
                    if (proc.Split('.').Last().Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                    {
                        var prm = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        foreach (var a in args.Skip(2).Where(a => a.Key != null)) prm[a.Key] = a.Value;
                        engine.RunBatch(Engine.Text(args[0].Value), prm, true, s => WriteResult(w, s));
                    }
                    else engine.CallProc(proc.Split('.').Last().Trim('[', ']'), args, s => WriteResult(w, s));
                    // The return status is always 0 in this stub, whereas SQL Server sends the
                    // value that the procedure actually returned.
                    w.ReturnStatus(0);
                }
                if (rpc) w.Done(DoneProcToken, 0, 0xE0, 0);
                else if (!w.HasDone) w.Done(DoneToken, 0, 0, 0);
            }
            catch (Exception e)
            {
                var se = e as SqlError ?? new SqlError(50000, e.Message);
                // Every failure is reported with severity 16 in this stub. SQL Server sends each
                // error with its own severity and state.
                w.Error(se.Number, se.Message, 16);
                w.Done(rpc ? DoneProcToken : DoneToken, DoneError, 0, 0);
            }
        }

        static int SkipAllHeaders(byte[] msg)
        {
            int total = msg.Length >= 4 ? BitConverter.ToInt32(msg, 0) : 0;
            return total >= 4 && total <= msg.Length ? total : 0;
        }

        static void WriteResult(TdsWriter w, StatementResult r)
        {
            byte token = r.InProc ? DoneInProcToken : DoneToken;
            if (r.Rows != null) WriteRows(w, r.Rows);
            w.Done(token, (ushort)(r.Count >= 0 ? DoneCount : 0), r.CurCmd, Math.Max(r.Count, 0));
        }

        enum Kind { Int4, Int8, Bit, Float, Date, Text, TextMax, Binary }

        static void WriteRows(TdsWriter w, ResultSet rs)
        {
            int n = rs.Names.Length;
            var kinds = new Kind[n];
            w.Write((byte)0x81);
            w.Write((ushort)n);
            for (int c = 0; c < n; c++)
            {
                kinds[c] = ColumnKind(rs.DeclTypes[c], rs.Rows.Select(row => row[c]).ToList());
                w.Write(0);
                w.Write((ushort)1);
                switch (kinds[c])
                {
                    case Kind.Int4: w.Write(new byte[] { 0x26, 4 }); break;
                    case Kind.Int8: w.Write(new byte[] { 0x26, 8 }); break;
                    case Kind.Bit: w.Write(new byte[] { 0x68, 1 }); break;
                    // Decimal, numeric and money columns go out as 8-byte float in this stub. SQL
                    // Server sends them as decimal or money, so a client here reads a double where
                    // it would read a decimal.
                    case Kind.Float: w.Write(new byte[] { 0x6D, 8 }); break;
                    // Every date-like column goes out as the old datetime type here, so date,
                    // datetime2 and datetimeoffset columns come back as DateTime with datetime
                    // precision. SQL Server keeps each of these types.
                    case Kind.Date: w.Write(new byte[] { 0x6F, 8 }); break;
                    case Kind.Binary: w.Write((byte)0xA5); w.Write((ushort)0xFFFF); break;
                    default:
                        w.Write((byte)0xE7);
                        w.Write((ushort)(kinds[c] == Kind.Text ? 8000 : 0xFFFF));
                        w.Write(TdsWriter.Collation);
                        break;
                }
                string name = rs.Names[c] ?? "";
                w.BVarChar(name.Length > 128 ? name.Substring(0, 128) : name);
            }
            foreach (var row in rs.Rows)
            {
                w.Write((byte)0xD1);
                for (int c = 0; c < n; c++) WriteValue(w, kinds[c], row[c]);
            }
        }

        /// <summary>The TDS type of a column: from its declared SQLite type if every value fits, else from the values.</summary>
        static Kind ColumnKind(string decl, List<object> values)
        {
            string d = (decl ?? "").ToLowerInvariant();
            Kind k = d.Length == 0 ? Infer(values)
                : d.Contains("int") ? (d.Contains("bigint") ? Kind.Int8 : Kind.Int4)
                : d.StartsWith("bit") ? Kind.Bit
                : d.Contains("date") ? Kind.Date
                : new[] { "float", "real", "double", "dec", "numeric", "money" }.Any(d.Contains) ? Kind.Float
                : new[] { "binary", "image", "blob" }.Any(d.Contains) ? Kind.Binary
                : Kind.Text;
            if (k != Kind.Text && !values.All(v => Fits(k, v))) k = Infer(values);
            if (k == Kind.Text && values.Any(v => v != null && Engine.Text(v).Length > 4000)) k = Kind.TextMax;
            return k;
        }

        static Kind Infer(List<object> values)
        {
            var present = values.Where(v => v != null).ToList();
            if (present.Count > 0 && present.All(v => v is byte[])) return Kind.Binary;
            if (present.Count == 0 || !present.All(v => v is long || v is double)) return Kind.Text;
            if (!present.All(v => v is long)) return Kind.Float;
            return present.All(v => Fits(Kind.Int4, v)) ? Kind.Int4 : Kind.Int8;
        }

        static bool Fits(Kind k, object v)
        {
            long l;
            double d;
            DateTime t;
            if (v == null) return true;
            switch (k)
            {
                case Kind.Int4: return Engine.TryLong(v, out l) && l >= int.MinValue && l <= int.MaxValue;
                case Kind.Int8: case Kind.Bit: return Engine.TryLong(v, out l);
                case Kind.Float: return Engine.TryDouble(v, out d);
                case Kind.Date: return Engine.TryDate(v, out t) && t.Year >= 1753;
                case Kind.Binary: return v is byte[];
                default: return true;
            }
        }

        static void WriteValue(TdsWriter w, Kind k, object v)
        {
            long l;
            double d;
            DateTime t;
            if (v == null)
            {
                if (k == Kind.Text) w.Write((ushort)0xFFFF);
                else if (k == Kind.TextMax || k == Kind.Binary) w.Write(ulong.MaxValue);
                else w.Write((byte)0);
                return;
            }
            switch (k)
            {
                case Kind.Int4: Engine.TryLong(v, out l); w.Write((byte)4); w.Write((int)l); break;
                case Kind.Int8: Engine.TryLong(v, out l); w.Write((byte)8); w.Write(l); break;
                case Kind.Bit: Engine.TryLong(v, out l); w.Write((byte)1); w.Write((byte)(l != 0 ? 1 : 0)); break;
                case Kind.Float: Engine.TryDouble(v, out d); w.Write((byte)8); w.Write(d); break;
                case Kind.Date:
                    Engine.TryDate(v, out t);
                    int days = (t.Date - new DateTime(1900, 1, 1)).Days;
                    long ticks = (long)Math.Round(t.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
                    if (ticks >= 300L * 86400) { days++; ticks = 0; }
                    w.Write((byte)8);
                    w.Write(days);
                    w.Write((int)ticks);
                    break;
                case Kind.Text:
                    byte[] text = Encoding.Unicode.GetBytes(Engine.Text(v));
                    w.Write((ushort)text.Length);
                    w.Write(text);
                    break;
                default:
                    byte[] data = k == Kind.Binary ? (byte[])v : Encoding.Unicode.GetBytes(Engine.Text(v));
                    w.Write((ulong)data.Length);
                    if (data.Length > 0) { w.Write(data.Length); w.Write(data); }
                    w.Write(0);
                    break;
            }
        }
    }

    /// <summary>Builds the tokens of a reply message (little-endian unless stated).</summary>
    class TdsWriter : BinaryWriter
    {
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };  // SQL_Latin1_General_CP1_CI_AS
        int lastDone = -1;

        public TdsWriter() : base(new MemoryStream()) { }

        public bool HasDone { get { return lastDone >= 0; } }

        public byte[] ToArray() { Flush(); return ((MemoryStream)BaseStream).ToArray(); }

        public void WriteBigEndian(ushort v) { Write((byte)(v >> 8)); Write((byte)v); }

        public void WriteBigEndian(uint v) { WriteBigEndian((ushort)(v >> 16)); WriteBigEndian((ushort)v); }

        public void BVarChar(string s) { Write((byte)s.Length); Write(Encoding.Unicode.GetBytes(s)); }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            Write((byte)0xE3);
            Write((ushort)(3 + 2 * (newValue.Length + oldValue.Length)));
            Write(type);
            BVarChar(newValue);
            BVarChar(oldValue);
        }

        public void EnvChangeCollation()
        {
            Write(new byte[] { 0xE3, 8, 0, 7, 5 });
            Write(Collation);
            Write((byte)0);
        }

        public void Error(int number, string message, byte severity)
        {
            string server = Environment.MachineName;
            Write((byte)0xAA);
            Write((ushort)(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 2 * server.Length + 1 + 4));
            Write(number);
            Write((byte)1);
            Write(severity);
            Write((ushort)message.Length);
            Write(Encoding.Unicode.GetBytes(message));
            BVarChar(server);
            BVarChar("");
            // The line number is always 1 here and the state is always 1. SQL Server reports the
            // line of the batch on which the error occurred.
            Write(1);
        }

        public void ReturnStatus(int value) { Write((byte)0x79); Write(value); }

        /// <summary>A DONE-type token; the one written before it gets the DONE_MORE bit.</summary>
        public void Done(byte token, ushort status, ushort curCmd, long count)
        {
            Flush();
            if (lastDone >= 0) ((MemoryStream)BaseStream).GetBuffer()[lastDone] |= 1;
            Write(token);
            lastDone = (int)BaseStream.Position;
            Write(status);
            Write(curCmd);
            Write(count);
        }
    }

    /// <summary>Reads RPC requests: names and typed parameter values (as long, double, string, byte[] or null).</summary>
    class TdsReader
    {
        static readonly Encoding Ansi = GetAnsi();
        readonly byte[] b;
        public int Pos;

        public TdsReader(byte[] data, int pos) { b = data; Pos = pos; }

        static Encoding GetAnsi()
        {
            try { return Encoding.GetEncoding(1252); } catch (Exception) { return Encoding.GetEncoding(28591); }
        }

        public byte Byte() { return b[Pos++]; }
        public int UShort() { Pos += 2; return BitConverter.ToUInt16(b, Pos - 2); }
        byte[] Bytes(int n) { var r = new byte[n]; Array.Copy(b, Pos, r, 0, n); Pos += n; return r; }
        public string Chars(int n) { Pos += 2 * n; return Encoding.Unicode.GetString(b, Pos - 2 * n, 2 * n); }

        long Integer(int n)
        {
            long v = 0;
            for (int i = n - 1; i >= 0; i--) v = (v << 8) | b[Pos + i];
            Pos += n;
            return v;
        }

        /// <summary>TYPE_INFO followed by the value.</summary>
        public object Value()
        {
            byte type = Byte();
            int fixedIndex = Array.IndexOf(new byte[] { 0x30, 0x32, 0x34, 0x38, 0x7F, 0x3B, 0x3E, 0x3D, 0x3A, 0x3C, 0x7A }, type);
            if (type == 0x1F) return null;
            if (fixedIndex >= 0)
                return Scalar(new byte[] { 0x26, 0x68, 0x26, 0x26, 0x26, 0x6D, 0x6D, 0x6F, 0x6F, 0x6E, 0x6E }[fixedIndex],
                    new[] { 1, 1, 2, 4, 8, 4, 8, 8, 4, 8, 4 }[fixedIndex]);
            switch (type)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24:
                    {
                        Byte();
                        int n = Byte();
                        return n == 0 ? null : Scalar(type, n);
                    }
                case 0x6A: case 0x6C:
                    {
                        Pos += 2;
                        int scale = Byte(), n = Byte();
                        if (n == 0) return null;
                        bool positive = Byte() == 1;
                        long lo = Integer(4), mid = n > 5 ? Integer(4) : 0, hi = n > 9 ? Integer(4) : 0;
                        Pos += Math.Max(0, n - 13);
                        return (double)new decimal((int)lo, (int)mid, (int)hi, !positive, (byte)scale);
                    }
                case 0x28: case 0x29: case 0x2A: case 0x2B:
                    {
                        int scale = type == 0x28 ? 0 : Byte(), n = Byte();
                        if (n == 0) return null;
                        int timeBytes = type == 0x28 ? 0 : scale <= 2 ? 3 : scale <= 4 ? 4 : 5;
                        long time = Integer(timeBytes) * (long)Math.Pow(10, 7 - scale);
                        if (type == 0x29) return new TimeSpan(time).ToString(@"hh\:mm\:ss");
                        var date = new DateTime(1, 1, 1).AddDays(Integer(3)).AddTicks(time);
                        if (type == 0x2B) date = date.AddMinutes((short)Integer(2));
                        return type == 0x28 ? date.ToString("yyyy-MM-dd") : Engine.FormatDate(date);
                    }
                case 0xA5: case 0xAD: case 0xA7: case 0xAF: case 0xE7: case 0xEF:
                    {
                        int max = UShort();
                        bool chars = type != 0xA5 && type != 0xAD;
                        if (chars) Pos += 5;
                        byte[] data;
                        if (max == 0xFFFF) data = Plp();
                        else { int n = UShort(); data = n == 0xFFFF ? null : Bytes(n); }
                        if (data == null) return null;
                        return !chars ? data : (object)(type >= 0xE7 ? Encoding.Unicode : Ansi).GetString(data);
                    }
                case 0x22: case 0x23: case 0x63:
                    {
                        Pos += type == 0x22 ? 4 : 9;
                        int n = (int)Integer(4);
                        if (n == -1) return null;
                        byte[] data = Bytes(n);
                        return type == 0x22 ? data : (object)(type == 0x63 ? Encoding.Unicode : Ansi).GetString(data);
                    }
                default:
                    throw new SqlError(8016, "The stand-in does not support parameters of TDS type 0x" + type.ToString("X2") + ".");
            }
        }

        byte[] Plp()
        {
            ulong total = (ulong)Integer(8);
            if (total == ulong.MaxValue) return null;
            var ms = new MemoryStream();
            for (int n; (n = (int)Integer(4)) > 0;) ms.Write(Bytes(n), 0, n);
            return ms.ToArray();
        }

        object Scalar(byte type, int n)
        {
            switch (type)
            {
                case 0x26: return n == 1 ? Integer(1) : n == 2 ? (short)Integer(2) : n == 4 ? (int)Integer(4) : Integer(8);
                case 0x68: return Byte() != 0 ? 1L : 0L;
                case 0x6D: return n == 4 ? (double)BitConverter.ToSingle(Bytes(4), 0) : BitConverter.ToDouble(Bytes(8), 0);
                case 0x6E: return n == 4 ? (int)Integer(4) / 10000.0 : (double)((Integer(4) << 32) | Integer(4)) / 10000.0;
                case 0x24: return new Guid(Bytes(16)).ToString().ToUpperInvariant();
                default:
                    var date = n == 4 ? new DateTime(1900, 1, 1).AddDays(Integer(2)).AddMinutes(Integer(2))
                        : new DateTime(1900, 1, 1).AddDays((int)Integer(4)).AddTicks((long)Math.Round(Integer(4) * (TimeSpan.TicksPerSecond / 300.0)));
                    return Engine.FormatDate(date);
            }
        }
    }
}
