using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FileRenamer
{
    // 오류 신고 창: 있었던 일 + 답장 메일 + 첨부 파일 + 함께 보내는 정보
    internal class ReportForm : Form
    {
        readonly TextBox txtBody, txtMail, txtInfo;
        readonly ListBox lstFiles;
        readonly RoundButton btnSend;
        readonly Button btnClose, btnAttach, btnRemove;
        readonly string info;

        public ReportForm(Settings settings, IEnumerable<string> fails, string folder)
        {
            Ui.AutoScale(this);
            Text = "오류 신고"; Icon = AppInfo.AppIcon; Font = Ui.Font; BackColor = AppInfo.Back;
            FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = false; MaximizeBox = false;
            ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(500, 560);
            info = Report.Info(settings, fails, folder);

            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(16, 14, 16, 12) };
            // 라벨은 받은 글꼴을 버리지 않으므로 창이 버려질 때 함께 버린다.
            var headFont = new Font(Ui.Font.FontFamily, 10.5f, FontStyle.Bold);
            Disposed += (s, e) => headFont.Dispose();
            root.Controls.Add(new Label { Text = "어떤 문제가 있었는지 알려 주세요", AutoSize = true, Font = headFont,
                                          Margin = new Padding(0, 0, 0, 6) });
            txtBody = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Height = 130, Dock = DockStyle.Fill, AcceptsReturn = true };
            txtMail = new TextBox { Dock = DockStyle.Fill };
            lstFiles = new ListBox { Height = 64, Dock = DockStyle.Fill, SelectionMode = SelectionMode.MultiExtended, HorizontalScrollbar = true };
            txtInfo = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Height = 110, Dock = DockStyle.Fill,
                                    Text = info.Replace("\r\n", "\n").Replace("\n", "\r\n"), ForeColor = AppInfo.Dim };
            btnAttach = Ui.Btn("파일 첨부", 84, 28);
            btnAttach.Click += (s, e) => Attach();
            btnRemove = Ui.Btn("빼기", 64, 28);
            btnRemove.Click += (s, e) => { foreach (var x in lstFiles.SelectedItems.Cast<object>().ToList()) lstFiles.Items.Remove(x); };
            var fileButtons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 4, 0, 8) };
            fileButtons.Controls.AddRange(new Control[] { btnAttach, btnRemove });
            btnSend = Ui.AccentButton("보내기", 96, 32);
            btnSend.Click += (s, e) => Send();
            btnClose = Ui.Btn("닫기", 88, 32);
            btnClose.DialogResult = DialogResult.Cancel;
            btnClose.Click += (s, e) => Close();   // --report-ui처럼 모달이 아닐 때도 닫기·Esc로 닫힌다
            btnClose.Margin = new Padding(6, 0, 0, 0);
            var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Anchor = AnchorStyles.Right, Margin = new Padding(0, 8, 0, 0) };
            buttons.Controls.AddRange(new Control[] { btnSend, btnClose });

            root.Controls.Add(txtBody);
            root.Controls.Add(Caption("답장 받을 메일 (비워 둬도 됩니다)"));
            root.Controls.Add(txtMail);
            root.Controls.Add(Caption("첨부 파일 (화면 사진 등)"));
            root.Controls.Add(lstFiles);
            root.Controls.Add(fileButtons);
            root.Controls.Add(Caption("함께 보내는 정보"));
            root.Controls.Add(txtInfo);
            root.Controls.Add(buttons);
            Controls.Add(root);
            CancelButton = btnClose;
            Shot.AttachAuto(this);
        }

        static Label Caption(string t)
        {
            return new Label { Text = t, AutoSize = true, ForeColor = AppInfo.Dim, Margin = new Padding(0, 8, 0, 3) };
        }

        void Attach()
        {
            using (var d = new OpenFileDialog { Title = "첨부할 파일 고르기", Multiselect = true, Filter = "모든 파일|*.*" })
                if (d.ShowDialog(this) == DialogResult.OK)
                    foreach (string f in d.FileNames) if (!lstFiles.Items.Contains(f)) lstFiles.Items.Add(f);
        }

        async void Send()
        {
            if (txtBody.Text.Trim().Length == 0)
            {
                MessageBox.Show(this, "어떤 문제가 있었는지 적어 주세요.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                txtBody.Focus();
                return;
            }
            SetBusy(true);
            string body = txtBody.Text, mail = txtMail.Text.Trim();
            var files = lstFiles.Items.Cast<string>().ToList();
            string err = await Task.Run(() => Report.SendAsync(AppInfo.ReportUrl, body, mail, info, files, CancellationToken.None));
            if (IsDisposed) return;
            SetBusy(false);
            if (err == null)
            {
                MessageBox.Show(this, "보냈습니다. 고맙습니다.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK;
                Close();
            }
            else MessageBox.Show(this, "보내지 못했습니다.\n" + err, Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }

        void SetBusy(bool on)
        {
            UseWaitCursor = on;
            btnSend.Text = on ? "보내는 중…" : "보내기";
            foreach (Control c in new Control[] { btnSend, btnAttach, btnRemove, txtBody, txtMail }) c.Enabled = !on;
        }
    }
}
