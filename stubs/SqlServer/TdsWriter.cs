// Stand-in for SQL Server and the check-call database: builds the TDS tokens of one reply
// (little-endian, strings in UCS-2), as ../shared/tds-notes.md describes them.
using System.Data.SqlTypes;
using System.Text;

namespace SqlServerStandIn
{
    internal sealed class TdsWriter
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private readonly MemoryStream _data = new MemoryStream();

        public byte[] ToArray()
        {
            return _data.ToArray();
        }

        public void PreLoginReply()
        {
            // options VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS; then their data
            (int Token, byte[] Data)[] options = { (0, new byte[] { 16, 0, 0, 0, 0, 0 }), (1, new byte[] { 2 }), (2, new byte[] { 0 }), (3, new byte[0]), (4, new byte[] { 0 }) };
            int offset = options.Length * 5 + 1;
            foreach ((int token, byte[] data) in options)
            {
                Bytes((byte)token, (byte)(offset >> 8), (byte)offset, (byte)(data.Length >> 8), (byte)data.Length);
                offset += data.Length;
            }
            Byte(0xFF);
            foreach ((int _, byte[] data) in options)
            {
                Bytes(data);
            }
        }

        public void LoginReply()
        {
            const string program = "SqlServerStandIn";
            Byte(0xAD);
            UShort(1 + 4 + 1 + program.Length * 2 + 4);
            Bytes(1, 0x74, 0x00, 0x00, 0x04);
            BVarChar(program);
            Bytes(16, 0, 0, 0);
            EnvChange(7, new byte[] { 5 }.Concat(Collation).ToArray(), new byte[] { 0 });
            // The packet size is reported as 4096 whatever size the login asked for, whereas SQL
            // Server takes the size the client requests.
            byte[] size = BVarCharBytes("4096");
            EnvChange(4, size, size);
            Done(0xFD, 0, 0);
        }

        public void EnvChange(int type, byte[] newValue, byte[] oldValue)
        {
            Byte(0xE3);
            UShort(1 + newValue.Length + oldValue.Length);
            Byte(type);
            Bytes(newValue);
            Bytes(oldValue);
        }

        /// <summary>DONE 0xFD, DONEPROC 0xFE or DONEINPROC 0xFF: status 0x01 more, 0x02 error, 0x10 count, 0x20 attention.</summary>
        public void Done(int token, int status, long count)
        {
            Byte(token);
            UShort(status);
            UShort(0);
            Bytes(BitConverter.GetBytes(count));
        }

        public void Error(int number, string message, string procedure)
        {
            const string server = "127.0.0.1";
            Byte(0xAA);
            UShort(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + procedure.Length * 2 + 4);
            Bytes(BitConverter.GetBytes(number));
            Bytes(1, 16);
            UShort(message.Length);
            Bytes(Encoding.Unicode.GetBytes(message));
            BVarChar(server);
            BVarChar(procedure);
            Bytes(BitConverter.GetBytes(1));
        }

        /// <summary>A batch's (outputs null) or a procedure's result sets, row count and output values.</summary>
        public void Results(CallResult result, IEnumerable<(int Ordinal, string Name, int Value)> outputs)
        {
            bool procedure = outputs != null;
            for (int i = 0; i < result.Sets.Count; i++)
            {
                ResultSet set = result.Sets[i];
                ColumnMetadata(set);
                foreach (object[] row in set.Rows)
                {
                    Byte(0xD1);
                    for (int c = 0; c < row.Length; c++)
                    {
                        Value(set.Columns[c].Type, row[c]);
                    }
                }
                bool more = procedure || i < result.Sets.Count - 1;
                Done(procedure ? 0xFF : 0xFD, 0x10 | (more ? 0x01 : 0), set.Rows.Count);
            }
            if (result.RowCount.HasValue)
            {
                Done(procedure ? 0xFF : 0xFD, 0x10 | (procedure ? 0x01 : 0), result.RowCount.Value);
            }
            if (!procedure)
            {
                if (result.Sets.Count == 0 && !result.RowCount.HasValue)
                {
                    Done(0xFD, 0, 0);
                }
                return;
            }
            Byte(0x79);
            Bytes(BitConverter.GetBytes(0));
            foreach ((int ordinal, string name, int value) in outputs)
            {
                Byte(0xAC);
                UShort(ordinal);
                BVarChar(name);
                Byte(0x01);
                Bytes(0, 0, 0, 0, 0x09, 0x00);
                // Output values always come back typed as int, whatever type the parameter was
                // declared with, unlike SQL Server, which returns the declared type.
                TypeInfo(typeof(int));
                Value(typeof(int), value);
            }
            Done(0xFE, 0, 0);
        }

        private void ColumnMetadata(ResultSet set)
        {
            Byte(0x81);
            UShort(set.Columns.Length);
            foreach ((string name, Type type) in set.Columns)
            {
                Bytes(0, 0, 0, 0, 0x09, 0x00);
                TypeInfo(type);
                BVarChar(name);
            }
        }

        private void TypeInfo(Type type)
        {
            if (type == typeof(string))
            {
                Byte(0xE7);
                UShort(8000);
                Bytes(Collation);
            }
            else
            {
                Bytes(type == typeof(DateTime) ? (byte)0x6F : (byte)0x26, type == typeof(int) ? (byte)4 : (byte)8);
            }
        }

        private void Value(Type type, object value)
        {
            if (type == typeof(string))
            {
                byte[] text = value == null ? null : Encoding.Unicode.GetBytes((string)value);
                UShort(text == null ? 0xFFFF : text.Length);
                Bytes(text ?? new byte[0]);
            }
            else if (value == null)
            {
                Byte(0);
            }
            else if (type == typeof(DateTime))
            {
                SqlDateTime date = new SqlDateTime((DateTime)value);
                Byte(8);
                Bytes(BitConverter.GetBytes(date.DayTicks));
                Bytes(BitConverter.GetBytes(date.TimeTicks));
            }
            else
            {
                byte[] number = type == typeof(int) ? BitConverter.GetBytes((int)value) : BitConverter.GetBytes((long)value);
                Byte(number.Length);
                Bytes(number);
            }
        }

        private void BVarChar(string text)
        {
            Bytes(BVarCharBytes(text));
        }

        private static byte[] BVarCharBytes(string text)
        {
            return new byte[] { (byte)text.Length }.Concat(Encoding.Unicode.GetBytes(text)).ToArray();
        }

        private void UShort(int value)
        {
            Bytes((byte)value, (byte)(value >> 8));
        }

        private void Byte(int value)
        {
            _data.WriteByte((byte)value);
        }

        private void Bytes(params byte[] bytes)
        {
            _data.Write(bytes, 0, bytes.Length);
        }
    }
}
