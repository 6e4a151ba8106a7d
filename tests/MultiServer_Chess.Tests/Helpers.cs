using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.Text;
using System.Threading;
using Xunit;

// 서버는 고정 포트(9000, 9001, 1433)를 쓰므로 테스트는 차례로 돎.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MultiServer_Chess.Tests
{
    // README의 시작 명령처럼: SQL Server 스탠드인을 띄우고, 빌드된 서버를 mono로 실행.
    public class Server : IDisposable
    {
        public const string ChessAddr = "net.tcp://localhost:9000/GetService";
        public const string LobbyAddr = "net.tcp://localhost:9001/UserList";

        readonly Process stub, chess;
        readonly List<string> output = new List<string>();

        public Server()
        {
            // The stub counts as ready once its startup line with the port appears, and the chess
            // server starts only after that.
            stub = Run("SqlServerStub.exe schema.sql", new List<string>(), "1433");
            chess = Run("MultiServer_Chess.exe", output, "멈추시려면");
        }

        public string Output { get { lock (output) return string.Join("\n", output); } }

        /// <summary>
        /// Each stdout line wakes the waiting thread; a wait that passes 30 seconds with no new
        /// line, or finds the process exited, fails the test with the output so far.
        /// </summary>
        Process Run(string args, List<string> lines, string ready)
        {
            Process p = Process.Start(new ProcessStartInfo("mono", args)
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            });
            p.OutputDataReceived += (s, e) => { lock (lines) { lines.Add(e.Data); Monitor.PulseAll(lines); } }; // 끝나면 null
            p.BeginOutputReadLine();
            lock (lines)
                while (!lines.Exists(l => l != null && l.Contains(ready)))
                    Assert.True(Monitor.Wait(lines, 30000) && !p.HasExited, args + " 시작 실패: " + string.Join("\n", lines));
            return p;
        }

        // 엔터로 서버를 멈춤.
        public bool Stop()
        {
            // A null in output marks the end of stdout; false means it did not come within 30
            // seconds of the last line, or the process did not exit in time.
            chess.StandardInput.WriteLine();
            lock (output)
                while (!output.Contains(null))
                    if (!Monitor.Wait(output, 30000))
                        return false;
            return chess.WaitForExit(30000);
        }

        public void Dispose()
        {
            foreach (Process p in new[] { chess, stub })
                if (!p.HasExited)
                    p.Kill();
        }
    }

    // 게임 클라이언트 역할: 받은 콜백을 "이름 값"으로 적어 둠. 채널은 만들 때 바로 엶: Mono의 서버는 양방향 콜백이
    // 남아 있는 동안 새 연결의 시작(preamble)에 답하지 않을 때가 있으므로, 테스트는 쓸 채널을 먼저 모두 엶.
    public class Client : IChessCallback, IUserCallback, IDisposable
    {
        readonly List<string> events = new List<string>();
        readonly List<ChannelFactory> factories = new List<ChannelFactory>();

        internal IChess Chess() { return Open<IChess>(Server.ChessAddr); }
        internal IUserList Lobby() { return Open<IUserList>(Server.LobbyAddr); }

        T Open<T>(string addr)
        {
            // Each channel has its own factory, kept so Dispose can abort it; the InstanceContext
            // wraps this object, so every callback lands in one event list.
            DuplexChannelFactory<T> factory = new DuplexChannelFactory<T>(new InstanceContext(this), new NetTcpBinding(SecurityMode.None) { SendTimeout = TimeSpan.FromSeconds(20) }, addr);
            factories.Add(factory);
            T channel = factory.CreateChannel();
            ((IClientChannel)channel).Open();
            return channel;
        }

        void Add(string e) { lock (events) { events.Add(e); Monitor.PulseAll(events); } }

        public List<string> Events { get { lock (events) return new List<string>(events); } }

        /// <summary>
        /// The deadline is fixed once, so with ms 10000 and a non-matching event after 3 seconds,
        /// the next wait is about 7 seconds; events from before the call also count.
        /// </summary>
        public bool WaitFor(Predicate<string> match, int ms = 10000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            lock (events)
                while (!events.Exists(match))
                    if (end <= DateTime.Now || !Monitor.Wait(events, end - DateTime.Now))
                        return false;
            return true;
        }

        public bool WaitFor(string e) { return WaitFor(x => x == e); }

        public string UserEnter(string name) { Add("UserEnter " + name); return name; }
        public void UserLeave(string name) { Add("UserLeave " + name); }
        public void InsertRoom(string msg) { Add("InsertRoom " + msg); }
        public void DeleteRoom(string name) { Add("DeleteRoom " + name); }
        public void UpdateRoom(string msg) { Add("UpdateRoom " + msg); }
        public void ReturnUserName(string name) { Add("ReturnUserName " + name); }

        public void Dispose()
        {
            foreach (ChannelFactory f in factories)
                f.Abort();
        }
    }
}
