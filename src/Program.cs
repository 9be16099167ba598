using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FileRenamer {
    static class Program {
        [STAThread]
        static int Main(string[] args) {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Test mode runs before Settings.Load, so scripted runs never read the user's saved
            // settings.
            if (args.Length >= 1 && args[0] == "--test") return TestMode(args.Skip(1).ToArray());
            Settings settings = Settings.Load();
            if (args.Length >= 1 && args[0] == "--report-ui") {
                // 내부 점검용 — 보고 창만 따로 띄워 본다 (실제 규칙은 건드리지 않음)
                Application.Run(new ReportForm(settings, new[] { "바꾸기: 사진_01.jpg: 다른 프로그램이 쓰는 중" }, null));
                return 0;
            }
            // 시작 메뉴 바로가기가 옮긴 파일을 가리킬 때 고친다.
            StartMenu.FixIfMoved();
            // Anything starting with "--" is a switch, and every other argument is taken as a file
            // path.
            string[] files = args.Where(a => !a.StartsWith("--")).ToArray();
            if (args.Contains("--demo")) {
                MainForm demo = new MainForm(settings, null);
                demo.Demo(files, Dialogs.FolderChoice.Files, d => {
                    // Each --edit=index|newname is applied after Demo loads the items. Indexes
                    // that do not parse or are out of range are ignored.
                    foreach (string e in args.Where(x => x.StartsWith("--edit=")))
                    {
                        string[] parts = e.Substring(7).Split('|');
                        int idx; if (int.TryParse(parts[0], out idx) && idx >= 0 && idx < d.Items.Count)
                            d.SetEdits(new[] { (d.Items[idx], parts.Length > 1 ? parts[1] : "") });
                    }
                });
                Application.Run(demo);
                return 0;
            }
            Application.Run(new MainForm(settings, files));
            return 0;
        }

        /// <summary>
        /// Runs a script of key=value steps and writes a line per step to the log. The return value
        /// is the number of failed steps and becomes the process exit code. A step that throws is
        /// counted and the script carries on.
        /// </summary>
        static int TestMode(string[] args) {
            Settings settings = new Settings();
            Doc doc = new Doc(settings.Rules);
            string log = null, reportUrl = null, reportBody = "", reportMail = "";
            bool sub = false;
            var locks = new List<FileStream>();
            StringBuilder o = new StringBuilder();
            o.AppendLine("Contoso File Renamer " + AppInfo.VersionText + " test");
            int bad = 0;
            foreach (string arg in args) {
                int eq = arg.IndexOf('=');
                // An argument with no "=", or with "=" first, is treated entirely as the key, and
                // its value is empty.
                string key = eq > 0 ? arg.Substring(0, eq).ToLowerInvariant() : arg.ToLowerInvariant();
                string val = eq > 0 ? arg.Substring(eq + 1) : "";
                try {
                    switch (key) {
                        case "log": log = val; break;
                        // Only the value "1" turns on subfolders. The setting affects add commands
                        // that come after it.
                        case "sub": sub = val == "1"; break;
                        case "add": case "addself": {
                            // "add" collects files only, while "addself" also includes folders.
                            var got = doc.Collect(new[] { val }, key == "add" ? Dialogs.FolderChoice.Files : Dialogs.FolderChoice.Itself, sub, CancellationToken.None);
                            doc.Append(got.Item1);
                            o.AppendLine("ADD " + key + " found=" + got.Item1.Count + " skipped=" + got.Item2.Count + " total=" + doc.Items.Count);
                            foreach (string s in got.Item2) o.AppendLine("ADDSKIP\t" + s.Replace("\n", " | "));
                            break;
                        }
                        case "clear": doc.Clear(); break;
                        case "sort":
                            // Sort mode 2 needs taken dates, so they are loaded first, just as in
                            // the real program.
                            if (val == "2" && doc.NeedTaken) doc.LoadTakenAsync(null, CancellationToken.None).Wait();
                            doc.Sort(int.Parse(val)); break;
                        case "ruleon":
                            settings.Rules.On[int.Parse(val)] = true;
                            break;
                        case "ruleoff":
                            settings.Rules.On[int.Parse(val)] = false;
                            // Turning a rule off also tells the document, so results from that
                            // rule are cleared, not just hidden.
                            doc.RuleOff((RuleId)int.Parse(val));
                            break;
                        case "taken": doc.LoadTakenAsync(null, CancellationToken.None).Wait(); break;
                        case "edit": {
                            Prep(doc);
                            string[] p = val.Split('|');
                            doc.SetEdits(new[] { (doc.Items[int.Parse(p[0])], p.Length > 1 ? p[1] : "") });
                            break;
                        }
                        case "revert": Prep(doc); doc.Revert(new[] { doc.Items[int.Parse(val)] }); break;
                        case "undoedit": o.AppendLine("UNDOEDIT " + (doc.UndoEdit() ? "ok" : "none")); break;
                        case "check": {
                            string[] p = val.Split('|');
                            doc.SetChecked(new[] { doc.Items[int.Parse(p[0])] }, p[1] == "1");
                            break;
                        }
                        case "move": {
                            string[] p = val.Split('|');
                            doc.Move(new[] { int.Parse(p[0]) }, int.Parse(p[1]));
                            break;
                        }
                        case "preview": {
                            Prep(doc);
                            o.AppendLine("PREVIEW n=" + doc.Items.Count + " active=" + doc.Items.Count(x => x.Active) + " edited=" + doc.EditedCount);
                            for (int i = 0; i < doc.Items.Count; i++) {
                                Entry x = doc.Items[i];
                                o.AppendLine("ROW\t" + i + "\t" + x.Name + "\t" + x.NewName + "\t" + x.State + "\t" + x.Note + "\t" + (x.IsDir ? "D" : "F"));
                            }
                            break;
                        }
                        case "apply": {
                            Prep(doc);
                            ApplyResult r = Renamer.Apply(doc.Items.Where(x => x.Active).ToList(), null, CancellationToken.None);
                            o.AppendLine("APPLY done=" + r.Done.Count + " skipped=" + r.Skipped.Count);
                            foreach (Moved m in r.Done) o.AppendLine("DONE\t" + Path.GetFileName(m.From) + "\t" + Path.GetFileName(m.To));
                            foreach (var s in r.Skipped) o.AppendLine("SKIP\t" + s.Item1 + "\t" + s.Item2);
                            doc.AfterMove(r, true);
                            break;
                        }
                        case "undo": {
                            ApplyResult r = Renamer.Undo(null, CancellationToken.None);
                            o.AppendLine("UNDO done=" + r.Done.Count + " skipped=" + r.Skipped.Count);
                            foreach (Moved m in r.Done) o.AppendLine("UNDONE\t" + Path.GetFileName(m.From) + "\t" + Path.GetFileName(m.To));
                            foreach (var s in r.Skipped) o.AppendLine("SKIP\t" + s.Item1 + "\t" + s.Item2);
                            doc.AfterMove(r, false);
                            break;
                        }
                        case "last": {
                            Renamer.LastInfo l = Renamer.Last();
                            o.AppendLine("LAST " + (l == null ? "(none)" : "files=" + l.Files + " folders=" + l.Folders + " items=" + l.Items.Count + " text=" + l.Text));
                            break;
                        }
                        // Holding a read handle with FileShare.Read lets the script simulate a
                        // file that is in use. The handle stays open until unlock or the end of
                        // the run.
                        case "lock": locks.Add(new FileStream(Paths.ToLong(val), FileMode.Open, FileAccess.Read, FileShare.Read)); o.AppendLine("lock " + Path.GetFileName(val)); break;
                        case "unlock": foreach (FileStream s in locks) s.Dispose(); locks.Clear(); break;
                        case "exif": {
                            DateTime? t = Exif.Taken(val);
                            o.AppendLine("EXIF " + Path.GetFileName(val) + " => " + (t.HasValue ? t.Value.ToString("yyyy-MM-dd HH:mm:ss") : "(none)"));
                            break;
                        }
                        case "blocked": o.AppendLine("BLOCKED " + val + " => " + (Paths.Blocked(val)?.Replace("\n", " | ") ?? "(ok)")); break;
                        case "blockedfolder": o.AppendLine("BLOCKEDFOLDER " + val + " => " + (Paths.BlockedFolder(val)?.Replace("\n", " | ") ?? "(ok)")); break;
                        case "start":
                            if (val == "register") StartMenu.Register();
                            else if (val == "unregister") StartMenu.Unregister();
                            else if (val == "fix") StartMenu.FixIfMoved();
                            o.AppendLine("start=" + (StartMenu.RegisteredExe() ?? "(none)") + "\tlink=" + StartMenu.LinkPath);
                            break;
                        case "defaults": {
                            RuleSet d = new RuleSet();
                            o.AppendLine("defaults on=" + string.Concat(d.On.Select(b => b ? '1' : '0')) + " extlower=" + (d.ExtLower ? 1 : 0) + " numpos=" + d.NumPos + " numsep=" + d.NumSep + " timefmt=" + d.TimeFmt + " datefmt=" + d.DateFmt + " sort=" + new Settings().Sort);
                            break;
                        }
                        case "saveload": {
                            settings.Save();
                            Settings back = Settings.Load();
                            // Save and load round-trip check. Any field compared here that does
                            // not survive counts as a failure.
                            bool same = back.Summary() == settings.Summary() && back.Rules.Pairs.Count == settings.Rules.Pairs.Count &&
                                back.Rules.Pairs.Zip(settings.Rules.Pairs, (x, y) => x[0] == y[0] && x[1] == y[1]).All(z => z) &&
                                back.Rules.Prefix == settings.Rules.Prefix && back.Rules.NumStart == settings.Rules.NumStart &&
                                back.Rules.DateSep == settings.Rules.DateSep && back.Rules.PadDigits == settings.Rules.PadDigits &&
                                back.Rules.TimeFmt == settings.Rules.TimeFmt;
                            o.AppendLine("SAVELOAD " + (same ? "same" : "DIFF") + " " + back.Summary());
                            if (!same) bad++;
                            break;
                        }
                        case "report": reportUrl = val; break;
                        case "body": reportBody = val; break;
                        case "mail": reportMail = val; break;
                        default:
                            // Keys not handled above are passed to the rule settings. Keys the
                            // rules reject count as failures.
                            if (!settings.Rules.Set(key, val)) { o.AppendLine("unknown " + arg); bad++; }
                            break;
                    }
                } catch (Exception e) { o.AppendLine("ERROR " + arg + ": " + e.GetType().Name + " " + e.Message); bad++; }
            }
            // Locks are released before the report is sent and before the log is written.
            foreach (FileStream s in locks) s.Dispose();
            if (reportUrl != null) {
                string info = Report.Info(settings, new[] { "시험: 실패 줄" }, doc.Items.FirstOrDefault()?.Folder);
                // Task.Run keeps the async send off the STA thread so that waiting on it cannot
                // deadlock.
                string err = Task.Run(() => Report.SendAsync(reportUrl, reportBody, reportMail, info, new List<string>(), CancellationToken.None)).GetAwaiter().GetResult();
                o.AppendLine(err == null ? "REPORT OK" : "REPORT FAIL\t" + err);
                if (err != null) bad++;
            }
            // UTF-8 without a byte-order mark keeps the first log line plain for whatever reads
            // the output.
            if (log != null) File.WriteAllText(log, o.ToString(), new UTF8Encoding(false));
            return bad;
        }

        // 시험 보조: 실제와 같은 순서로 만들어 둔다 (촬영일 규칙이면 찍힌 날짜를 먼저)
        static void Prep(Doc doc) {
            // When the date rule uses the taken date, the dates must be loaded before Recompute,
            // or the preview would not match a real run.
            if (doc.Rules.Is(RuleId.Date) && doc.Rules.DateKind == 0 && doc.NeedTaken) doc.LoadTakenAsync(null, CancellationToken.None).Wait();
            doc.Recompute();
        }
    }
}
