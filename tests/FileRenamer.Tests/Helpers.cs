/*
 * Shared test plumbing: a per-run temporary root that holds every test folder, environment
 * variables that move the program's data and config under that root, a launcher that runs the
 * built exe under mono, and a local python HTTP server for the report and update tests. Parallel
 * test runs are turned off for the whole assembly because the tests share those environment
 * variables and the data folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FileRenamer.Tests
{
    // 시험 도우미: 임시 폴더, 데이터 폴더(XDG_*)를 임시로, 실행 파일 돌리기, 대역 서버
    static class T
    {
        /// <summary>
        /// Eight hex digits of a new GUID keep separate runs from sharing a root.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "renamer-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        public static readonly string Repo = FindRepo();
        public static readonly string Photo = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "photo.jpg");

        /// <summary>
        /// This is a static constructor, so the variables are set when T is first used; a test that
        /// calls T.NewDir() before it reads settings is enough to make this run first.
        /// </summary>
        static T()
        {
            // 프로그램의 데이터 폴더와 시작 메뉴 자리를 임시 폴더로 (시험 파일과는 다른 곳)
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        }

        static string FindRepo()
        {
            var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(d.FullName, "Makefile"))) d = d.Parent;
            return d.FullName;
        }

        public static string NewDir(params string[] files)
        {
            string dir = Path.Combine(Root, "w", Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            foreach (string f in files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, f)));
                // Each file's content is its own relative path, so the files are non-empty and
                // tell apart; folders in the path, like "f/", are created first.
                File.WriteAllText(Path.Combine(dir, f), f);
            }
            return dir;
        }

        /// <summary>Runs the built exe as a user would; returns the exit code and the log.</summary>
        public static (int code, string log) Run(params string[] args)
        {
            // Each run gets its own log in a fresh folder; if the program never wrote the log, the
            // result holds an empty string.
            string log = Path.Combine(NewDir(), "log.txt");
            var p = Start(new[] { "--test", "log=" + log }.Concat(args).ToArray());
            p.WaitForExit();
            return (p.ExitCode, File.Exists(log) ? File.ReadAllText(log) : "");
        }

        public static Process Start(params string[] args)
        {
            // Each argument is wrapped in double quotes so paths with spaces arrive as one
            // argument.
            var psi = new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
                      { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            var p = Process.Start(psi);
            // Output is redirected and read asynchronously so the child never stalls on a full
            // pipe; the handlers throw the text away.
            p.OutputDataReceived += (s, e) => { };
            p.ErrorDataReceived += (s, e) => { };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            return p;
        }

        /// <summary>stubs/server.py on a free port; returns its address and folder.</summary>
        public static (Process proc, string url, string dir) Server()
        {
            // Port 0 lets the OS pick a free port; the port is read back and the listener is
            // released so the server can bind it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            string dir = NewDir();
            var p = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Repo, "stubs", "server.py") + "\" " + port + " \"" + dir + "\"")
                                  { UseShellExecute = false });
            // Waits up to about 10 seconds (100 tries, 100 ms apart) for the server to accept a
            // connection, then returns either way.
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) break; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            return (p, "http://127.0.0.1:" + port, dir);
        }

        public static string Report(string serverDir)
        {
            string d = Path.Combine(serverDir, "reports");
            // Joins every saved report file in name order, or returns empty if the server stored
            // none.
            return Directory.Exists(d) ? string.Concat(Directory.GetFiles(d).OrderBy(x => x).Select(File.ReadAllText)) : "";
        }
    }
}
