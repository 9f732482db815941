// Stands in for Microsoft SQL Server: a TDS 7.4 server on 127.0.0.1 that keeps databases, logins and users in memory
// and runs only the statements that CustomActions.cs sends. Start: sqlserver.exe PORT SA_PASSWORD
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Settings = System.Collections.Generic.Dictionary<string, string>;

namespace sqlserver
{
    /// <summary>
    /// Statements run against this in-memory state alone: only master exists at start, unlike SQL
    /// Server, which also has model, msdb and tempdb.
    /// </summary>
    public class Server
    {
        private static readonly StringComparer NoCase = StringComparer.OrdinalIgnoreCase;

        // A login's settings: PASSWORD, DEFAULT_LANGUAGE; a database's: COLLATE, options, USER u, LOGIN l, ROLE r u.
        private readonly Dictionary<string, Settings> logins = new Dictionary<string, Settings>(NoCase);
        private readonly Dictionary<string, Settings> databases = new Dictionary<string, Settings>(NoCase);
        public readonly int Port;

        private class Error : Exception
        {
            public int Number;
            public byte Class;
            public string Text;
        }

        public static void Main(string[] args)
        {
            new Server(int.Parse(args[0]), args[1]);
            Console.WriteLine("Listening on 127.0.0.1," + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        // Listens on the port (0 takes a free one) and serves each connection on its own thread.
        public Server(int port, string saPassword)
        {
            logins["sa"] = new Settings(NoCase) { { "PASSWORD", saPassword } };
            databases["master"] = new Settings(NoCase);
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(() =>
            {
                while (true)
                {
                    Stream stream = listener.AcceptTcpClient().GetStream();
                    new Thread(() => Serve(stream)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        // Answers each message with one; every message here fits in one packet.
        private void Serve(Stream stream)
        {
            BinaryReader reader = new BinaryReader(stream);
            string[] current = new string[1];
            byte[] header;
            try
            {
                while ((header = reader.ReadBytes(8)).Length == 8)
                {
                    byte[] payload = reader.ReadBytes((header[2] << 8 | header[3]) - 8);
                    MemoryStream reply = new MemoryStream();
                    BinaryWriter writer = new BinaryWriter(reply);
                    try
                    {
                        // All connections share one lock, so statements run one at a time across
                        // the whole server, unlike SQL Server, which runs sessions concurrently.
                        lock (databases)
                        {
                            Answer(header[0], payload, current, writer);
                        }
                    }
                    catch (Error error)
                    {
                        writer.Write((byte)0xAA);
                        writer.Write((ushort)(14 + 2 * error.Text.Length));
                        writer.Write(error.Number);
                        writer.Write(new byte[] { 1, error.Class, (byte)error.Text.Length, 0 });
                        writer.Write(Encoding.Unicode.GetBytes(error.Text));
                        writer.Write(new byte[] { 0, 0, 1, 0, 0, 0 });
                        WriteDone(writer, 0x02, 0);
                    }
                    stream.Write(new byte[] { 0x04, 0x01, (byte)((reply.Length + 8) >> 8), (byte)(reply.Length + 8), 0, 0, 1, 0 }.Concat(reply.ToArray()).ToArray(), 0, (int)reply.Length + 8);
                }
            }
            catch (IOException)
            {
            }
        }

        private void Answer(byte type, byte[] payload, string[] current, BinaryWriter writer)
        {
            if (type == 0x12)
            {
                // PRELOGIN: VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS.
                writer.Write(new byte[] { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2, 0, 0 });
            }
            else if (type == 0x10)
            {
                string login = Login7Field(payload, 1);
                string database = Login7Field(payload, 8);
                Check(logins.ContainsKey(login) && logins[login]["PASSWORD"] == Login7Field(payload, 2), 18456, 14, "Login failed for user '%s'.", login);
                Check(databases.ContainsKey(database) && (NoCase.Equals(login, "sa") || NoCase.Equals(database, "master") || databases[database].ContainsKey("LOGIN " + login)),
                    4060, 11, "Cannot open database \"%s\" requested by the login. The login failed.", database);
                current[0] = database;
                WriteDatabaseChange(writer, database);
                // LOGINACK: interface 1, TDS 7.4, no program name, version 16.0.
                writer.Write(new byte[] { 0xAD, 10, 0, 1, 0x74, 0, 0, 4, 0, 16, 0, 0, 0 });
                WriteDone(writer, 0, 0);
            }
            else if (type == 0x01)
            {
                int headersLength = BitConverter.ToInt32(payload, 0);
                Execute(Encoding.Unicode.GetString(payload, headersLength, payload.Length - headersLength).Trim(), current, writer);
            }
        }

        private void Execute(string sql, string[] current, BinaryWriter writer)
        {
            string[] name = null;
            Func<string, bool> matches = pattern =>
            {
                // The batch must match one of the fixed statement shapes as a whole, apart from
                // letter case. Other spacing or wording that SQL Server would accept falls through
                // to the syntax error below.
                Match match = Regex.Match(sql, "^" + pattern.Replace("NAME", @"\[?(\w+)\]?") + ";?$", RegexOptions.IgnoreCase);
                name = match.Groups.Cast<Group>().Select(group => group.Value).ToArray();
                return match.Success;
            };
            Settings database = databases[current[0]];
            int count = -1;
            if (matches(@"SELECT count\(\*\) as \w+ FROM master\.sys\.databases WHERE \('\[' \+ name \+ '\]' = '(.*)' OR name = '\1'\)"))
            {
                count = databases.Keys.Count(key => NoCase.Equals("[" + key + "]", name[1]) || NoCase.Equals(key, name[1]));
            }
            else if (matches(@"SELECT count\(\*\) as \w+ FROM NAME\.\[sys\]\.(server|database)_principals WHERE \[type\] = N'S' AND \[name\] = N'(.*)'"))
            {
                count = (NoCase.Equals(name[2], "server") ? logins.ContainsKey(name[3]) : Find(name[1]).ContainsKey("USER " + name[3])) ? 1 : 0;
            }
            else if (matches(@"CREATE DATABASE NAME COLLATE (\w+)"))
            {
                Check(!databases.ContainsKey(name[1]), 1801, 16, "Database '%s' already exists. Choose a different database name.", name[1]);
                // The collation name is stored without being checked, unlike SQL Server, which
                // rejects names it does not know.
                databases[name[1]] = new Settings(NoCase) { { "COLLATE", name[2] } };
            }
            else if (matches(@"ALTER DATABASE NAME SET (\w+) (\w+)"))
            {
                Check(databases.ContainsKey(name[1]), 5011, 14, "User does not have permission to alter database '%s', the database does not exist, or the database is not in a state that allows access checks.", name[1]);
                // Any option and value are stored as given, unlike SQL Server, which rejects
                // unknown options and values.
                databases[name[1]][name[2]] = name[3];
            }
            else if (matches(@"CREATE LOGIN NAME WITH PASSWORD = '(.*)'"))
            {
                Check(!logins.ContainsKey(name[1]), 15025, 16, "The server principal '%s' already exists.", name[1]);
                logins[name[1]] = new Settings(NoCase) { { "PASSWORD", name[2] } };
            }
            else if (matches(@"ALTER LOGIN NAME WITH (DEFAULT_LANGUAGE) ?= ?(\w+)"))
            {
                Check(logins.ContainsKey(name[1]), 15151, 16, "Cannot alter the login '%s', because it does not exist or you do not have permission.", name[1]);
                // The language is stored unchecked, unlike SQL Server, which rejects a language it
                // does not know.
                logins[name[1]][name[2]] = name[3];
            }
            else if (matches(@"USE NAME"))
            {
                Find(name[1]);
                current[0] = name[1];
                WriteDatabaseChange(writer, name[1]);
            }
            else if (matches(@"CREATE USER NAME FOR LOGIN NAME WITH DEFAULT_SCHEMA ?= ?NAME"))
            {
                Check(!database.ContainsKey("USER " + name[1]), 15023, 16, "User, group, or role '%s' already exists in the current database.", name[1]);
                Check(logins.ContainsKey(name[2]), 15007, 16, "'%s' is not a valid login or you do not have permission.", name[2]);
                database["USER " + name[1]] = name[2];
                database["LOGIN " + name[2]] = name[1];
            }
            else if (matches(@"EXEC sp_addrolemember '(\w+)', NAME"))
            {
                Check(database.ContainsKey("USER " + name[2]), 15410, 11, "User or role '%s' does not exist in this database.", name[2]);
                database["ROLE " + name[1] + " " + name[2]] = "";
            }
            else
            {
                // Any statement not listed above gets error 102, even when SQL Server would run
                // it.
                Check(false, 102, 15, "Incorrect syntax near '%s'.", sql.Split(' ')[0]);
            }
            if (count < 0)
            {
                WriteDone(writer, 0, 0);
                return;
            }
            // COLMETADATA of one unnamed INT4 column, its ROW, and DONE with a row count.
            writer.Write(new byte[] { 0x81, 1, 0, 0, 0, 0, 0, 0, 0, 0x38, 0, 0xD1 });
            writer.Write(count);
            WriteDone(writer, 0x10, 1);
        }

        private Settings Find(string database)
        {
            Check(databases.ContainsKey(database), 911, 16, "Database '%s' does not exist. Make sure that the name is entered correctly.", database);
            return databases[database];
        }

        private static void Check(bool ok, int number, byte errorClass, string message, string name)
        {
            if (!ok)
            {
                throw new Error { Number = number, Class = errorClass, Text = message.Replace("%s", name) };
            }
        }

        // A LOGIN7 string: its (offset, length in characters) is at 36 + 4 * index; the password (2) is scrambled.
        private static string Login7Field(byte[] payload, int index)
        {
            int offset = BitConverter.ToUInt16(payload, 36 + 4 * index);
            int length = 2 * BitConverter.ToUInt16(payload, 38 + 4 * index);
            for (int i = offset; index == 2 && i < offset + length; i++)
            {
                int value = payload[i] ^ 0xA5;
                payload[i] = (byte)(value << 4 | value >> 4);
            }
            return Encoding.Unicode.GetString(payload, offset, length);
        }

        // ENVCHANGE type 1 (database): the new name, no old one.
        private static void WriteDatabaseChange(BinaryWriter writer, string database)
        {
            writer.Write(new byte[] { 0xE3, (byte)(3 + 2 * database.Length), 0, 1, (byte)database.Length });
            writer.Write(Encoding.Unicode.GetBytes(database));
            writer.Write((byte)0);
        }

        private static void WriteDone(BinaryWriter writer, byte status, byte rows)
        {
            writer.Write(new byte[] { 0xFD, status, 0, 0, 0, rows, 0, 0, 0, 0, 0, 0, 0 });
        }
    }
}
