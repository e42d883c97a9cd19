// Stand-in for Microsoft SQL Server (tests and example only): one client's TDS session.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>
    /// Reads the client's TDS messages (PRELOGIN, LOGIN7, SQLBatch, RPC, transaction manager)
    /// and answers each through its own SQLite session.
    /// </summary>
    internal class TdsSession
    {
        private readonly TdsServer _server;
        private readonly TcpClient _client;
        private readonly int _spid;
        private Stream _stream;
        private int _packetSize = 4096;
        private SqlRunner _runner;
        private long _transactionId;
        private byte[] _data;
        private int _pos;

        public TdsSession(TdsServer server, TcpClient client, int spid)
        {
            _server = server;
            _client = client;
            _spid = spid;
        }

        /// <summary>
        /// Serves the client until it disconnects.
        /// </summary>
        public void Run()
        {
            try
            {
                _stream = _client.GetStream();
                int type;
                while ((type = ReadMessage()) >= 0)
                {
                    TdsWriter writer = new TdsWriter();
                    switch (type)
                    {
                        case 0x12:
                            writer.Bytes(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 0x02 });
                            break;
                        case 0x10:
                            Login(writer);
                            break;
                        case 0x01:
                            SkipAllHeaders();
                            _runner.RunBatch(Encoding.Unicode.GetString(_data, _pos, _data.Length - _pos), writer);
                            break;
                        case 0x03:
                            Rpc(writer);
                            break;
                        case 0x0E:
                            Transaction(writer);
                            break;
                        default:
                            writer.DoneToken(TdsWriter.Done, 0x20, 0, 0);
                            break;
                    }

                    writer.Send(_stream, _packetSize, _spid);
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                _runner?.Dispose();
                _client.Dispose();
            }
        }

        private int ReadMessage()
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            int type;
            do
            {
                if (!ReadExact(header))
                {
                    return -1;
                }

                type = header[0];
                byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExact(body))
                {
                    return -1;
                }

                message.Write(body, 0, body.Length);
            }
            while ((header[1] & 0x01) == 0);
            _data = message.ToArray();
            _pos = 0;
            return type;
        }

        private bool ReadExact(byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = _stream.Read(buffer, read, buffer.Length - read);
                if (n == 0)
                {
                    return false;
                }
                read += n;
            }
            return true;
        }

        private void Login(TdsWriter writer)
        {
            _packetSize = BitConverter.ToInt32(_data, 8);
            // Only the packet size and the database name are read from the login, so user name and
            // password are not checked as SQL Server would. An empty database name opens a file
            // named just .db.
            string catalog = Encoding.Unicode.GetString(_data, BitConverter.ToUInt16(_data, 68), BitConverter.ToUInt16(_data, 70) * 2);
            _runner = new SqlRunner(_server, catalog, _spid);
            writer.LoginAck("SQL Server stand-in");
            writer.EnvChange(7, TdsWriter.Collation, new byte[0]);
            writer.EnvChange(4, Encoding.Unicode.GetBytes(_packetSize.ToString()), Encoding.Unicode.GetBytes("4096"), 2);
            writer.DoneToken(TdsWriter.Done, 0, 0, 0);
        }

        private void Rpc(TdsWriter writer)
        {
            SkipAllHeaders();
            int nameLength = UShort();
            string name = nameLength == 0xFFFF ? null : Unicode(nameLength);
            int procId = name == null ? UShort() : 0;
            UShort();
            List<RpcParameter> parameters = new List<RpcParameter>();
            // Only sp_executesql by procedure id is served; other ids, such as those of sp_prepare
            // or sp_execute, get error 2812, while SQL Server runs them.
            string error = name == null && procId != 10 ? "Only sp_executesql (procedure id 10) is supported." : null;
            try
            {
                while (_pos < _data.Length)
                {
                    RpcParameter parameter = new RpcParameter { Name = Unicode(Byte()) };
                    parameter.Output = (Byte() & 0x01) != 0;
                    parameter.Value = ReadValue();
                    parameters.Add(parameter);
                }
            }
            catch (NotSupportedException e)
            {
                error = e.Message;
            }

            if (error != null)
            {
                writer.ErrorToken(2812, error);
                writer.DoneToken(TdsWriter.DoneProc, TdsWriter.Error, 0, 0);
                return;
            }

            _runner.RunRpc(name, parameters, writer);
        }

        private void Transaction(TdsWriter writer)
        {
            SkipAllHeaders();
            int request = UShort();
            byte[] descriptor = BitConverter.GetBytes(request == 5 ? ++_transactionId : _transactionId);
            // Only begin and commit are recognised, and any isolation level is ignored. Any other
            // request, a save point included, rolls back the whole transaction, and a begin inside
            // an open transaction fails in SQLite where SQL Server nests it.
            string sql = request == 5 ? "BEGIN IMMEDIATE" : request == 7 ? "COMMIT" : "ROLLBACK";
            string error = _runner.Control(sql);
            if (error != null)
            {
                writer.ErrorToken(3902, error);
                writer.DoneToken(TdsWriter.Done, TdsWriter.Error, 0, 0);
                return;
            }

            writer.EnvChange(request == 5 ? 8 : request == 7 ? 9 : 10, request == 5 ? descriptor : new byte[0], request == 5 ? new byte[0] : descriptor);
            writer.DoneToken(TdsWriter.Done, 0, 0, 0);
        }

        private object ReadValue()
        {
            int type = Byte();
            switch (type)
            {
                case 0x26:
                case 0x68:
                case 0x6D:
                case 0x6F:
                case 0x6C:
                case 0x6A:
                    Byte();
                    int scale = 0;
                    if (type == 0x6C || type == 0x6A)
                    {
                        Byte();
                        scale = Byte();
                    }
                    int length = Byte();
                    if (length == 0)
                    {
                        return null;
                    }

                    byte[] b = Bytes(length);
                    switch (type)
                    {
                        case 0x26:
                            return length == 1 ? b[0] : length == 2 ? BitConverter.ToInt16(b) : length == 4 ? BitConverter.ToInt32(b) : BitConverter.ToInt64(b);
                        case 0x68:
                            return (long)b[0];
                        case 0x6D:
                            return length == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b);
                        case 0x6F:
                            DateTime date = length == 8
                                ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds(BitConverter.ToUInt32(b, 4) * 10 / 3.0)
                                : new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(b, 0)).AddMinutes(BitConverter.ToUInt16(b, 2));
                            // Datetime parameters are passed on as text, not as date values.
                            return date.ToString("yyyy-MM-dd HH:mm:ss.fff");
                        default:
                            // Decimal and numeric values become double, so digits past about 15
                            // significant ones are lost, unlike SQL Server's exact decimals.
                            double mantissa = (double)new BigInteger(b.AsSpan(1), isUnsigned: true) / Math.Pow(10, scale);
                            return b[0] == 1 ? mantissa : -mantissa;
                    }
                case 0xE7:
                case 0xA7:
                case 0xEF:
                case 0xAF:
                case 0xA5:
                case 0xAD:
                    int max = UShort();
                    if (type != 0xA5 && type != 0xAD)
                    {
                        Bytes(5);
                    }
                    return Decode(type, max == 0xFFFF ? Plp() : Sized(UShort(), 0xFFFF));
                case 0x63:
                case 0x23:
                case 0x22:
                    Bytes(4);
                    if (type != 0x22)
                    {
                        Bytes(5);
                    }
                    return Decode(type, Sized(BitConverter.ToInt32(Bytes(4)), -1));
                default:
                    // Any type outside these cases fails the whole request, which Rpc answers with
                    // error 2812, while SQL Server accepts more parameter types.
                    throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not supported.");
            }
        }

        private static object Decode(int type, byte[] data)
        {
            if (data == null || type == 0xA5 || type == 0xAD || type == 0x22)
            {
                return data;
            }
            return (type == 0xE7 || type == 0xEF || type == 0x63 ? Encoding.Unicode : Encoding.Latin1).GetString(data);
        }

        private byte[] Sized(int length, int nullLength)
        {
            return length == nullLength ? null : Bytes(length);
        }

        private byte[] Plp()
        {
            if (BitConverter.ToUInt64(Bytes(8)) == ulong.MaxValue)
            {
                return null;
            }

            MemoryStream value = new MemoryStream();
            int chunk;
            while ((chunk = BitConverter.ToInt32(Bytes(4))) > 0)
            {
                value.Write(Bytes(chunk));
            }
            return value.ToArray();
        }

        private void SkipAllHeaders()
        {
            _pos += BitConverter.ToInt32(_data, _pos);
        }

        private int Byte()
        {
            return _data[_pos++];
        }

        private int UShort()
        {
            return BitConverter.ToUInt16(Bytes(2));
        }

        private byte[] Bytes(int count)
        {
            byte[] result = new byte[count];
            Buffer.BlockCopy(_data, _pos, result, 0, count);
            _pos += count;
            return result;
        }

        private string Unicode(int chars)
        {
            return Encoding.Unicode.GetString(Bytes(chars * 2));
        }
    }

    /// <summary>
    /// One parameter of an RPC request.
    /// </summary>
    internal class RpcParameter
    {
        public string Name { get; set; }

        public bool Output { get; set; }

        public object Value { get; set; }
    }
}
