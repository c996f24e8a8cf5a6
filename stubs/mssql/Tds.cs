// Stand-in for a SQL Server instance (wire part): TDS 7.4 packets and the server's token
// stream, written from the MS-TDS specification, as much as System.Data.SqlClient needs.
using System;
using System.IO;
using System.Text;

namespace Stubs.Mssql
{
    /// <summary>Reads and writes whole TDS messages, split into packets of at most 4096 bytes.</summary>
    internal static class TdsWire
    {
        /// <summary>The next message from the client, or null when it hung up.</summary>
        public static byte[] Read(Stream s, out int type)
        {
            var body = new MemoryStream();
            type = 0;
            while (true)
            {
                var head = Exact(s, 8);
                if (head == null) return null;
                type = head[0];
                var data = Exact(s, ((head[2] << 8) | head[3]) - 8);
                if (data == null) return null;
                body.Write(data, 0, data.Length);
                // Status bit 0x01 marks the last packet of a message.
                if ((head[1] & 1) != 0) return body.ToArray();
            }
        }

        public static void Write(Stream s, int type, byte[] data)
        {
            int at = 0, id = 1;
            do
            {
                int n = Math.Min(4096 - 8, data.Length - at);
                bool last = at + n >= data.Length;
                var head = new byte[] { (byte)type, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id++, 0 };
                s.Write(head, 0, 8);
                s.Write(data, at, n);
                at += n;
            }
            while (at < data.Length);
            s.Flush();
        }

        private static byte[] Exact(Stream s, int count)
        {
            var buf = new byte[count];
            for (int got = 0; got < count;)
            {
                int n = s.Read(buf, got, count - got);
                if (n <= 0) return null;
                got += n;
            }
            return buf;
        }
    }

    /// <summary>Builds a server token stream: little-endian numbers, UTF-16 text.</summary>
    internal sealed class TdsWriter
    {
        /// <summary>SQL_Latin1_General_CP1_CI_AS: LCID 1033, ignore case/kana/width, sort id 52.</summary>
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly MemoryStream body = new MemoryStream();

        public byte[] ToArray() { return body.ToArray(); }

        public void Byte(int v) { body.WriteByte((byte)v); }

        public void UShort(int v) { Raw(BitConverter.GetBytes((ushort)v)); }

        public void Int(int v) { Raw(BitConverter.GetBytes(v)); }

        public void Raw(byte[] b) { body.Write(b, 0, b.Length); }

        public void BText(string s) { Byte(s.Length); Raw(Encoding.Unicode.GetBytes(s)); }

        public void UsText(string s) { UShort(s.Length); Raw(Encoding.Unicode.GetBytes(s)); }

        /// <summary>A token whose body follows its USHORT length.</summary>
        public void Token(int type, Action<TdsWriter> fill)
        {
            var inner = new TdsWriter();
            fill(inner);
            var b = inner.ToArray();
            Byte(type);
            UShort(b.Length);
            Raw(b);
        }

        public void EnvChange(int type, string now, string was)
        {
            Token(0xE3, t => { t.Byte(type); t.BText(now); t.BText(was); });
        }

        /// <summary>An ERROR (0xAA) or INFO (0xAB) token.</summary>
        public void Message(int token, int number, int severity, string text)
        {
            Token(token, t =>
            {
                t.Int(number); t.Byte(1); t.Byte(severity); t.UsText(text);
                t.BText("MSSQLSTUB"); t.BText(""); t.Int(1);
            });
        }

        /// <summary>DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF); status 0x10 counts rows, 0x02 is an error.</summary>
        public void Done(int token, int status, long rows)
        {
            Byte(token); UShort(status); UShort(0); Raw(BitConverter.GetBytes(rows));
        }

        /// <summary>COLMETADATA and one ROW each; a column is INT when its first value is an int, else NVARCHAR(4000).</summary>
        public void Result(string[] names, object[][] rows)
        {
            Byte(0x81);
            UShort(names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                bool isInt = rows.Length > 0 && rows[0][i] is int;
                Int(0);
                UShort(isInt ? 0 : 1);
                if (isInt) Byte(0x38);
                else { Byte(0xE7); UShort(8000); Raw(Collation); }
                BText(names[i]);
            }
            foreach (var row in rows)
            {
                Byte(0xD1);
                foreach (var v in row)
                {
                    if (v is int) Int((int)v);
                    else if (v == null) UShort(0xFFFF);
                    else { var b = Encoding.Unicode.GetBytes((string)v); UShort(b.Length); Raw(b); }
                }
            }
        }
    }
}
