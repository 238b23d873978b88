namespace DaldaVik.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using Renci.SshNet;
    using Renci.SshNet.Common;
    using Xunit;

    /// <summary>
    /// Runs the listener as Program joins it, with the shipped settings on a free loopback port.
    /// </summary>
    public class ServerTests : IDisposable
    {
        private Settings m_Settings;
        private ServerListener m_Listener;
        private ConcurrentQueue<string> m_Events = new ConcurrentQueue<string>();

        public ServerTests()
        {
            m_Settings = Settings.Load(Path.Combine(AppContext.BaseDirectory, "settings.xml"));
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            // Port 0 makes the system choose a free port; the probe is stopped so the listener can
            // bind that port.
            m_Settings.ServerPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            m_Listener = NewListener();
        }

        public void Dispose()
        {
            m_Listener.Stop();
            // VerboseLogging is static, so it is reset to keep one test's setting out of the next.
            Utilities.VerboseLogging = false;
        }

        private ServerListener NewListener()
        {
            ServerListener listener = new ServerListener();
            listener.Settings = m_Settings;
            listener.SessionStarted += (session) => m_Events.Enqueue("started " + session.ID);
            listener.SessionInfoChanged += (session) => m_Events.Enqueue("user " + session.UserName);
            listener.SessionClosed += (session) => m_Events.Enqueue("closed " + session.ID);
            return listener;
        }

        private SshClient Connect(string password = null)
        {
            SshClient client = new SshClient("127.0.0.1", m_Settings.ServerPort, m_Settings.UserName, password ?? m_Settings.Password);
            client.Connect();
            return client;
        }

        /// <summary>
        /// Polls every 50 ms for up to 10 seconds, then checks once more so a late success still
        /// passes.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(10))
                Thread.Sleep(50);
            Assert.True(condition());
        }

        private static string ReadSome(TcpClient client)
        {
            client.ReceiveTimeout = 10000;
            // Eight bytes hold exactly "SSH-2.0-"; a connection the server closes reads 0 bytes
            // and gives "".
            byte[] buffer = new byte[8];
            int count = client.GetStream().Read(buffer, 0, buffer.Length);
            return Encoding.ASCII.GetString(buffer, 0, count);
        }

        [Fact]
        public void StartIsRefusedWithoutSettingsWhenActiveAndOnAPortInUse()
        {
            // Refused in turn: no settings, already active, and a second listener on the same
            // port.
            Assert.False(new ServerListener().Start());
            Assert.True(m_Listener.Start());
            Assert.False(m_Listener.Start());
            Assert.False(NewListener().Start());
        }

        [Fact]
        public void OnlyTheConfiguredPasswordLogsIn()
        {
            Assert.True(m_Listener.Start());
            using (SshClient client = Connect())
                WaitFor(() => m_Events.Contains("started 1") && m_Events.Contains("user " + m_Settings.UserName));
            Assert.Throws<SshAuthenticationException>(() => Connect(m_Settings.Password + "x"));
        }

        [Fact]
        public void HostKeyStaysWhenTheSettingsAreLoadedAgain()
        {
            Settings again = Settings.Load(Path.Combine(AppContext.BaseDirectory, "settings.xml"));
            // Equal public key coordinates show the stored host key is read back, not made anew.
            Assert.Equal(m_Settings.HostKey.ExportParameters(false).Q.X, again.HostKey.ExportParameters(false).Q.X);
        }

        [Fact]
        public void CommandGivesBackItsOutputAndExitStatus()
        {
            Assert.True(m_Listener.Start());
            using (SshClient client = Connect())
            {
                SshCommand command = client.RunCommand("echo out; echo err >&2; exit 3");
                Assert.Contains("out", command.Result);
                // The stderr text is expected in Result, so the server must send both streams on
                // the output.
                Assert.Contains("err", command.Result);
                Assert.Equal(3, command.ExitStatus);
            }
        }

        [Fact]
        public void ShellAnswersATypedCommand()
        {
            Assert.True(m_Listener.Start());
            using (SshClient client = Connect())
            using (ShellStream shell = client.CreateShellStreamNoTerminal())
            {
                // The arithmetic proves a shell ran the line; a plain echo of the input would not
                // contain 42.
                shell.WriteLine("echo from $((6 * 7))");
                Assert.NotNull(shell.Expect("from 42", TimeSpan.FromSeconds(10)));
            }
        }

        [Fact]
        public void TerminalRequestIsRefused()
        {
            Assert.True(m_Listener.Start());
            using (SshClient client = Connect())
                Assert.Throws<SshException>(() => client.CreateShellStream("xterm", 80, 24, 0, 0, 1024));
        }

        [Fact]
        public void ProcessEndsWhenTheClientLeaves()
        {
            Assert.True(m_Listener.Start());
            SshClient client = Connect();
            // $$ is the shell's process ID, and exec keeps that ID for sleep, so pid names the
            // sleeping process.
            SshCommand command = client.CreateCommand("echo $$; exec sleep 300");
            command.BeginExecute();
            int pid = int.Parse(new StreamReader(command.OutputStream).ReadLine());
            client.Dispose();
            // GetProcessById throws ArgumentException once no process has that ID, which counts as
            // ended.
            WaitFor(() => { try { return Process.GetProcessById(pid).HasExited; } catch (ArgumentException) { return true; } });
        }

        [Fact]
        public void TwentyFirstSessionIsClosedUntilASlotIsFree()
        {
            Assert.True(m_Listener.Start());
            List<TcpClient> clients = new List<TcpClient>();
            for (int i = 0; i < 20; i++)
            {
                clients.Add(new TcpClient("127.0.0.1", m_Settings.ServerPort));
                Assert.StartsWith("SSH-2.0-", ReadSome(clients[i]));
            }
            // Twenty sessions fill every slot, so this connection is closed before any version
            // line is sent.
            using (TcpClient refused = new TcpClient("127.0.0.1", m_Settings.ServerPort))
                Assert.Equal("", ReadSome(refused));
            // IDs count from 1 in connect order, so clients[4] is session 5.
            clients[4].Close();
            WaitFor(() => m_Events.Contains("closed 5"));
            using (TcpClient next = new TcpClient("127.0.0.1", m_Settings.ServerPort))
                Assert.StartsWith("SSH-2.0-", ReadSome(next));
            // The refused connection used no ID, so the next session is 21.
            WaitFor(() => m_Events.Contains("started 21"));
            clients.ForEach((client) => client.Close());
        }

        [Fact]
        public void StopEndsALoggedInClientsConnection()
        {
            Assert.True(m_Listener.Start());
            using (SshClient client = Connect())
            {
                m_Listener.Stop();
                WaitFor(() => !client.IsConnected);
            }
            // the accept thread ends within 1.3 seconds of Stop; the listener then starts again
            Thread.Sleep(2000);
            Assert.True(m_Listener.Start());
            using (SshClient client = Connect())
                Assert.True(client.IsConnected);
        }

        [Fact]
        public void IsActiveAnswersAtOnceWhileStopIsRunning()
        {
            TextWriter console = Console.Out;
            ActiveCheck check = new ActiveCheck(m_Listener);
            Console.SetOut(check);
            try
            {
                // Without verbose logging Stop writes no "Closing all active sessions" line, and
                // the check never runs.
                Utilities.VerboseLogging = true;
                Assert.True(m_Listener.Start());
                m_Listener.Stop();
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.True(check.Answered);
        }

        /// <summary>
        /// Asks the listener IsActive from another thread while Stop logs that it closes the sessions.
        /// </summary>
        private class ActiveCheck : StringWriter
        {
            private ServerListener m_Listener;
            public bool Answered;

            public ActiveCheck(ServerListener listener)
            {
                m_Listener = listener;
            }

            public override void WriteLine(string value)
            {
                if (value.EndsWith("Closing all active sessions"))
                    Answered = Task.Run(() => m_Listener.IsActive()).Wait(2000);
            }
        }

        [Fact]
        public void VerboseLoggingTurnsOnTheDetailedMessages()
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            // Listener threads may write at the same time, and a bare StringWriter is not
            // thread-safe.
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                Assert.True(m_Listener.Start());
                m_Listener.Stop();
                Assert.DoesNotContain("Opening a listening socket", output.ToString());
                Utilities.VerboseLogging = true;
                m_Listener = NewListener();
                Assert.True(m_Listener.Start());
                Assert.Contains("Opening a listening socket", output.ToString());
            }
            finally
            {
                Console.SetOut(console);
            }
        }
    }
}
