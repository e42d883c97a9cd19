// Stand-in for Microsoft SQL Server (tests and example only): builds TDS replies ([MS-TDS] tokens).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>
    /// Collects the tokens of one TDS reply and sends them as packets of the session's size.
    /// </summary>
    internal class TdsWriter
    {
        public const byte Done = 0xFD;
        public const byte DoneProc = 0xFE;
        public const byte DoneInProc = 0xFF;
        public const int More = 0x01;
        public const int Error = 0x02;
        public const int Count = 0x10;

        private const int KindNull = 0, KindInt = 1, KindBigInt = 2, KindFloat = 3, KindText = 4, KindBlob = 5;

        /// <summary>
        /// The collation that the login announces and text columns carry.
        /// </summary>
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly MemoryStream _buffer = new MemoryStream();

        private long _lastDone = -1;

        public void Byte(int value)
        {
            _buffer.WriteByte((byte)value);
        }

        public void UShort(int value)
        {
            Bytes(BitConverter.GetBytes((ushort)value));
        }

        public void Int(int value)
        {
            Bytes(BitConverter.GetBytes(value));
        }

        public void Long(long value)
        {
            Bytes(BitConverter.GetBytes(value));
        }

        public void Bytes(byte[] value)
        {
            _buffer.Write(value, 0, value.Length);
        }

        public void BVarChar(string value)
        {
            Byte(value.Length);
            Bytes(Encoding.Unicode.GetBytes(value));
        }

        /// <summary>
        /// ENVCHANGE with byte values; a unit of 2 gives the length in characters (B_VARCHAR).
        /// </summary>
        public void EnvChange(int type, byte[] newValue, byte[] oldValue, int unit = 1)
        {
            Byte(0xE3);
            UShort(3 + newValue.Length + oldValue.Length);
            Byte(type);
            Byte(newValue.Length / unit);
            Bytes(newValue);
            Byte(oldValue.Length / unit);
            Bytes(oldValue);
        }

        public void LoginAck(string programName)
        {
            Byte(0xAD);
            UShort(10 + programName.Length * 2);
            Byte(1);
            Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            BVarChar(programName);
            Bytes(new byte[] { 16, 0, 0, 0 });
        }

        public void DoneToken(byte token, int status, int curCmd, long count)
        {
            _lastDone = _buffer.Position;
            Byte(token);
            UShort(status);
            UShort(curCmd);
            Long(count);
        }

        /// <summary>
        /// Ends a batch: the last DONE loses its MORE bit, or a final DONE is written.
        /// </summary>
        public void EndBatch()
        {
            if (_lastDone >= 0 && _lastDone + 13 == _buffer.Length)
            {
                _buffer.GetBuffer()[_lastDone + 1] &= unchecked((byte)~More);
            }
            else
            {
                DoneToken(Done, 0, 0, 0);
            }
        }

        public void ErrorToken(int number, string message)
        {
            Byte(0xAA);
            UShort(14 + message.Length * 2);
            Int(number);
            Byte(1);
            Byte(16);
            UShort(message.Length);
            Bytes(Encoding.Unicode.GetBytes(message));
            Byte(0);
            Byte(0);
            Int(1);
        }

        public void ReturnStatus(int value)
        {
            Byte(0x79);
            Int(value);
        }

        public void ReturnValue(int ordinal, string name, object value)
        {
            int kind = KindOf(new[] { value });
            Byte(0xAC);
            UShort(ordinal);
            BVarChar(name);
            Byte(0x01);
            Int(0);
            UShort(0x0001);
            TypeInfo(kind);
            Value(kind, value);
        }

        /// <summary>
        /// One result set: COLMETADATA with a type for each column that fits all its values, then a ROW a row.
        /// </summary>
        public void ResultSet(string[] columns, List<object[]> rows)
        {
            // Column types come from the values sent, not from the table definition as in SQL
            // Server. A column that is all null, or a reply with no rows, is declared
            // nvarchar(max).
            int[] kinds = columns.Select((c, i) => KindOf(rows.Select(r => r[i]))).ToArray();
            Byte(0x81);
            UShort(columns.Length);
            for (int i = 0; i < columns.Length; i++)
            {
                Int(0);
                UShort(0x0001);
                TypeInfo(kinds[i]);
                BVarChar(columns[i]);
            }

            foreach (object[] row in rows)
            {
                Byte(0xD1);
                for (int i = 0; i < row.Length; i++)
                {
                    Value(kinds[i], row[i]);
                }
            }
        }

        /// <summary>
        /// Sends the reply as tabular-result packets of at most packetSize bytes.
        /// </summary>
        public void Send(Stream stream, int packetSize, int spid)
        {
            byte[] data = _buffer.ToArray();
            int offset = 0;
            int packetId = 1;
            do
            {
                int length = Math.Min(packetSize - 8, data.Length - offset);
                bool last = offset + length == data.Length;
                byte[] header = { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), (byte)(spid >> 8), (byte)spid, (byte)packetId++, 0 };
                stream.Write(header, 0, 8);
                stream.Write(data, offset, length);
                offset += length;
            }
            while (offset < data.Length);
            stream.Flush();
        }

        private static int KindOf(IEnumerable<object> values)
        {
            int kind = KindNull;
            foreach (object value in values)
            {
                // Decimal, DateTime, Guid and any other type not matched above fall to text and go
                // out as nvarchar(max) strings. SQL Server declares a decimal column as DECIMALN
                // with its precision and scale. Readers of such columns here get strings, not
                // decimals.
                int next = value switch
                {
                    null or DBNull => KindNull,
                    long l => l >= int.MinValue && l <= int.MaxValue ? KindInt : KindBigInt,
                    int => KindInt,
                    double or float => KindFloat,
                    byte[] => KindBlob,
                    _ => KindText,
                };
                if (kind == KindNull || (next != KindNull && next <= KindFloat && kind <= KindFloat))
                {
                    kind = Math.Max(kind, next);
                }
                else if (next != KindNull && next != kind)
                {
                    kind = KindText;
                }
            }

            return kind == KindNull ? KindText : kind;
        }

        private void TypeInfo(int kind)
        {
            switch (kind)
            {
                case KindInt:
                case KindBigInt:
                    Byte(0x26);
                    Byte(kind == KindInt ? 4 : 8);
                    break;
                case KindFloat:
                    Byte(0x6D);
                    Byte(8);
                    break;
                case KindBlob:
                    Byte(0xA5);
                    UShort(0xFFFF);
                    break;
                default:
                    Byte(0xE7);
                    UShort(0xFFFF);
                    Bytes(Collation);
                    break;
            }
        }

        private void Value(int kind, object value)
        {
            bool isNull = value == null || value is DBNull;
            switch (kind)
            {
                case KindInt:
                    Byte(isNull ? 0 : 4);
                    if (!isNull)
                    {
                        Int(Convert.ToInt32(value));
                    }
                    break;
                case KindBigInt:
                    Byte(isNull ? 0 : 8);
                    if (!isNull)
                    {
                        Long(Convert.ToInt64(value));
                    }
                    break;
                case KindFloat:
                    Byte(isNull ? 0 : 8);
                    if (!isNull)
                    {
                        Bytes(BitConverter.GetBytes(Convert.ToDouble(value)));
                    }
                    break;
                default:
                    if (isNull)
                    {
                        Long(-1);
                        break;
                    }

                    byte[] data = value as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                    Long(data.Length);
                    if (data.Length > 0)
                    {
                        Int(data.Length);
                        Bytes(data);
                    }
                    Int(0);
                    break;
            }
        }
    }
}
