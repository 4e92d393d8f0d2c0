// A stand-in for SQL Server, not SQL Server: it speaks just enough of the TDS 7.4 wire protocol for
// System.Data.SqlClient to log in, call Customers_Insert and Customer_Insert_XML, bulk copy into
// dbo.Customers and read that table back, which it keeps in memory.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;

namespace SqlServer
{
    class Program
    {
        static readonly string[] columns = { "FirstName", "LastName", "Address1", "Address2", "City", "State", "Country", "ZipCode" };
        static readonly List<string[]> customers = new List<string[]>();
        // Sort id 52, code page 1252.
        static readonly byte[] collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static Encoding codePage1252;

        static void Main(string[] args)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            codePage1252 = Encoding.GetEncoding(1252);
            TcpListener listener = new TcpListener(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 1433);
            listener.Start();
            Console.WriteLine("Listening on " + listener.LocalEndpoint);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                client.NoDelay = true;
                // The client's pool keeps connections open, so each gets its own thread.
                new Thread(() => Serve(client)).Start();
            }
        }

        static void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                try
                {
                    while (true)
                    {
                        byte[] message = Read(stream, out byte type);
                        MemoryStream reply = new MemoryStream();
                        BinaryWriter w = new BinaryWriter(reply);
                        if (type == 0x12)
                        {
                            // PRELOGIN: VERSION, then ENCRYPTION = 2 (not supported).
                            w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 10, 0, 0, 0, 0, 0, 2 });
                        }
                        else if (type == 0x10)
                        {
                            // LOGIN7: any login is taken. ENVCHANGE gives the collation, then LOGINACK.
                            w.Write(new byte[] { 0xE3, 8, 0, 7, 5 });
                            w.Write(collation);
                            w.Write((byte)0);
                            byte[] name = Encoding.Unicode.GetBytes("Stand-in");
                            w.Write((byte)0xAD);
                            w.Write((ushort)(10 + name.Length));
                            w.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)(name.Length / 2) });
                            w.Write(name);
                            w.Write(new byte[] { 1, 0, 0, 0 });
                            Done(w, 0, 0);
                        }
                        else if (type == 0x03)
                            Done(w, 0x10, Add(Call(message)));
                        else if (type == 0x07)
                            Done(w, 0x10, Add(BulkRows(message)));
                        else
                            Batch(w, Encoding.Unicode.GetString(message, BitConverter.ToInt32(message, 0), message.Length - BitConverter.ToInt32(message, 0)));
                        Send(stream, reply.ToArray());
                    }
                }
                catch (IOException)
                {
                    // The client closed the connection.
                }
            }
        }

        // Reads one message, which may span many packets, up to the one whose status ends it.
        static byte[] Read(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                type = header[0];
                byte[] data = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(data);
                message.Write(data);
            } while ((header[1] & 1) == 0);
            return message.ToArray();
        }

        // Sends a reply as packets of at most 4096 bytes, in one write.
        static void Send(Stream stream, byte[] data)
        {
            MemoryStream packets = new MemoryStream();
            for (int start = 0, id = 1; start == 0 || start < data.Length; start += 4088, id++)
            {
                int length = Math.Min(4088, data.Length - start);
                packets.Write(new byte[] { 4, (byte)(start + length >= data.Length ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, (byte)id, 0 });
                packets.Write(data, start, length);
            }
            stream.Write(packets.ToArray());
        }

        // Runs a stored procedure call and returns the rows it inserts.
        static List<string[]> Call(byte[] message)
        {
            int pos = BitConverter.ToInt32(message, 0);
            string procedure = Text(message, ref pos, BitConverter.ToUInt16(message, pos) * 2, 2);
            // The option flags.
            pos += 2;
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            while (pos < message.Length)
            {
                string name = Text(message, ref pos, message[pos] * 2, 1);
                // The status byte, then the type: nvarchar (0xE7) or varchar (0xA7).
                byte type = message[pos + 1];
                int maxLength = BitConverter.ToUInt16(message, pos + 2);
                pos += 9;
                MemoryStream value = new MemoryStream();
                if (maxLength == 0xFFFF)
                {
                    // PLP: a total length, then chunks, each with its length, up to an empty one.
                    for (pos += 8; BitConverter.ToInt32(message, pos) > 0; pos += 4 + BitConverter.ToInt32(message, pos))
                        value.Write(message, pos + 4, BitConverter.ToInt32(message, pos));
                    pos += 4;
                }
                else
                {
                    value.Write(message, pos + 2, BitConverter.ToUInt16(message, pos));
                    pos += 2 + BitConverter.ToUInt16(message, pos);
                }
                parameters[name] = (type == 0xA7 ? codePage1252 : Encoding.Unicode).GetString(value.ToArray());
            }
            // Parameters and XML attributes are named as the columns, in lower case.
            if (procedure == "Customers_Insert")
                return new List<string[]> { columns.Select(c => parameters["@" + c.ToLower()]).ToArray() };
            XmlDocument document = new XmlDocument();
            document.LoadXml(parameters["@customerxml"]);
            return document.SelectNodes("/Root/Customer").Cast<XmlElement>().Select(e => columns.Select(c => e.GetAttribute(c.ToLower())).ToArray()).ToList();
        }

        // Reads the rows of a bulk load: COLMETADATA, then ROW tokens, up to DONE.
        static List<string[]> BulkRows(byte[] message)
        {
            int count = BitConverter.ToUInt16(message, 1);
            int pos = 3;
            for (int i = 0; i < count; i++)
                pos += 15 + message[pos + 14] * 2;
            List<string[]> rows = new List<string[]>();
            while (message[pos++] == 0xD1)
            {
                string[] row = new string[count];
                for (int i = 0; i < count; i++)
                {
                    // A length of 0xFFFF is NULL.
                    int length = BitConverter.ToUInt16(message, pos);
                    row[i] = Text(message, ref pos, length % 0xFFFF, 2);
                    if (length == 0xFFFF)
                        row[i] = null;
                }
                rows.Add(row);
            }
            return rows;
        }

        // Reads UTF-16 text of the given byte length that stands after a length prefix.
        static string Text(byte[] message, ref int pos, int length, int prefix)
        {
            string text = Encoding.Unicode.GetString(message, pos + prefix, length);
            pos += prefix + length;
            return text;
        }

        static int Add(List<string[]> rows)
        {
            lock (customers)
            {
                customers.AddRange(rows);
                Console.WriteLine(rows.Count + " row(s) added; dbo.Customers holds " + customers.Count);
            }
            return rows.Count;
        }

        static void Batch(BinaryWriter w, string sql)
        {
            if (sql.Contains("sp_tablecollations_100"))
            {
                // What SqlBulkCopy reads: @@trancount, the table's columns, and one row a column
                // whose 4th value, the collation name, is NULL.
                Result(w, new[] { "" }, new List<string[]>(), 0x11);
                Result(w, columns, new List<string[]>(), 0x11);
                Result(w, new[] { "colid", "name", "tds_collation", "collation" }, columns.Select(c => new[] { "", c, null, null }).ToList(), 0x10);
            }
            else if (sql.StartsWith("SELECT * FROM dbo.Customers", StringComparison.OrdinalIgnoreCase))
            {
                lock (customers)
                    Result(w, columns, customers, 0x10);
            }
            else
                // insert bulk: the rows follow in a bulk load message.
                Done(w, 0, 0);
        }

        // Writes a result of nvarchar(50) columns: COLMETADATA, a ROW each, and DONE.
        static void Result(BinaryWriter w, string[] names, List<string[]> rows, ushort status)
        {
            w.Write((byte)0x81);
            w.Write((ushort)names.Length);
            foreach (string name in names)
            {
                w.Write(new byte[] { 0, 0, 0, 0, 1, 0, 0xE7, 100, 0 });
                w.Write(collation);
                w.Write((byte)name.Length);
                w.Write(Encoding.Unicode.GetBytes(name));
            }
            foreach (string[] row in rows)
            {
                w.Write((byte)0xD1);
                foreach (string value in row)
                {
                    w.Write((ushort)(value == null ? 0xFFFF : value.Length * 2));
                    w.Write(Encoding.Unicode.GetBytes(value ?? ""));
                }
            }
            Done(w, status, rows.Count);
        }

        static void Done(BinaryWriter w, ushort status, long count)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(count);
        }
    }
}
