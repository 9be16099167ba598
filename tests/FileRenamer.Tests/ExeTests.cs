/*
 * Drives the built program end to end through T.Run and T.Start, each a separate process, so
 * anything that must last between launches (the last batch, the start menu link) lives in the
 * temporary data folders that T points the program at. The --test runs check the exit code and the
 * lines written to the log file. The --demo runs check the screenshots saved into the folder named
 * by IZ_SHOT.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace FileRenamer.Tests
{
    // 만든 실행 파일을 사용자처럼 돌린다 (--test, --demo)
    public class ExeTests
    {
        [Fact]
        public void TestMode_RenameThenUndoAfterRestart()
        {
            string dir = T.NewDir("f/사진 (1).JPG", "f/사진 (12).jpg");
            // Steps run in order in one process: "addself" and "add" on the same folder give the
            // folder plus its 2 files, so ADD reports found=2 and total=3, and APPLY reports
            // done=3 because it also renames the folder to "새_f".
            var run = T.Run("addself=" + Path.Combine(dir, "f"), "add=" + Path.Combine(dir, "f"), "ruleon=2", "ruleon=4", "prefix=새_",
                            "preview", "apply", "last");
            Assert.Equal(0, run.code);
            Assert.Contains("ADD add found=2 skipped=0 total=3", run.log);
            Assert.Contains("ROW\t1\t사진 (1).JPG\t새_사진 (01).jpg\tChanged\t바뀜\tF", run.log);
            Assert.Contains("APPLY done=3 skipped=0", run.log);
            Assert.Contains("LAST files=2 folders=1 items=3", run.log);
            Assert.Equal(new[] { "새_사진 (01).jpg", "새_사진 (12).jpg" }, Directory.GetFiles(Path.Combine(dir, "새_f")).Select(Path.GetFileName).OrderBy(x => x));

            // 다시 켠 뒤에도 되돌리기
            run = T.Run("last", "undo", "last");
            Assert.Equal(0, run.code);
            Assert.Contains("UNDO done=3 skipped=0", run.log);
            Assert.EndsWith("LAST (none)" + Environment.NewLine, run.log);
            Assert.True(File.Exists(Path.Combine(dir, "f", "사진 (1).JPG")));
        }

        [Fact]
        public void TestMode_CountsFailedStepsAndRegistersStartMenu()
        {
            var run = T.Run("defaults", "nosuchkey=1", "sort=x", "start=register", "start=unregister");
            // Code 2 matches the two failing steps (the unknown key and the unparseable sort), and
            // the later start= lines still appear, so the run goes on past failures.
            Assert.Equal(2, run.code);
            Assert.Contains("defaults on=0000000 extlower=1 numpos=1 numsep=0 timefmt=0 datefmt=0 sort=0", run.log);
            Assert.Contains("unknown nosuchkey=1", run.log);
            Assert.Contains("ERROR sort=x: FormatException", run.log);
            string exe = typeof(Program).Assembly.Location;
            Assert.Contains("start=" + exe + "\tlink=" + StartMenu.LinkPath, run.log);
            Assert.Contains("start=(none)\tlink=", run.log);
        }

        [Fact]
        public void TestMode_SendsReport()
        {
            var srv = T.Server();
            try
            {
                var run = T.Run("report=" + srv.url + "/report", "body=설명입니다", "mail=me@example.com");
                Assert.Equal((0, true), (run.code, run.log.Contains("REPORT OK")));
                Assert.Contains("설명입니다", T.Report(srv.dir));
                run = T.Run("report=" + srv.url + "/wrong", "body=x");
                // A 404 from the server is expected as exit code 1 and a FAIL line that carries
                // the status.
                Assert.Equal((1, true), (run.code, run.log.Contains("REPORT FAIL\tHTTP 404")));
            }
            finally { srv.proc.Kill(); }
        }

        [Fact]
        public void Demo_ShowsEditedListInAScreenshotAndEnds()
        {
            string dir = T.NewDir("a.txt", "b.txt"), shots = T.NewDir();
            Environment.SetEnvironmentVariable("IZ_SHOT", shots);
            try
            {
                var p = T.Start("--demo", dir, "--edit=0|새이름");
                Assert.True(p.WaitForExit(60000));
                Assert.Equal(0, p.ExitCode);

                // 폴더를 주고 켜면 폴더 물음이 먼저 찍히고 닫힌 뒤 창이 찍히고 닫힌다
                Environment.SetEnvironmentVariable("IZ_SHOT", Path.Combine(shots, "folder"));
                Assert.True(T.Start(dir).WaitForExit(60000));
                // Ordering by full path sets a stable order first, then Substring(16) cuts a
                // 16-character leading part of each name so only the number and form name are
                // compared.
                Assert.Equal(new[] { "01_Small.png", "02_MainForm.png" },
                             Directory.GetFiles(Path.Combine(shots, "folder")).OrderBy(x => x).Select(x => Path.GetFileName(x).Substring(16)));
            }
            finally { Environment.SetEnvironmentVariable("IZ_SHOT", null); }
            // This runs after IZ_SHOT is cleared; GetFiles does not recurse, so only the --demo
            // shot in the root counts, and the size bound rules out an empty image.
            Assert.True(new FileInfo(Directory.GetFiles(shots, "*MainForm.png").Single()).Length > 1000);
            // The demo edited a name in the list, but a.txt still exists, so demo mode ends
            // without renaming anything.
            Assert.True(File.Exists(Path.Combine(dir, "a.txt")));
        }
    }
}
