// Stand-in for SQL Server and the check-call database: enough of the TDS protocol (no TLS, any
// login accepted) for System.Data.SqlClient to run the library's batches, procedures and
// transactions against CheckCallDatabase, one request at a time.
using System.Data.SqlTypes;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>
    /// Only procedure id 10 is given a name in this stub; SQL Server also serves the other
    /// well-known ids such as sp_prepare (11) and sp_execute (12), which here reach
    /// ExecuteProcedure under the name "procedure id N".
    /// </summary>
    public sealed class TdsServer : IDisposable
    {
        private const int PacketSize = 4096;
        private readonly CheckCallDatabase _db;
        private readonly TcpListener _listener;
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private long _transactions;

        /// <summary>Listens on 127.0.0.1 at the port (0 for any free one; Port tells which).</summary>
        public TdsServer(CheckCallDatabase db, int port)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            _db = db;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            Task.Run(AcceptAsync);
        }

        public int Port { get; }

        public void Dispose()
        {
            _listener.Stop();
            lock (_clients)
            {
                _clients.ForEach(c => c.Close());
            }
        }

        private async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                lock (_clients)
                {
                    _clients.Add(client);
                }
                _ = Task.Run(() => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            CheckCallData transactionStart = null;
            byte[] descriptor = BitConverter.GetBytes(Interlocked.Increment(ref _transactions));
            try
            {
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    while (ReadMessage(stream, out byte type, out byte[] message))
                    {
                        TdsWriter w = new TdsWriter();
                        switch (type)
                        {
                            case 0x12: w.PreLoginReply(); break;
                            case 0x10: w.LoginReply(); break;
                            // An attention is answered with a DONE carrying the attention flag
                            // only after the running request has finished, because the next
                            // message is read only then; SQL Server stops the running batch
                            // instead.
                            case 0x06: w.Done(0xFD, 0x20, 0); break;
                            case 0x01:
                            case 0x03:
                            case 0x0E:
                                lock (_db)
                                {
                                    if (type == 0x0E)
                                    {
                                        Transaction(w, message, descriptor, ref transactionStart);
                                    }
                                    else
                                    {
                                        Request(w, type == 0x03, message);
                                    }
                                }
                                break;
                            default:
                                return;
                        }
                        Send(stream, w.ToArray());
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Request(TdsWriter w, bool rpc, byte[] message)
        {
            int pos = BitConverter.ToInt32(message, 0);
            string name = "";
            try
            {
                if (!rpc)
                {
                    w.Results(_db.ExecuteBatch(Encoding.Unicode.GetString(message, pos, message.Length - pos)), null);
                    return;
                }
                int nameLength = BitConverter.ToUInt16(message, pos);
                pos += 2;
                if (nameLength == 0xFFFF)
                {
                    int id = BitConverter.ToUInt16(message, pos);
                    name = id == 10 ? "sp_executesql" : "procedure id " + id;
                    pos += 2;
                }
                else
                {
                    name = Encoding.Unicode.GetString(message, pos, nameLength * 2);
                    pos += nameLength * 2;
                }
                pos += 2; // option flags
                List<RpcParameter> parameters = new List<RpcParameter>();
                while (pos < message.Length)
                {
                    parameters.Add(RpcParameter.Read(message, ref pos, parameters.Count));
                }
                Dictionary<string, object> named = parameters.Where(p => p.Name.Length > 0)
                    .ToDictionary(p => p.Name, p => p.Value, StringComparer.OrdinalIgnoreCase);
                CallResult result = name == "sp_executesql"
                    ? _db.ExecuteStatement(parameters.Count > 0 ? parameters[0].Value as string : null, named)
                    : _db.ExecuteProcedure(name, named);
                w.Results(result, parameters.Where(p => p.Output).Select(p =>
                    (p.Ordinal, p.Name, result.Outputs.TryGetValue(p.Name, out int value) ? value : Convert.ToInt32(p.Value))));
            }
            catch (Exception e) when (e is StubSqlException || e is FormatException || e is InvalidCastException || e is NotSupportedException)
            {
                w.Error(e is StubSqlException sql ? sql.Number : 50000, e.Message, name);
                w.Done(rpc ? 0xFE : 0xFD, 0x02, 0);
            }
        }

        /// <summary>Begin keeps a copy of the data, rollback puts it back, commit drops it.</summary>
        private void Transaction(TdsWriter w, byte[] message, byte[] descriptor, ref CheckCallData transactionStart)
        {
            int request = BitConverter.ToUInt16(message, BitConverter.ToInt32(message, 0));
            byte[] none = { 0 };
            byte[] current = new byte[] { 8 }.Concat(descriptor).ToArray();
            switch (request)
            {
                case 5:
                    transactionStart = _db.Data.Copy();
                    w.EnvChange(8, current, none);
                    break;
                case 7:
                    transactionStart = null;
                    w.EnvChange(9, none, current);
                    break;
                // Rollback puts back the whole copy taken at begin, so it also undoes what other
                // connections changed in the meantime, unlike SQL Server, which undoes only this
                // transaction's own work; save points (request 9) and other transaction manager
                // requests get error 50000 here.
                case 8:
                    if (transactionStart != null)
                    {
                        _db.Data = transactionStart;
                        _db.Log("transaction rolled back");
                    }
                    transactionStart = null;
                    w.EnvChange(10, none, current);
                    break;
                default:
                    w.Error(50000, "The SQL Server stand-in does not serve transaction request " + request, "");
                    w.Done(0xFD, 0x02, 0);
                    return;
            }
            w.Done(0xFD, 0, 0);
        }

        private static bool ReadMessage(Stream stream, out byte type, out byte[] message)
        {
            MemoryStream body = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            message = null;
            do
            {
                if (!ReadExactly(stream, header))
                {
                    return false;
                }
                type = header[0];
                byte[] data = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExactly(stream, data))
                {
                    return false;
                }
                body.Write(data, 0, data.Length);
            }
            while ((header[1] & 0x01) == 0);
            message = body.ToArray();
            return true;
        }

        private static bool ReadExactly(Stream stream, byte[] buffer)
        {
            return stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false) == buffer.Length;
        }

        private static void Send(Stream stream, byte[] message)
        {
            byte packetID = 1;
            int offset = 0;
            do
            {
                int length = Math.Min(PacketSize - 8, message.Length - offset);
                bool last = offset + length == message.Length;
                byte[] header = { 0x04, (byte)(last ? 0x01 : 0x00), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetID++, 0 };
                stream.Write(header, 0, 8);
                stream.Write(message, offset, length);
                offset += length;
            }
            while (offset < message.Length);
            stream.Flush();
        }

        /// <summary>One RPC parameter as SqlClient sends it: name, status, TYPE_INFO and value.</summary>
        private sealed class RpcParameter
        {
            public string Name { get; private set; }
            public int Ordinal { get; private set; }
            public bool Output { get; private set; }
            public object Value { get; private set; }

            public static RpcParameter Read(byte[] m, ref int pos, int ordinal)
            {
                RpcParameter p = new RpcParameter { Ordinal = ordinal };
                int nameLength = m[pos++];
                p.Name = Encoding.Unicode.GetString(m, pos, nameLength * 2);
                pos += nameLength * 2;
                p.Output = (m[pos++] & 0x01) != 0;
                byte type = m[pos++];
                switch (type)
                {
                    case 0x26: // INTN
                    case 0x6F: // DATETIMN
                        pos++;
                        int length = m[pos++];
                        p.Value = length == 0 ? null : type == 0x6F ? (object)Date(m, pos, length)
                            : length == 8 ? BitConverter.ToInt64(m, pos) : length == 4 ? BitConverter.ToInt32(m, pos) : length == 2 ? BitConverter.ToInt16(m, pos) : (object)m[pos];
                        pos += length;
                        break;
                    case 0xA7: // VARCHAR
                    case 0xAF: // CHAR
                    case 0xE7: // NVARCHAR
                    case 0xEF: // NCHAR
                        int maxLength = BitConverter.ToUInt16(m, pos);
                        pos += 2 + 5; // max length, collation
                        byte[] text = maxLength == 0xFFFF ? ReadPlp(m, ref pos) : ReadShortLength(m, ref pos);
                        // VARCHAR and CHAR values are decoded as code page 1252 whatever collation
                        // they carry, whereas SQL Server uses the code page of the collation.
                        p.Value = text == null ? null : (type == 0xE7 || type == 0xEF ? Encoding.Unicode : Encoding.GetEncoding(1252)).GetString(text);
                        break;
                    // Parameters of any other type, such as bit, decimal, datetime2 or varbinary,
                    // end as error 50000 in this stub, where SQL Server accepts them.
                    default:
                        throw new NotSupportedException(string.Format("The SQL Server stand-in does not read parameters of TDS type 0x{0:X2}", type));
                }
                return p;
            }

            private static DateTime Date(byte[] m, int pos, int length)
            {
                return length == 8
                    ? new SqlDateTime(BitConverter.ToInt32(m, pos), BitConverter.ToInt32(m, pos + 4)).Value
                    : new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(m, pos)).AddMinutes(BitConverter.ToUInt16(m, pos + 2));
            }

            private static byte[] ReadShortLength(byte[] m, ref int pos)
            {
                int length = BitConverter.ToUInt16(m, pos);
                pos += 2;
                if (length == 0xFFFF)
                {
                    return null;
                }
                pos += length;
                return m.AsSpan(pos - length, length).ToArray();
            }

            private static byte[] ReadPlp(byte[] m, ref int pos)
            {
                ulong total = BitConverter.ToUInt64(m, pos);
                pos += 8;
                if (total == ulong.MaxValue)
                {
                    return null;
                }
                MemoryStream data = new MemoryStream();
                for (int chunk = BitConverter.ToInt32(m, pos); chunk != 0; chunk = BitConverter.ToInt32(m, pos))
                {
                    data.Write(m, pos + 4, chunk);
                    pos += 4 + chunk;
                }
                pos += 4;
                return data.ToArray();
            }
        }
    }
}
