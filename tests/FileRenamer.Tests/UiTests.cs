/*
 * Window tests run on the test thread with Mono's WinForms under a virtual display. Helpers walk
 * the control tree to find controls by their text, answer modal dialogs from a timer because
 * ShowDialog blocks the test until the dialog closes, and pump the message loop until a condition
 * holds. Controls are driven by PerformClick or by protected methods reached through a subclass or
 * reflection. Results are read from the Doc, the saved settings, the report server's files or
 * screenshots.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace FileRenamer.Tests
{
    // 창 시험 (xvfb-run 아래에서)
    public class UiTests
    {
        /// <summary>
        /// Depth-first over every descendant control, each parent before its children.
        /// </summary>
        static IEnumerable<Control> All(Control c) { return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x))); }
        /// <summary>
        /// The first control of type C whose text matches exactly; throws if there is none.
        /// </summary>
        static C Find<C>(Control root, string text) where C : Control { return All(root).OfType<C>().First(x => x.Text == text); }

        // 모달 창이 뜨면 사용자가 하듯 act를 한다. act가 true를 돌려주면 그만.
        static Timer WhenModal(Func<Form, bool> act)
        {
            // A WinForms timer ticks on the UI thread even inside a modal loop, so act can touch
            // the dialog's controls directly. Returning true stops the timer, and false keeps it
            // answering later modals. Disposing the timer through using also stops it.
            var t = new Timer { Interval = 150 };
            t.Tick += (s, e) =>
            {
                // ToList takes a copy first because act may close forms and change OpenForms
                // during the loop.
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(x => x.Modal).ToList())
                    if (act(f)) t.Stop();
            };
            t.Start();
            return t;
        }

        static void Pump(Func<bool> done)
        {
            var w = Stopwatch.StartNew();
            // Gives up after 15 seconds without failing; the caller's next assert then reports the
            // problem.
            while (!done() && w.ElapsedMilliseconds < 15000) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
        }

        [Fact]
        public void Shot_SavesPngAndCloses()
        {
            string dir = T.NewDir();
            Environment.SetEnvironmentVariable("IZ_SHOT", dir);
            try
            {
                var f = new Form { BackColor = Color.White };
                f.Controls.Add(Ui.AccentButton("바꾸기", 150, 42));
                // With IZ_SHOT set, Attach is expected to save the form as a PNG and close it,
                // which ends Application.Run; the image must match the form's size.
                Shot.Attach(f, new Size(320, 200));
                Application.Run(f);
                Assert.True(f.IsDisposed);
                var png = Directory.GetFiles(dir, "*.png").Single();
                using (var img = Image.FromFile(png)) Assert.Equal(f.Size, img.Size);
            }
            finally { Environment.SetEnvironmentVariable("IZ_SHOT", null); }
        }

        [Fact]
        public void RoundButton_ClosesDialogWithItsResult()
        {
            using (var f = new Form())
            {
                var b = new RoundButton { Text = "되돌리기", Look = ButtonLook.Green, DialogResult = DialogResult.Retry };
                f.Controls.Add(b);
                // Clicking from Shown means the dialog loop is already running, so the button's
                // DialogResult must close the form and become ShowDialog's result.
                f.Shown += (s, e) => b.PerformClick();
                Assert.Equal(DialogResult.Retry, f.ShowDialog());
            }
        }

        [Fact]
        public void AskFolder_ItselfWithSubfolderTick()
        {
            string dir = T.NewDir("a.txt");
            bool sub = false;
            // AskFolder blocks in a modal dialog while the timer ticks the box and clicks the
            // button; sub comes back through ref with the box's state.
            using (WhenModal(f =>
            {
                Find<CheckBox>(f, "하위 폴더 안 파일도 넣기 (폴더 안 파일 넣기일 때)").Checked = true;
                Find<Button>(f, "폴더 자체 넣기").PerformClick();
                return true;
            }))
                Assert.Equal(Dialogs.FolderChoice.Itself, Dialogs.AskFolder(null, new[] { dir }, ref sub));
            Assert.True(sub);
        }

        [Fact]
        public void MainForm_StartsWithSavedSettingsAndKeepsThePlace()
        {
            T.NewDir();
            var s = new Settings { Sort = 3 };
            s.Rules.On[(int)RuleId.Affix] = true;
            s.Rules.Prefix = "앞_";
            s.Save();
            // null means no command-line paths.
            var f = new MainForm(Settings.Load(), null);
            Assert.True(Find<CheckBox>(f, "글자 붙이기").Checked);
            Assert.Equal("앞_", All(f).OfType<TextBox>().First(x => x.Text == "앞_").Text);
            Assert.Equal("넣은 순", All(f).OfType<ComboBox>().First(x => x.Items.Contains("넣은 순")).SelectedItem);
            Assert.Equal(0, f.Grid.RowCount);
            f.Show();
            // Closing is expected to save settings, so a fresh Load sees this window's width and
            // the prefix.
            f.Close();
            Assert.Equal((f.Width, "앞_"), (Settings.Load().WinW, Settings.Load().Rules.Prefix));
        }

        [Fact]
        public void MainForm_AddsCommandLinePathsAndOpensPages()
        {
            string dir = T.NewDir("b.txt", "a.txt");
            var f = new MainForm(new Settings(), new[] { Path.Combine(dir, "b.txt"), Path.Combine(dir, "a.txt") });
            f.Show();
            // Paths are added after Show, so the loop pumps until both rows arrive; a.txt is
            // expected first although it was passed second.
            Pump(() => f.Grid.RowCount == 2);
            Assert.Equal("a.txt", f.Grid[NameGrid.ColOld, 0].Value);

            // 여기엔 브라우저가 없어 OpenUrl은 주소를 알림 창에 보여 준다 (Mono의 MessageBoxForm.msgbox_text)
            var shown = new List<string>();
            // Reads the private text field of Mono's message box by reflection and closes the box;
            // returning false keeps the timer answering the second box.
            using (WhenModal(m => { shown.Add((string)m.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(m)); m.Close(); return false; }))
            {
                Find<Button>(f, "사용법").PerformClick();
                // OnClick is protected, so the picture box click is raised by reflection.
                typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(All(f).OfType<PictureBox>().Single(), new object[] { EventArgs.Empty });
            }
            // shown[0] comes from the help button and shown[1] from the picture box, in click
            // order.
            Assert.EndsWith("\nhttps://brightfield.example/apps/renamer/#howto", shown[0]);
            Assert.EndsWith("\n" + AppInfo.HomeUrl, shown[1]);
            f.Close();
        }

        /// <summary>
        /// Exposes the grid's protected key handling so keys can be sent without real keyboard
        /// input.
        /// </summary>
        class KeyGrid : NameGrid
        {
            public void Press(Keys k) { ProcessDataGridViewKey(new KeyEventArgs(k)); }
        }

        [Fact]
        public void NameGrid_KeysEditTheList()
        {
            string dir = T.NewDir("a.txt", "b.txt", "c.txt");
            var doc = new Doc(new RuleSet());
            // Item1 of Collect's tuple holds the found items, which are appended to doc; Files
            // mode, without subfolders.
            doc.Append(doc.Collect(new[] { dir }, Dialogs.FolderChoice.Files, false, System.Threading.CancellationToken.None).Item1);
            var g = new KeyGrid { Doc = doc, Dock = DockStyle.Fill };
            var hints = new List<string>();
            g.Hint += hints.Add;   // 창(MainForm)이 하듯 알림을 받는다
            // Reload on Changed keeps the grid rows in step with doc as keys and SetEdits change
            // it.
            doc.Changed += g.Reload;
            using (var f = new Form())
            {
                f.Controls.Add(g);
                f.Show();
                doc.Recompute();
                g.SelectRows(new[] { 1 });
                // Ctrl+D copies the row above into row 1, so b.txt becomes a.txt; Ctrl+Z then
                // undoes that one edit.
                g.Press(Keys.Control | Keys.D);
                Assert.Equal("a.txt", doc.Items[1].NewName);
                g.Press(Keys.Control | Keys.Z);
                Assert.Equal("b.txt", doc.Items[1].NewName);

                doc.SetEdits(new[] { (doc.Items[0], "새") });
                g.SelectRows(new[] { 0 });
                // Ctrl+C copies row 0's new name, "새.txt", and Ctrl+V pastes it into row 2.
                g.Press(Keys.Control | Keys.C);
                g.SelectRows(new[] { 2 });
                g.Press(Keys.Control | Keys.V);
                Assert.Equal("새.txt", doc.Items[2].NewName);

                g.SelectRows(new[] { 0, 2 });
                // Delete returns rows 0 and 2 to their rule-made names, clearing both edits; Space
                // then unchecks the same two rows.
                g.Press(Keys.Delete);
                Assert.Equal(0, doc.EditedCount);
                g.Press(Keys.Space);
                Assert.Equal(new[] { false, true, false }, doc.Items.Select(x => x.Checked));
                // One hint per handled key, in order: Ctrl+D, Ctrl+Z, Ctrl+C, Ctrl+V, Delete;
                // Space adds none.
                Assert.Equal("위 칸 복사(Ctrl+D)|고친 것 하나 되돌림|바뀔 이름 1개 복사|1줄 붙여 넣음|규칙대로 돌림", string.Join("|", hints));
            }
        }

        [Fact]
        public void ReportForm_RefusesEmptyThenSends()
        {
            var srv = T.Server();
            // The report form takes its upload address from this variable; it is cleared in
            // finally so other tests see no override.
            Environment.SetEnvironmentVariable("IZ_REPORT_URL", srv.url + "/report");
            try
            {
                string attach = Path.Combine(T.NewDir("log.txt"), "log.txt");
                int messages = 0;
                string afterEmpty = null;
                var f = new ReportForm(new Settings(), new[] { "바꾸기: a.jpg: 권한 없음" }, null);
                using (WhenModal(m =>
                {
                    // The report form itself is modal, so it is skipped; every other modal is
                    // counted as a message and closed.
                    if (m == f) return false;
                    messages++;
                    m.Close();
                    return false;
                }))
                {
                    f.Shown += (s, e) =>
                    {
                        // The first click with empty fields must send nothing and show one
                        // message. The second click sends, shows another and closes with OK, which
                        // makes 2 messages in all.
                        Find<RoundButton>(f, "보내기").PerformClick();
                        afterEmpty = T.Report(srv.dir);
                        var boxes = All(f).OfType<TextBox>().ToList();
                        boxes[0].Text = "이름이 안 바뀌어요";
                        boxes[1].Text = "me@example.com";
                        // The file path goes straight into the attachment list, as if the user had
                        // added it.
                        All(f).OfType<ListBox>().Single().Items.Add(attach);
                        Find<RoundButton>(f, "보내기").PerformClick();
                    };
                    Assert.Equal(DialogResult.OK, f.ShowDialog());
                }
                Assert.Equal((2, ""), (messages, afterEmpty));
                string got = T.Report(srv.dir);
                foreach (string part in new[] { "이름이 안 바뀌어요", "me@example.com", "권한 없음", "log.txt" }) Assert.Contains(part, got);

                // --report-ui처럼 모달 없이 띄워도 Esc(닫기)로 닫힌다
                var alone = new ReportForm(new Settings(), new string[0], null);
                alone.Show();
                // ProcessDialogKey is protected; Escape must close and dispose the form even when
                // it is shown without a modal loop.
                typeof(Form).GetMethod("ProcessDialogKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(alone, new object[] { Keys.Escape });
                Assert.True(alone.IsDisposed);
            }
            finally { srv.proc.Kill(); Environment.SetEnvironmentVariable("IZ_REPORT_URL", null); }
        }
    }
}
