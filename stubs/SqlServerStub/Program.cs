// SQL Server 스탠드인: 진짜 SQL Server가 아님. 여기서는 SQL Server를 구할 수 없어서 둔 작은 대역 서버.
// 127.0.0.1:1433에서 TDS(Mono의 SqlClient가 보내는 만큼만)를 받아, 시작할 때 주어진 스키마 파일을 실행한 SQLite
// 메모리 DB(Mono.Data.Sqlite)에서 각 문장을 실제로 실행함. 이 프로젝트가 쓰는 T-SQL만 옮김:
// int identity primary key, getdate(), identity 열을 뺀 insert into T values (...).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStub
{
    class Program
    {
        static SqliteConnection db = new SqliteConnection("Data Source=:memory:");
        static object dbLock = new object();
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        static void Main(string[] args)
        {
            db.Open();
            // The schema runs once into an in-memory SQLite database, so every table is empty at
            // each start and all data is lost when the process ends, unlike SQL Server.
            using (var cmd = new SqliteCommand(Translate(File.ReadAllText(args[0])), db))
                cmd.ExecuteNonQuery();

            var listener = new TcpListener(IPAddress.Loopback, 1433);
            listener.Start();
            Console.WriteLine("SQL Server 스탠드인 127.0.0.1:1433");
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        // 연결 하나당 스레드 하나.
        static void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                byte type;
                byte[] body;
                while ((body = Receive(stream, out type)) != null)
                {
                    // Other packet types, such as an attention request, are read and get no reply,
                    // where SQL Server answers them.
                    switch (type)
                    {
                        case 0x12: // PRELOGIN: ENCRYPTION = 0x02 (지원 안 함)
                            // The client's PRELOGIN options are not read, and the reply has no
                            // VERSION option, unlike SQL Server, which negotiates with the client.
                            Send(stream, new byte[] { 0x01, 0x00, 0x06, 0x00, 0x01, 0xFF, 0x02 });
                            break;
                        case 0x10: // LOGIN7
                            // Every LOGIN7 succeeds, since its user name and password are never
                            // read, whereas SQL Server authenticates them.
                            Send(stream, Login());
                            break;
                        case 0x01: // SQL batch: ALL_HEADERS 다음 UTF-16 문장
                            int h = BitConverter.ToInt32(body, 0);
                            Send(stream, Execute(Encoding.Unicode.GetString(body, h, body.Length - h), new List<SqliteParameter>()));
                            break;
                        case 0x03: // RPC: sp_executesql
                            Send(stream, Rpc(body));
                            break;
                    }
                }
            }
        }

        // 요청은 여러 패킷에 걸칠 수 있음: 상태의 EOM 비트까지 읽음.
        static byte[] Receive(Stream s, out byte type)
        {
            MemoryStream body = new MemoryStream();
            byte[] head = new byte[8];
            type = 0;
            do
            {
                if (!Fill(s, head))
                    return null;
                type = head[0];
                byte[] part = new byte[(head[2] << 8 | head[3]) - 8];
                if (!Fill(s, part))
                    return null;
                body.Write(part, 0, part.Length);
            } while ((head[1] & 1) == 0);
            return body.ToArray();
        }

        static bool Fill(Stream s, byte[] buf)
        {
            for (int got = 0, n; got < buf.Length; got += n)
                if ((n = s.Read(buf, got, buf.Length - got)) <= 0)
                    return false;
            return true;
        }

        // 응답 패킷: 형식 4, 헤더 포함 4096바이트 이하.
        static void Send(Stream s, byte[] data)
        {
            int off = 0;
            for (byte id = 1; ; id++)
            {
                int n = Math.Min(4096 - 8, data.Length - off);
                bool last = off + n == data.Length;
                s.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, id, 0 }, 0, 8);
                s.Write(data, off, n);
                off += n;
                if (last)
                    break;
            }
        }

        static byte[] Login()
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            // ENVCHANGE 7: 콜레이션 (없으면 매개변수 있는 명령마다 클라이언트가 NullReferenceException)
            w.Write((byte)0xE3); w.Write((ushort)8); w.Write((byte)7); w.Write((byte)5); w.Write(Collation); w.Write((byte)0);
            byte[] prog = Encoding.Unicode.GetBytes("SqlServerStub");
            w.Write((byte)0xAD); w.Write((ushort)(10 + prog.Length)); w.Write((byte)1);
            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }); w.Write((byte)(prog.Length / 2)); w.Write(prog);
            w.Write(new byte[] { 11, 0, 0, 0 });
            Done(w, 0, 0, 0);
            return ms.ToArray();
        }

        // ALL_HEADERS, 프로시저 번호(0xFFFF, 10), 옵션, 문장과 선언(이름 없는 nvarchar), 그리고 이름 있는 값들.
        static byte[] Rpc(byte[] body)
        {
            // The procedure field is skipped without being checked, and the first unnamed value is
            // run as the statement; only nvarchar and int parameters are taken, where SQL Server
            // accepts many types.
            int p = BitConverter.ToInt32(body, 0) + 6;
            List<object> values = new List<object>();
            List<SqliteParameter> prms = new List<SqliteParameter>();
            while (p < body.Length)
            {
                string name = Encoding.Unicode.GetString(body, p + 1, body[p] * 2);
                p += 1 + body[p] * 2 + 1;
                object value = DBNull.Value;
                byte t = body[p++];
                if (t == 0xE7) // NVARCHAR: 최대 길이, 콜레이션 5바이트, 길이 (FFFF = NULL)
                {
                    int n = BitConverter.ToUInt16(body, p + 7);
                    p += 9;
                    if (n != 0xFFFF)
                    {
                        value = Encoding.Unicode.GetString(body, p, n);
                        p += n;
                    }
                }
                else if (t == 0x26) // INTN
                {
                    int n = body[p + 1];
                    if (n == 4)
                        value = BitConverter.ToInt32(body, p + 2);
                    p += 2 + n;
                }
                else
                    return Error("지원하지 않는 매개변수 형식 0x" + t.ToString("X2"));
                if (name.Length == 0)
                    values.Add(value);
                else
                    prms.Add(new SqliteParameter(name, value));
            }
            return Execute((string)values[0], prms);
        }

        static byte[] Execute(string sql, List<SqliteParameter> prms)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            try
            {
                // One lock runs statements from all connections one at a time, where SQL Server
                // runs sessions concurrently.
                lock (dbLock)
                {
                    using (SqliteCommand cmd = new SqliteCommand(Translate(sql), db))
                    {
                        cmd.Parameters.AddRange(prms.ToArray());
                        using (SqliteDataReader reader = cmd.ExecuteReader())
                        {
                            if (reader.FieldCount == 0)
                            {
                                Done(w, 0x10, 0, reader.RecordsAffected);
                                return ms.ToArray();
                            }
                            char[] kinds = Columns(w, reader);
                            long rows = 0;
                            for (; reader.Read(); rows++)
                                Row(w, reader, kinds);
                            Done(w, 0x10, 0xC1, rows);
                        }
                    }
                }
                return ms.ToArray();
            }
            catch (Exception e)
            {
                return Error(e.Message);
            }
        }

        // COLMETADATA: 선언된 열 형식에 따라 INTN(4), DATETIMN(8), NVARCHAR.
        static char[] Columns(BinaryWriter w, SqliteDataReader reader)
        {
            char[] kinds = new char[reader.FieldCount];
            w.Write((byte)0x81); w.Write((ushort)kinds.Length);
            for (int i = 0; i < kinds.Length; i++)
            {
                string decl = reader.GetDataTypeName(i).ToLower();
                // A column whose declared type names neither int nor date is sent as nvarchar
                // text, where SQL Server sends each column in its own type.
                kinds[i] = decl.Contains("int") ? 'i' : decl.Contains("date") ? 'd' : 's';
                w.Write(0u); w.Write((ushort)1);
                if (kinds[i] == 'i') { w.Write((byte)0x26); w.Write((byte)4); }
                else if (kinds[i] == 'd') { w.Write((byte)0x6F); w.Write((byte)8); }
                else { w.Write((byte)0xE7); w.Write((ushort)8000); w.Write(Collation); }
                byte[] name = Encoding.Unicode.GetBytes(reader.GetName(i));
                w.Write((byte)(name.Length / 2)); w.Write(name);
            }
            return kinds;
        }

        static void Row(BinaryWriter w, SqliteDataReader reader, char[] kinds)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < kinds.Length; i++)
            {
                object v = reader.GetValue(i);
                if (v is DBNull)
                {
                    if (kinds[i] == 's') w.Write((ushort)0xFFFF); else w.Write((byte)0);
                }
                else if (kinds[i] == 'i')
                {
                    w.Write((byte)4); w.Write(Convert.ToInt32(v));
                }
                else if (kinds[i] == 'd')
                {
                    DateTime d = Convert.ToDateTime(v);
                    w.Write((byte)8); w.Write((d.Date - new DateTime(1900, 1, 1)).Days);
                    w.Write((uint)(d.TimeOfDay.Ticks * 300 / TimeSpan.TicksPerSecond));
                }
                else
                {
                    byte[] b = Encoding.Unicode.GetBytes(Convert.ToString(v));
                    w.Write((ushort)b.Length); w.Write(b);
                }
            }
        }

        // ERROR (class 16) 다음 오류 비트가 선 DONE: 클라이언트는 SqlException을 던짐.
        static byte[] Error(string message)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            byte[] msg = Encoding.Unicode.GetBytes(message);
            byte[] server = Encoding.Unicode.GetBytes("SqlServerStub");
            w.Write((byte)0xAA); w.Write((ushort)(14 + msg.Length + server.Length));
            w.Write(50000); w.Write((byte)1); w.Write((byte)16);
            w.Write((ushort)(msg.Length / 2)); w.Write(msg);
            w.Write((byte)(server.Length / 2)); w.Write(server); w.Write((byte)0); w.Write(0);
            Done(w, 0x02, 0, 0);
            return ms.ToArray();
        }

        static void Done(BinaryWriter w, ushort status, ushort command, long count)
        {
            w.Write((byte)0xFD); w.Write(status); w.Write(command); w.Write(count);
        }

        // 이 프로젝트가 쓰는 T-SQL만 SQLite로 옮김.
        static string Translate(string sql)
        {
            // Only these rewrites are made; any other T-SQL reaches SQLite as written.
            sql = Regex.Replace(sql, @"int\s+identity\s+primary\s+key", "integer primary key autoincrement", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"getdate\(\)", "datetime('now', 'localtime')", RegexOptions.IgnoreCase);
            Match m = Regex.Match(sql, @"^\s*insert\s+into\s+(\w+)", RegexOptions.IgnoreCase);
            if (m.Success && Regex.IsMatch(sql.Substring(m.Length), @"^\s*values", RegexOptions.IgnoreCase))
            {
                // SQL Server처럼 identity 열은 건너뜀: 나머지 열은 pragma table_info에서.
                List<string> cols = new List<string>();
                using (SqliteCommand cmd = new SqliteCommand("pragma table_info(" + m.Groups[1].Value + ")", db))
                using (SqliteDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                        if (Convert.ToInt32(r["pk"]) == 0)
                            cols.Add((string)r["name"]);
                sql = m.Value + " (" + string.Join(", ", cols) + ")" + sql.Substring(m.Length);
            }
            return sql;
        }
    }
}
