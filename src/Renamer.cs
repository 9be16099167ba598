/*
 * Renames a list of entries on disk in ordered batches, records what succeeded, and can replay
 * that record backwards. Apply turns each Entry into a Moved job, Batches orders and numbers them,
 * and Run does the two-pass move for each batch, collecting successes in Done and failures in
 * Skipped. When anything succeeded, Save rewrites last.txt with one line per move and prepends a
 * summary to history.txt. Last parses last.txt back, and Undo feeds those lines to Run with From
 * and To swapped and the batch order reversed. Repath shifts the in-memory paths of entries after
 * a folder has moved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace FileRenamer
{
    // 바꾸기 실행·되돌리기
    //
    // 안전장치: "옮길 위치에 이미 다른 게 있으면 덮어쓰지 않음"
    //   foo.txt→bar.txt 같은 맞바꾸기는 곧장 옮기면 원본이 덮어써져 사라질 수 있어
    //   ① 다 풀어서 중간 임시 이름(~izren_xxx_..tmp)으로 먼저 비운 뒤
    //   ② 단계마다 마지막 위치 한 번 더 확인해 옮긴다.
    //   폴더는 깊은 것부터 — 조상을 먼저 옮기면 자식 경로가 이미 사라져 있다.
    internal static class Renamer
    {
        /// <summary>
        /// Only the latest apply is kept here, because Save overwrites the file and Undo deletes
        /// it, so at most one run can be undone.
        /// </summary>
        static string LogPath { get { return Path.Combine(AppInfo.DataDir, "last.txt"); } }
        static string HistoryPath { get { return Path.Combine(AppInfo.DataDir, "history.txt"); } }

        public class LastInfo
        {
            public DateTime Time;
            public int Files, Folders;
            public List<Moved> Items = new List<Moved>();
            /// <summary>
            /// Time uses current-culture formatting here, and the folder count is left out when
            /// Folders is zero.
            /// </summary>
            public string Text
            {
                get
                {
                    return string.Format("마지막 바꾸기: {0:yyyy-MM-dd HH:mm} · ", Time) +
                           (Folders > 0
                               ? string.Format("파일 {0}개·폴더 {1}개", Files, Folders)
                               : string.Format("파일 {0}개", Files)) + " (껐다 켜도 됨)";
                }
            }
        }

        /// <summary>
        /// A trailing separator is trimmed first, so C:\a\b\ and C:\a\b both give a depth of 2.
        /// </summary>
        private static int Depth(string p)
        {
            return p.TrimEnd(Path.DirectorySeparatorChar).Count(c => c == Path.DirectorySeparatorChar);
        }

        // 적용 — 실패를 남기고 조용히 넘긴다
        public static ApplyResult Apply(IList<Entry> items, IProgress<int> prog, CancellationToken ct)
        {
            var jobs = items.Select(e => new Moved
            {
                Entry = e,
                From = e.Path,
                To = Path.Combine(e.Folder, e.NewName),
                IsDir = e.IsDir
            }).ToList();
            var res = Run(Batches(jobs), prog, ct);
            // A run with no successes leaves the previous last.txt untouched, so that earlier run
            // can still be undone.
            if (res.Done.Count > 0) Save(res);
            return res;
        }

        // 순서를 세 단계로 고정: 파일 → 깊은 폴더 → 얕은 폴더
        private static List<List<Moved>> Batches(List<Moved> jobs)
        {
            var batches = new List<List<Moved>>();
            var files = jobs.Where(j => !j.IsDir).ToList();
            if (files.Count > 0) batches.Add(files);
            // Folders are grouped by separator count of their old path, deepest first, so a child
            // folder is renamed while its parent path still exists.
            foreach (var g in jobs.Where(j => j.IsDir).GroupBy(j => Depth(j.From)).OrderByDescending(g => g.Key))
                batches.Add(g.ToList());
            // The batch index is written to the log and later read back by Undo to rebuild and
            // reverse the grouping; it also goes into the temp names.
            for (var i = 0; i < batches.Count; i++)
                foreach (var j in batches[i]) j.Batch = i;
            return batches;
        }

        private static ApplyResult Run(List<List<Moved>> batches, IProgress<int> prog, CancellationToken ct)
        {
            var res = new ApplyResult();
            var done = 0;
            // Eight hex characters shared by every temp name in this run; together with the batch
            // index and the per-batch counter n, they keep temp names within one folder apart.
            var token = Guid.NewGuid().ToString("N").Substring(0, 8);
            foreach (var batch in batches)
            {
                // Cancellation is only checked between batches, so a batch that has started always
                // finishes both passes and no item is left under a temp name because of
                // cancelling.
                if (ct.IsCancellationRequested)
                {
                    res.Canceled = true;
                    foreach (var j in batch) res.Skipped.Add((Path.GetFileName(j.From), "멈춤"));
                    continue;
                }
                // 형제끼리 몸이 바뀌는 일이 없게 비우기 → 살리기를 따로
                var staged = new List<(Moved job, string temp)>();
                var n = 0;
                foreach (var j in batch)
                {
                    // n is counted before the existence check, so skipped jobs still use up a
                    // number.
                    n++;
                    // Passing IsDir means a file found where a folder was expected counts as
                    // missing.
                    if (!Exists(j.From, j.IsDir)) { res.Skipped.Add((Path.GetFileName(j.From), "파일이 없어짐(옮기거나 지움)")); continue; }
                    var temp = Path.Combine(Path.GetDirectoryName(j.From), "~izren_" + token + "_" + j.Batch + "_" + n + ".tmp");
                    var err = Move(j.From, temp, j.IsDir);
                    if (err != null) res.Skipped.Add((Path.GetFileName(j.From), err));
                    else staged.Add((j, temp));
                }
                foreach (var st in staged)
                {
                    var j = st.job;
                    var temp = st.temp;
                    // This check runs only after the whole batch has been moved to temp names, so
                    // a target freed by a swap partner no longer blocks the move; Exists with null
                    // looks for a file or a folder.
                    string err = Exists(j.To, null) ? "같은 이름이 생김" : Move(temp, j.To, j.IsDir);
                    if (err == null) { res.Done.Add(j); if (prog != null) prog.Report(++done); continue; }
                    // If restoring the old name also fails, the item stays under its temp name and
                    // the skip reason says which name that is.
                    var back = Move(temp, j.From, j.IsDir);   // 원래 이름으로 되살림
                    res.Skipped.Add((Path.GetFileName(j.From), back == null ? err : err + " · 임시 이름 " + Path.GetFileName(temp) + "으로 남음"));
                }
            }
            return res;
        }

        public static bool Exists(string p, bool? dir)
        {
            var path = Paths.ToLong(p);
            if (dir == true) return Directory.Exists(path);
            if (dir == false) return File.Exists(path);
            return File.Exists(path) || Directory.Exists(path);
        }

        private static string Move(string from, string to, bool dir)
        {
            try
            {
                if (dir) Directory.Move(Paths.ToLong(from), Paths.ToLong(to));
                else File.Move(Paths.ToLong(from), Paths.ToLong(to));
                return null;
            }
            catch (Exception ex) { return Why(ex); }
        }

        public static string Why(Exception ex)
        {
            // For IO errors the low 16 bits of HResult carry the Windows error code: 32 and 33 are
            // sharing and lock violations, 5 is access denied, and 183 and 80 mean the name
            // already exists.
            int code = ex.HResult & 0xFFFF;
            if (code == 32 || code == 33) return "다른 프로그램이 쓰는 중";
            if (ex is UnauthorizedAccessException || code == 5) return "권한 없음(읽기 전용·보호된 파일)";
            if (ex is PathTooLongException) return "경로가 너무 김";
            if (ex is FileNotFoundException || ex is DirectoryNotFoundException) return "파일이 없어짐";
            if (code == 183 || code == 80) return "같은 이름이 있음";
            return ex.Message;
        }

        private static void Save(ApplyResult r)
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("time=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                // Each line holds the batch, D or F, the old path and the new path, separated by
                // tabs; Last reads back only lines with four or more fields and an integer first
                // field.
                foreach (var j in r.Done) sb.AppendLine(string.Format("{0}\t{1}\t{2}\t{3}", j.Batch, j.IsDir ? "D" : "F", j.From, j.To));
                File.WriteAllText(LogPath, sb.ToString(), new UTF8Encoding(false));

                var hb = new StringBuilder();
                hb.AppendLine(string.Format("[{0:yyyy-MM-dd HH:mm:ss}] 바꿈 {1}개", DateTime.Now, r.Done.Count)
                    + (r.Skipped.Count > 0 ? string.Format(" · 건너뜀 {0}개", r.Skipped.Count) : ""));
                // At most 200 moves are listed; for example, 250 done gives 200 lines plus one
                // line counting the other 50.
                foreach (var j in r.Done.Take(200)) hb.AppendLine("  " + j.From + " → " + Path.GetFileName(j.To));
                if (r.Done.Count > 200) hb.AppendLine(string.Format("  … 그 밖에 {0}개", r.Done.Count - 200));
                var old = File.Exists(HistoryPath) ? File.ReadAllText(HistoryPath, Encoding.UTF8) : "";
                // The newest entries sit at the front, so cutting to the first 500000 characters
                // drops the oldest history.
                if (old.Length > 500000) old = old.Substring(0, 500000);
                File.WriteAllText(HistoryPath, hb + old, new UTF8Encoding(false));
            }
            catch { /* 기록 저장 실패는 바꾸기 결과에 영향 없음 */ }
        }

        public static LastInfo Last()
        {
            try
            {
                if (!File.Exists(LogPath)) return null;
                var li = new LastInfo();
                foreach (var line in File.ReadAllLines(LogPath, Encoding.UTF8))
                {
                    if (line.StartsWith("time="))
                    {
                        // If parsing fails, li.Time is left at DateTime's default value.
                        DateTime.TryParseExact(line.Substring(5), "yyyy-MM-dd HH:mm:ss",
                            CultureInfo.InvariantCulture, DateTimeStyles.None, out li.Time);
                        continue;
                    }
                    var p = line.Split('\t');
                    int b;
                    if (p.Length >= 4 && int.TryParse(p[0], out b))
                        li.Items.Add(new Moved { Batch = b, IsDir = p[1] == "D", From = p[2], To = p[3] });
                }
                // A log with a time line but no move lines counts as nothing to undo.
                if (li.Items.Count == 0) return null;
                li.Files = li.Items.Count(x => !x.IsDir);
                li.Folders = li.Items.Count(x => x.IsDir);
                return li;
            }
            catch { return null; }
        }

        // 되돌리기 — 바꾼 순서를 거꾸로 밟아 간다
        public static ApplyResult Undo(IProgress<int> prog, CancellationToken ct)
        {
            var li = Last();
            if (li == null) return new ApplyResult();
            // Highest batch first means shallow folders come back before deep ones and files come
            // last, so each file's recorded new path, which lies under the renamed folders, is
            // valid again by the time its turn comes.
            var groups = li.Items
                .GroupBy(x => x.Batch).OrderByDescending(g => g.Key)
                .Select(g => g.Select(x => new Moved { From = x.To, To = x.From, IsDir = x.IsDir, Batch = x.Batch }).ToList())
                .ToList();
            // Temp names are made next to each item's current location, which for undo is the
            // renamed path.
            var r = Run(groups, prog, ct);
            // 되돌린 건 기록을 비운다: 두 번 되돌려 무관한 파일이 옮겨지는 걸 막음
            try { File.Delete(LogPath); } catch { }
            try
            {
                // Undo adds only one summary line to the history, with no list of items.
                var old = File.Exists(HistoryPath) ? File.ReadAllText(HistoryPath, Encoding.UTF8) : "";
                File.WriteAllText(HistoryPath,
                    string.Format("[{0:yyyy-MM-dd HH:mm:ss}] 되돌림 {1}개", DateTime.Now, r.Done.Count)
                    + (r.Skipped.Count > 0 ? string.Format(" · 건너뜀 {0}개", r.Skipped.Count) : "")
                    + Environment.NewLine + old, new UTF8Encoding(false));
            }
            catch { }
            return r;
        }

        // 폴더를 옮긴 다음: 그 아래 파일·폴더 경로를 새 위치로 — 파일 목록만 갈면 예전 경로가 남아 못 바꾼다
        public static void Repath(IEnumerable<Entry> list, string fromDir, string toDir)
        {
            // The trailing separator keeps a folder like C:\a from matching the sibling C:\ab.
            var sep = Path.DirectorySeparatorChar;
            // For example, with fromDir C:\a, the entry C:\a\b\c.txt becomes toDir\b\c.txt, while
            // C:\a itself is not matched, and case is ignored when comparing.
            var from = fromDir.TrimEnd(sep) + sep;
            foreach (var x in list)
                if (x.Path.StartsWith(from, StringComparison.OrdinalIgnoreCase))
                    x.Moved(toDir.TrimEnd(sep) + sep + x.Path.Substring(from.Length));
        }
    }
}
