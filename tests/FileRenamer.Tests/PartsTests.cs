/*
 * Checks program parts in process rather than through the exe: the settings file round trip,
 * reading a photo's date, name ordering, start menu link handling, report upload and the update
 * check. The settings and start menu checks rely on T's static constructor having moved the data
 * and config folders. The network checks start T.Server and kill it in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace FileRenamer.Tests
{
    public class PartsTests
    {
        [Fact]
        public void Settings_RoundTripAndBadLines()
        {
            T.NewDir();
            string file = Path.Combine(AppInfo.DataDir, "settings.txt");
            // With no file, Load is expected to give defaults that summarize the same as a new
            // Settings.
            File.Delete(file);
            Assert.Equal(new Settings().Summary(), Settings.Load().Summary());

            var s = new Settings { Sort = 2, SubFiles = true, Folder = "/tmp/사진", WinW = 900, WinMax = true };
            s.Rules.On[(int)RuleId.Date] = true;
            s.Rules.Pairs = new List<string[]> { new[] { "IMG", "사진" }, new[] { "-", "" } };
            s.Rules.Prefix = "앞 ";
            s.Rules.ExtLower = false;
            s.Save();
            // Bad lines are appended after Save: a non-number, a line with no key, and a number
            // with letters after it. Load must skip them and keep the saved values; NumStart stays
            // 1.
            File.AppendAllText(file, "numstart=abc\nnonsense\nsort=7x\n");
            var back = Settings.Load();
            Assert.Equal(s.Summary(), back.Summary());
            Assert.NotEqual(new Settings().Summary(), back.Summary());
            // The pair with an empty replacement must come back as an empty string, not be
            // dropped.
            Assert.Equal("IMG|사진|-|", string.Join("|", back.Rules.Pairs.ConvertAll(p => p[0] + "|" + p[1])));
            Assert.Equal(("앞 ", 1, "/tmp/사진", 900, true), (back.Rules.Prefix, back.Rules.NumStart, back.Folder, back.WinW, back.WinMax));

            // Out-of-range values: sort=9 is expected to fall back to 0, and cutfront=5000 to be
            // clamped to 999.
            File.WriteAllText(file, "sort=9\ncutfront=5000\n");
            back = Settings.Load();
            Assert.Equal((0, 999), (back.Sort, back.Rules.CutFront));
        }

        [Fact]
        public void Exif_TakenDateOrNull()
        {
            Assert.Equal(new DateTime(2021, 7, 15, 9, 30, 5), Exif.Taken(T.Photo));
            // A file with no EXIF data gives null rather than an exception.
            Assert.Null(Exif.Taken(Path.Combine(T.Repo, "Makefile")));
        }

        [Fact]
        public void CompareName_ThroughShlwapiStandIn()
        {
            // Expected order is natural: runs of digits compare as numbers (2 before 10, 10 after
            // 9), case is ignored, and leading zeros make no difference ("007" equals "7").
            Assert.True(Paths.CompareName("a2", "a10") < 0);
            Assert.True(Paths.CompareName("file10.txt", "FILE9.txt") > 0);
            Assert.True(Paths.CompareName("a", "B") < 0);
            Assert.Equal(0, Paths.CompareName("사진 007", "사진 7"));
        }

        [Fact]
        public void StartMenu_RegisterFixUnregister()
        {
            T.NewDir();
            StartMenu.Register();
            Assert.Equal(AppInfo.ExePath, StartMenu.RegisteredExe());

            // 실행 파일을 옮긴 것처럼: 바로 가기 안 경로의 끝 글자를 바꾼다
            byte[] b = File.ReadAllBytes(StartMenu.LinkPath);
            // The link is expected to hold the exe path in both the default code page and UTF-16,
            // each ending in a zero char; both copies are overwritten so that reading the link
            // shows the changed path.
            foreach (var enc in new[] { Encoding.Default, Encoding.Unicode })
            {
                // Swapping ".exe" for ".old" keeps the byte length, so the copy overwrites in
                // place without shifting the rest of the file.
                byte[] from = enc.GetBytes(AppInfo.ExePath + "\0"), to = enc.GetBytes(AppInfo.ExePath.Replace(".exe", ".old") + "\0");
                int at = Find(b, from);
                Array.Copy(to, 0, b, at, to.Length);
            }
            File.WriteAllBytes(StartMenu.LinkPath, b);
            Assert.EndsWith(".old", StartMenu.RegisteredExe());
            StartMenu.FixIfMoved();
            Assert.Equal(AppInfo.ExePath, StartMenu.RegisteredExe());

            StartMenu.Unregister();
            // Unregister also removes the link's folder, and a second call with nothing registered
            // must not throw.
            Assert.False(StartMenu.IsRegistered);
            Assert.False(Directory.Exists(Path.GetDirectoryName(StartMenu.LinkPath)));
            StartMenu.Unregister();

            Directory.CreateDirectory(Path.GetDirectoryName(StartMenu.LinkPath));
            // A file at the link path that is not a real link makes RegisteredExe return null, and
            // Unregister still handles it.
            File.WriteAllText(StartMenu.LinkPath, "not a link");
            Assert.Null(StartMenu.RegisteredExe());
            StartMenu.Unregister();
        }

        /// <summary>
        /// Plain byte search for the first offset of x in b; the callers expect x to be present.
        /// </summary>
        static int Find(byte[] b, byte[] x)
        {
            for (int i = 0; ; i++)
            {
                int k = 0;
                while (k < x.Length && b[i + k] == x[k]) k++;
                if (k == x.Length) return i;
            }
        }

        [Fact]
        public void Report_SendsFieldsAndFiles()
        {
            var srv = T.Server();
            try
            {
                string attach = Path.Combine(T.NewDir(), "화면.txt");
                File.WriteAllText(attach, "첨부한 내용");
                string info = Report.Info(new Settings(), new[] { "바꾸기: a.jpg: 권한 없음" }, T.Root);
                Assert.Contains("권한 없음", info);
                // SendAsync gives null on success and an error text otherwise; the stored body
                // must hold the multipart form, the fields, the version text and the attachment
                // content.
                Assert.Null(Report.SendAsync(srv.url + "/report", "설명", "me@example.com", info, new List<string> { attach }, CancellationToken.None).Result);
                string got = T.Report(srv.dir);
                foreach (string part in new[] { "multipart/form-data", "설명", "me@example.com", AppInfo.VersionText, "첨부한 내용" }) Assert.Contains(part, got);

                // Two expected failures: the HTTP status text for a 404, and a message when an
                // attachment can't be read.
                Assert.Equal("HTTP 404", Report.SendAsync(srv.url + "/nope", "x", "", info, new List<string>(), CancellationToken.None).Result);
                Assert.StartsWith("첨부 파일을 읽지 못함", Report.SendAsync(srv.url + "/report", "x", "", info, new List<string> { attach + ".없음" }, CancellationToken.None).Result);
            }
            finally { srv.proc.Kill(); }
            // The server has been killed by now, so the same kind of send must return an error
            // text instead of null.
            Assert.NotNull(Report.SendAsync(srv.url + "/report", "x", "", "", new List<string>(), CancellationToken.None).Result);
        }

        [Fact]
        public void UpdateCheck_NewerEqualUnreadable()
        {
            var srv = T.Server();
            try
            {
                Directory.CreateDirectory(Path.Combine(srv.dir, "renamer"));
                // Local helper: rewrites the served version.json, then runs the check and waits
                // for it through .Result.
                string Check(string json)
                {
                    File.WriteAllText(Path.Combine(srv.dir, "renamer", "version.json"), json);
                    return UpdateCheck.NewerVersionAsync().Result;
                }
                Environment.SetEnvironmentVariable("IZ_UPDATE_URL", srv.url + "/renamer/version.json");
                // A newer version comes back as text; the program's own version, or a body that is
                // not JSON, gives null.
                Assert.Equal("1.2.0.0", Check("{\"version\": \"1.2.0.0\"}"));
                Assert.Null(Check("{\"version\": \"" + AppInfo.Version + "\"}"));
                Assert.Null(Check("없는 버전"));
            }
            finally { srv.proc.Kill(); Environment.SetEnvironmentVariable("IZ_UPDATE_URL", null); }
        }
    }
}
