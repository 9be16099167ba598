/*
 * Builds the app's small modal dialogs: the choice of how a dropped folder is added, the
 * confirmation before renaming, the confirmation before undo, and the result window. Each public
 * method creates a Small form, adds its rows to Root, puts its buttons into Buttons, sets the
 * accept and cancel buttons, then calls Finish so the button row lands below everything else. The
 * form is then shown modally and disposed by the using block, and its DialogResult becomes the
 * method's return value.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace FileRenamer
{
    /// <summary>작은 창들 전부. 팔레트 색 + 원형 버튼.
    ///  작은 창 전용 도구(Small)로만 만든다 — 창마다 자체 버튼 그리기 없음.</summary>
    internal static class Dialogs
    {
        /// <summary>디자인 px → 화면 px(Ui.Scale 적용). 원형 버튼·창·글자 크기의 기준</summary>
        static int S(int v) { return (int)(v * Ui.Scale); }
        /// <summary>
        /// S truncates the scaled size, so at Ui.Scale 1.25 this button becomes 110 by 37 pixels
        /// (37.5 rounded down); the 6-pixel left margin is not scaled.
        /// </summary>
        static RoundButton Accent(string t) { return new RoundButton { Text = t, Look = ButtonLook.Accent, Font = Ui.Bold, Size = new Size(S(88), S(30)), Margin = new Padding(6, 0, 0, 0) }; }
        /// <summary>기본 버튼 — 취소 같은 부가 동작용</summary>
        static Button Plain(string t, int w = 88)
        { return new Button { Text = t, Size = new Size(S(w), S(30)), UseVisualStyleBackColor = true, Margin = new Padding(6, 0, 0, 0) }; }

        /// <summary>
        /// AskFolder maps Yes to Files and No to Itself; any other result, including closing the
        /// window, becomes Cancel.
        /// </summary>
        public enum FolderChoice { Cancel, Files, Itself }

        /// <summary>폴더 넣기 — 안의 파일? 그 폴더 자체? + 하위 폴더 옵션 토글</summary>
        public static FolderChoice AskFolder(IWin32Window owner, IList<string> folders, ref bool sub)
        {
            // Trailing backslashes are trimmed first, so a path such as C:\Photos\ yields Photos
            // instead of an empty name.
            var names = folders.Take(3).Select(x => Path.GetFileName(x.TrimEnd('\\'))).ToList();
            // With five folders A to E, the text gives the count and lists A, B, C followed by an
            // ellipsis; a single folder shows only its name in brackets.
            var what = folders.Count == 1 ? "[" + names[0] + "] 폴더" :
                string.Format("폴더 {0}개 ({1}{2})", folders.Count, string.Join(", ", names), folders.Count > 3 ? " …" : "");
            var d = new Small("폴더 넣기", "폴더를 어떻게 넣을까요?",
                what + "\n· 폴더 안 파일 넣기: 안에 있는 파일들의 이름을 바꿉니다\n· 폴더 자체 넣기: 폴더 이름을 바꿉니다");
            var chk = new CheckBox { Text = "하위 폴더 안 파일도 넣기 (폴더 안 파일 넣기일 때)", AutoSize = true, Checked = sub, Margin = new Padding(0, 0, 0, 8) };
            d.Root.Controls.Add(chk);
            var files = Accent("폴더 안 파일 넣기"); files.Width = S(140); files.DialogResult = DialogResult.Yes;
            var itself = Plain("폴더 자체 넣기", 120); itself.DialogResult = DialogResult.No;
            var cancel = Plain("취소"); cancel.DialogResult = DialogResult.Cancel;
            d.Buttons.Controls.AddRange(new Control[] { files, itself, cancel });
            d.AcceptButton = files; d.CancelButton = cancel;
            d.Shown += delegate { files.Focus(); };
            d.Finish();
            Shot.AttachAuto(d);
            DialogResult r;
            using (d) { r = d.ShowDialog(owner); }
            // The checkbox state is written back to sub whichever button closed the dialog,
            // including Cancel.
            sub = chk.Checked;
            return r == DialogResult.Yes ? FolderChoice.Files : r == DialogResult.No ? FolderChoice.Itself : FolderChoice.Cancel;
        }

        /// <summary>바꾸기 전 확인</summary>
        public static bool Confirm(IWin32Window owner, int files, int folders, int edited, int problems)
        {
            // Both counts appear only when there are folders and files; with no folders, the file
            // count is shown even if it is zero.
            var what = folders > 0 ? (files > 0 ? string.Format("파일 {0}개·폴더 {1}개", files, folders)
                                                : string.Format("폴더 {0}개", folders)) : string.Format("파일 {0}개", files);
            var lines = new List<string>();
            // The edited and problem lines appear only for positive counts, while the undo hint is
            // always added.
            if (edited > 0) lines.Add(string.Format("직접 고친 이름 {0}개 포함", edited));
            if (problems > 0) lines.Add(string.Format("겹치거나 쓸 수 없는 {0}개(빨간 줄)는 빠집니다", problems));
            lines.Add("바꾼 뒤 [되돌리기]로 한 번에 원래 이름으로 돌릴 수 있습니다.");
            var d = new Small("바꾸기", what + " 이름을 바꿀까요?", string.Join("\n", lines));
            var ok = Accent("바꾸기"); ok.DialogResult = DialogResult.OK;
            var cancel = Plain("취소"); cancel.DialogResult = DialogResult.Cancel;
            d.Buttons.Controls.AddRange(new Control[] { ok, cancel });
            d.AcceptButton = ok; d.CancelButton = cancel;
            d.Shown += delegate { ok.Focus(); };
            d.Finish();
            Shot.AttachAuto(d);
            // Only the OK button returns true; Esc and the close box give Cancel.
            using (d) return d.ShowDialog(owner) == DialogResult.OK;
        }

        /// <summary>[되돌리기] 직전 확인</summary>
        public static bool ConfirmUndo(IWin32Window owner, Renamer.LastInfo li)
        {
            // Any folder count switches to the two-part text, so two folders and no files reads as
            // zero files and two folders.
            var what = li.Folders > 0 ? string.Format("파일 {0}개·폴더 {1}개", li.Files, li.Folders) : string.Format("파일 {0}개", li.Files);
            var d = new Small("되돌리기", what + "를 원래 이름으로 돌릴까요?",
                string.Format("{0:yyyy-MM-dd HH:mm}에 바꾼 이름입니다. 그 뒤에 옮기거나 지운 파일은 건너뜁니다.", li.Time));
            var ok = Accent("되돌리기"); ok.DialogResult = DialogResult.OK;
            var cancel = Plain("취소"); cancel.DialogResult = DialogResult.Cancel;
            d.Buttons.Controls.AddRange(new Control[] { ok, cancel });
            d.AcceptButton = ok; d.CancelButton = cancel;
            d.Finish();
            Shot.AttachAuto(d);
            using (d) return d.ShowDialog(owner) == DialogResult.OK;
        }

        /// <summary>완료 — 닫기 + (왼쪽) 오류 신고 + 바꾼 뒤엔 되돌리기(Retry)</summary>
        public static bool Done(IWin32Window owner, ApplyResult r, bool undo, Action report)
        {
            // The heading depends on the undo flag and the number of done items; a canceled run
            // gets a stopped marker appended.
            var head = r.Done.Count == 0 ? (undo ? "되돌린 이름이 없습니다" : "바꾼 이름이 없습니다")
                     : (undo ? string.Format("{0}개를 원래 이름으로 돌렸습니다", r.Done.Count) : string.Format("{0}개 이름을 바꿨습니다", r.Done.Count));
            if (r.Canceled) head += " (멈춤)";
            var d = new Small(undo ? "되돌리기" : "바꾸기", head,
                !undo && r.Done.Count > 0 ? "잘못 바꿨으면 [되돌리기]를 누르세요. (나중에 창 아래 [되돌리기]로도 됨)" : "");
            if (r.Skipped.Count > 0)
            {
                // At most eight skipped entries are listed as name and reason; with eleven
                // skipped, eight lines are shown plus one line for the other three.
                var lines = r.Skipped.Take(8).Select(x => "· " + x.Item1 + " — " + x.Item2).ToList();
                if (r.Skipped.Count > 8) lines.Add(string.Format("· 그 밖에 {0}개", r.Skipped.Count - 8));
                d.Box(string.Format("건너뜀 {0}개\n", r.Skipped.Count) + string.Join("\n", lines));
                // 오류 신고는 결과 창 왼쪽 아래
                var rep = Ui.OutlineButton("오류 신고", S(88));
                // The report button goes into column 0 of BottomRow, the stretching column, so it
                // sits at the left while the dialog buttons stay right; a null report callback
                // makes the click do nothing.
                rep.Height = S(28); rep.Anchor = AnchorStyles.Left;
                rep.Click += delegate { if (report != null) report(); };
                d.BottomRow.Controls.Add(rep, 0, 0);
            }
            // The Retry-valued undo button is added only after a rename that changed something,
            // and Done returns true only when it is pressed.
            if (!undo && r.Done.Count > 0) { var rb = Plain("되돌리기"); rb.DialogResult = DialogResult.Retry; d.Buttons.Controls.Add(rb); }
            var close = Accent("닫기"); close.DialogResult = DialogResult.OK;
            d.Buttons.Controls.Add(close);
            // Close is both the accept and the cancel button, so Enter and Esc both close with OK.
            d.AcceptButton = close; d.CancelButton = close;
            d.Shown += delegate { close.Focus(); };
            d.Finish();
            Shot.AttachAuto(d);
            using (d) return d.ShowDialog(owner) == DialogResult.Retry;
        }

        /// <summary>작은 창 — 타이틀 아이콘 + 제목(굵게·글자색) + 설명 + [닫기]줄.
        ///  모든 작은 창은 이 도구로만 만든다.</summary>
        private class Small : Form
        {
            /// <summary>
            /// Root is a single-column table, so rows stack in the order they are added.
            /// </summary>
            public readonly TableLayoutPanel Root;
            public readonly FlowLayoutPanel Buttons;
            public readonly TableLayoutPanel BottomRow;
            public Small(string title, string head, string text, Color? headColor = null)
            {
                Ui.AutoScale(this);
                Text = title; Icon = AppInfo.AppIcon; Font = Ui.Font; BackColor = AppInfo.Back;
                FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = false; MaximizeBox = false;
                ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
                // GrowAndShrink lets the fixed-border window size itself to its content.
                AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
                Root = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Padding = new Padding(16, 14, 16, 12), Dock = DockStyle.Fill };
                // 라벨은 받은 글꼴을 버리지 않으므로 창이 버려질 때 함께 버린다.
                var headFont = new Font("맑은 고딕", 10.5f * Ui.Scale, FontStyle.Bold);
                Disposed += (s, e) => headFont.Dispose();
                Root.Controls.Add(new Label
                {
                    Text = head, AutoSize = true, Font = headFont,
                    ForeColor = headColor ?? Color.FromArgb(25, 25, 25), Margin = new Padding(0, 0, 0, 6),
                    MaximumSize = new Size(S(440), 0)
                });
                // 설명은 Label(창 배경색), 본문 박스는 Box.
                if (!string.IsNullOrEmpty(text)) Root.Controls.Add(new Label { Text = text, AutoSize = true, ForeColor = AppInfo.Dim,
                    Margin = new Padding(0, 0, 0, 12), MaximumSize = new Size(S(440), 0) });
                // 버튼줄 — 닫기/되돌리기는 오른쪽, 그것과 독립인 부가 동작(완료창의 [오류 신고])은 맨 왼쪽
                BottomRow = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 4, 0, 0),
                    MinimumSize = new Size(S(390), 0) };
                // Column 0 takes the leftover width and column 1 auto-sizes to the button strip,
                // pushing the buttons to the right edge.
                BottomRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
                BottomRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                // With WrapContents off, all buttons stay on one line.
                Buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Anchor = AnchorStyles.Right, Margin = new Padding(0) };
                BottomRow.Controls.Add(Buttons, 1, 0);
                Controls.Add(Root);
            }
            /// <summary>
            /// Box appends a highlighted row to Root, so it must be called before Finish to appear
            /// above the buttons.
            /// </summary>
            public void Box(string text)
            {
                // 진한 주황 글자 + 옅은 살구 배경 + 실선 테두리
                Root.Controls.Add(new Label { Text = text, AutoSize = true, ForeColor = AppInfo.AccentDark, BackColor = Color.FromArgb(253, 240, 231),
                    Padding = new Padding(8, 6, 8, 6), Margin = new Padding(0, 0, 0, 10), MaximumSize = new Size(S(440), 0),
                    MinimumSize = new Size(S(390), 0), BorderStyle = BorderStyle.FixedSingle });
            }
            /// <summary>
            /// Finish appends the button row as Root's last row; each dialog calls it after adding
            /// its own content and buttons.
            /// </summary>
            public void Finish() { Root.Controls.Add(BottomRow); }
        }
    }
}
