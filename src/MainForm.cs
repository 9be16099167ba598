/*
 * Main window of a batch file renamer: it builds its whole layout in code, binds the rule controls
 * to the RuleSet shared with Settings, and shows the Doc's items in a NameGrid. Editing a rule
 * control runs ValuesChanged or RuleToggled, which copy control values into the rules, save
 * settings and recompute the Doc. Doc.Changed then calls OnDocChanged, which reloads the grid,
 * summary labels and buttons. Adding paths, renaming and undoing run on the thread pool with the
 * busy flag set, and most handlers return early while it is set. The loading flag makes control
 * handlers ignore writes made by code, such as LoadRules filling the controls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FileRenamer
{
    internal class MainForm : Form
    {
        /// <summary>
        /// rules is the same object as settings.Rules, so any change to rules is written out by the
        /// next settings.Save call.
        /// </summary>
        readonly Settings settings;
        readonly RuleSet rules;
        /// <summary>
        /// doc is built over the same rules object, so its Recompute always sees the values last
        /// copied in by ReadRules or the pair handlers.
        /// </summary>
        readonly Doc doc;
        NameGrid grid;
        Label dropHint, sumMain, sumBad, progText, lastText, startState;
        ComboBox cboSort;
        Button btnUp, btnDown, btnAddFiles, btnAddFolder, btnClear, btnHelp, btnStartUn, btnUndo;
        RoundButton btnReport, btnStart, btnGo;
        ProgressBar progBar;
        TableLayoutPanel progRow;
        ToolStripStatusLabel status;
        readonly ToolTip tip = new ToolTip();
        /// <summary>
        /// Failure lines from adding, renaming and undoing are collected here, at most 20 per run,
        /// and handed to ReportForm when a report is opened.
        /// </summary>
        readonly List<string> recentFails = new List<string>();
        /// <summary>
        /// Cancels the running photo-date load; ClearList and OnFormClosing cancel it, and each
        /// StartTaken replaces it with a new source.
        /// </summary>
        CancellationTokenSource takenCts;
        /// <summary>
        /// busy is true while a background add, rename or undo runs. loading mutes control handlers
        /// while code writes control values. takenLoading blocks a second date load and keeps
        /// UpdateStatus from overwriting its progress text.
        /// </summary>
        bool busy, loading, takenLoading;
        /// <summary>
        /// Paths given to the constructor are held until OnShown, so they are added only once the
        /// window is visible and can own a dialog.
        /// </summary>
        readonly string[] startPaths;

        /// <summary>
        /// Order matters: Build must create every control before saved bounds, grid scaling and
        /// LoadRules touch them. The Doc.Changed subscription comes before the final Recompute, so
        /// the first summary and grid fill come from OnDocChanged.
        /// </summary>
        public MainForm(Settings s, string[] paths)
        {
            settings = s;
            rules = s.Rules;
            doc = new Doc(rules);
            startPaths = paths;
            SuspendLayout();
            Ui.AutoScale(this);
            Text = "Brightfield File Renamer " + AppInfo.VersionText;
            Icon = AppInfo.AppIcon;
            Font = Ui.Font;
            BackColor = AppInfo.Back;
            ClientSize = new Size(820, 690);
            MinimumSize = new Size(760, 600);
            AllowDrop = true;
            StartPosition = FormStartPosition.CenterScreen;
            Build();
            ResumeLayout(false);
            PerformLayout();
            // A saved width or height of 0 means no bounds were stored, and the form keeps its
            // default centred size.
            if (s.WinW > 0 && s.WinH > 0 && !Shot.On)
            {
                var r = new Rectangle(s.WinX, s.WinY, s.WinW, s.WinH);
                // Saved bounds are used only if they overlap some screen's working area. For
                // example, a position stored on a monitor that is now disconnected is dropped and
                // the window stays centred. Maximized state is restored either way.
                if (Screen.AllScreens.Any(sc => sc.WorkingArea.IntersectsWith(r)))
                {
                    StartPosition = FormStartPosition.Manual;
                    Bounds = r;
                }
                if (s.WinMax) WindowState = FormWindowState.Maximized;
            }
            grid.ApplyScale(Ui.K(this));
            // FitToScreen runs after the saved bounds are applied, so it can shrink or move them
            // to fit the current screen.
            if (!Shot.On) FitToScreen();
            Shot.Attach(this, new Size(820, 690));

            doc.Changed += OnDocChanged;
            // Both timers are one-shot: each Tick stops its timer before acting. recalc runs the
            // delayed Recompute queued by ScheduleRecompute, and hintTimer puts the standard
            // status text back after a hint.
            recalc.Tick += (o, e) => { recalc.Stop(); doc.Recompute(); };
            hintTimer.Tick += (o, e) => { hintTimer.Stop(); UpdateStatus(); };
            // LoadRules sets loading while it fills the controls, so these writes do not save
            // settings or recompute once per control.
            LoadRules();
            RefreshStartState();
            RefreshLast();
            doc.Recompute();
        }

        /// <summary>
        /// recalc (250 ms) delays recomputes only for lists over 2000 items. hintTimer (4000 ms)
        /// sets how long a hint from ShowHint stays in the status bar.
        /// </summary>
        readonly System.Windows.Forms.Timer recalc = new System.Windows.Forms.Timer { Interval = 250 },
                                            hintTimer = new System.Windows.Forms.Timer { Interval = 4000 };

        /// <summary>
        /// Lays the window out as one single-column table. Row 0 (grid and drop hint) takes all
        /// spare height, and every row below it sizes to its content. The status strip is docked
        /// outside the table.
        /// </summary>
        void Build()
        {
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1,
                                              Padding = new Padding(12, 10, 12, 4) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Controls.Add(root);

            var strip = new StatusStrip { SizingGrip = true };
            if (Shot.On) strip.Font = Ui.Small;
            status = new ToolStripStatusLabel("") { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
            strip.Items.Add(status);
            Controls.Add(strip);

            // 이름바꾸기 표 (창 크기에 따라 늘어남)
            var mid = new Panel { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle,
                                  BackColor = Color.White, Margin = new Padding(0, 0, 0, 6) };
            // Setting Doc hands the grid the same Doc that the form recomputes, so the grid shows
            // its items after each Changed event.
            grid = new NameGrid { Dock = DockStyle.Fill, Doc = doc, AllowDrop = true };
            grid.Toggled += () => { };
            // Hints raised by the grid go through ShowHint, so they stay up for the hint timer's 4
            // s and are not overwritten by UpdateStatus.
            grid.Hint += ShowHint;
            dropHint = new Label { Dock = DockStyle.Bottom, Height = 40, TextAlign = ContentAlignment.MiddleCenter,
                                   Text = "파일이나 폴더를 여기에 끌어다 놓으세요 (여러 개 가능)",
                                   ForeColor = AppInfo.Dim, BackColor = Color.FromArgb(252, 252, 252),
                                   AllowDrop = true };
            // Paints a dashed 1-pixel line across the top edge of the drop hint, separating it
            // from the grid above.
            dropHint.Paint += (s, e) =>
            {
                using (var p = new Pen(Color.FromArgb(205, 205, 205)) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                    e.Graphics.DrawLine(p, 0, 0, dropHint.Width, 0);
            };
            dropHint.Click += (s, e) => AddFiles();
            mid.Controls.Add(grid);
            mid.Controls.Add(dropHint);
            // Drag events go to the control under the cursor, so the same handlers are attached to
            // the form, the grid and the hint label. A drop on any of them adds paths.
            foreach (Control c in new Control[] { this, grid, dropHint })
            {
                c.DragEnter += OnDragEnter;
                c.DragDrop += OnDragDrop;
            }

            // ── 이름바꾸기 줄 (1) : 요약 / 정렬
            var act1 = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 6, AutoSize = true,
                                              Margin = new Padding(0, 0, 0, 4) };
            act1.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            act1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Column 1 (sumBad) takes all spare width. This keeps the sort label, combo and move
            // buttons against the right edge whatever the summary length.
            for (int i = 0; i < 4; i++) act1.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            sumMain = new Label { AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 6, 0, 0) };
            sumBad = new Label { AutoSize = true, Anchor = AnchorStyles.Left, ForeColor = Color.FromArgb(200, 40, 30),
                                 Margin = new Padding(0, 6, 0, 0) };
            var labSort = new Label { Text = "순서", AutoSize = true, Anchor = AnchorStyles.Right,
                                      Margin = new Padding(0, 6, 6, 0) };
            // Sort indexes 0–3 are real sorts handled by SortChanged. Index 4 is the manual order
            // that MoveRows selects, and SortChanged ignores it.
            cboSort = Combo(new[] { "이름 순", "수정한 날 순", "찍은 날 순", "넣은 순", "직접 정한 순" }, 118);
            cboSort.SelectedIndexChanged += (s, e) => SortChanged();
            btnUp = Ui.Btn("▲ 위로", 72, 28);
            btnUp.Click += (s, e) => MoveRows(-1);
            btnDown = Ui.Btn("▼ 아래로", 80, 28);
            btnDown.Click += (s, e) => MoveRows(1);
            btnDown.Margin = new Padding(0);
            tip.SetToolTip(btnUp, "고른 줄을 위로 (번호 매기기 순서가 바뀜)");
            tip.SetToolTip(btnDown, "고른 줄을 아래로");
            act1.Controls.Add(sumMain, 0, 0);
            act1.Controls.Add(sumBad, 1, 0);
            act1.Controls.Add(labSort, 2, 0);
            act1.Controls.Add(cboSort, 3, 0);
            act1.Controls.Add(btnUp, 4, 0);
            act1.Controls.Add(btnDown, 5, 0);
            cboSort.Margin = new Padding(0, 2, 6, 0);

            // ── 이름바꾸기 줄 (2)
            var act2 = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 9, AutoSize = true,
                                              Margin = new Padding(0, 0, 0, 4) };
            // Column 5 is the only stretching column. It pushes the start-menu label and buttons
            // in columns 6–8 to the right, away from the five buttons in columns 0–4.
            for (int i = 0; i < 9; i++) act2.ColumnStyles.Add(i == 5 ? new ColumnStyle(SizeType.Percent, 100)
                                                                     : new ColumnStyle(SizeType.AutoSize));
            btnAddFiles = Ui.Btn("파일 추가", 84, 28);
            btnAddFiles.Click += (s, e) => AddFiles();
            btnAddFolder = Ui.Btn("폴더 추가", 84, 28);
            btnAddFolder.Click += (s, e) => AddFolder();
            btnClear = Ui.Btn("목록 지우기", 96, 28);
            btnClear.Click += (s, e) => ClearList();
            tip.SetToolTip(btnClear, "목록만 비웁니다 (파일은 그대로)");
            btnHelp = Ui.Btn("사용법", 72, 28);
            btnHelp.Click += (s, e) => Ui.OpenUrl("https://brightfield.example/apps/renamer/#howto");
            tip.SetToolTip(btnHelp, "홈페이지에서 사용법을 봅니다");
            btnReport = Ui.OutlineButton("오류 신고", 88);
            btnReport.Click += (s, e) => OpenReport();
            tip.SetToolTip(btnReport, "문제가 있으면 알려 주세요 (파일 첨부 가능)");
            startState = new Label { Text = "시작 메뉴", AutoSize = true, Anchor = AnchorStyles.Right,
                                     Margin = new Padding(3, 7, 6, 3) };
            btnStart = new RoundButton { Text = "등록", Size = new Size(64, 28), Margin = new Padding(0, 0, 6, 0) };
            // Both start-menu buttons go through DoStartMenu; true registers and false
            // unregisters.
            btnStart.Click += (s, e) => DoStartMenu(true);
            btnStartUn = Ui.Btn("해제", 64, 28);
            btnStartUn.Margin = new Padding(0);
            btnStartUn.Click += (s, e) => DoStartMenu(false);
            var leftButtons = new Control[] { btnAddFiles, btnAddFolder, btnClear, btnHelp, btnReport };
            for (int i = 0; i < leftButtons.Length; i++)
                act2.Controls.Add(leftButtons[i], i, 0);
            act2.Controls.Add(startState, 6, 0);
            act2.Controls.Add(btnStart, 7, 0);
            act2.Controls.Add(btnStartUn, 8, 0);

            // ── 규칙
            var rg = new GroupBox { Text = "규칙   체크를 켜는 순간 바뀔 이름에 붙음 · 위에서부터 차례로",
                                    Dock = DockStyle.Fill,
                                    AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                                    Padding = new Padding(8, 4, 8, 4), Margin = new Padding(0, 2, 0, 6) };
            rg.Controls.Add(BuildRules());

            // ── 아래 줄: 진행 막대 자리 + 되돌리기 + 바꾸기
            progRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, AutoSize = true,
                                             Visible = false, Margin = new Padding(0, 0, 0, 4) };
            progText = new Label { AutoSize = true, Margin = new Padding(0, 0, 0, 3) };
            progBar = new ProgressBar { Dock = DockStyle.Fill, Height = 12,
                                        Style = ProgressBarStyle.Marquee,
                                        MarqueeAnimationSpeed = 30 };
            progRow.Controls.Add(progText, 0, 0);
            progRow.Controls.Add(progBar, 0, 1);

            var bot = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, AutoSize = true,
                                             Margin = new Padding(0, 2, 0, 0) };
            bot.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            bot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            bot.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            var logo = Ui.LogoBox(tip, 46);
            var left = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true,
                                             WrapContents = false, Anchor = AnchorStyles.Left,
                                             Margin = new Padding(6, 0, 0, 0) };
            btnUndo = Ui.Btn("↶ 되돌리기", 84, 28);
            btnUndo.Margin = new Padding(0, 0, 0, 3);
            btnUndo.Click += (s, e) => DoUndo();
            tip.SetToolTip(btnUndo, "마지막으로 바꾼 이름을 원래대로 (프로그램을 껐다 켜도 됨)");
            lastText = new Label { AutoSize = true, ForeColor = AppInfo.Dim, Font = Ui.Small,
                                   Margin = new Padding(0) };
            left.Controls.Add(btnUndo);
            left.Controls.Add(lastText);
            btnGo = Ui.AccentButton("바꾸기", 150, 42);
            btnGo.Click += (s, e) => DoApply();
            bot.Controls.Add(logo, 0, 0);
            bot.Controls.Add(left, 1, 0);
            bot.Controls.Add(btnGo, 2, 0);

            // The order of parts sets the row order. Only row 0 gets a percent style; the other
            // five rows size to their content.
            var parts = new Control[] { mid, act1, act2, rg, progRow, bot };
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            for (int i = 1; i < parts.Length; i++) root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            for (int i = 0; i < parts.Length; i++) root.Controls.Add(parts[i], 0, i);
            // Keeping the Fill-docked table at the front of the z-order makes WinForms dock the
            // status strip first, so the table fills only the space above the strip.
            root.BringToFront();
        }

        /// <summary>
        /// Builds a non-editable combo of width w. On each drop-down it widens the list to the
        /// widest item measured in the combo's font, plus the scroll bar width and 8 px, and never
        /// below the box width. For example, a 56 px combo whose longest item measures 70 px opens
        /// a list 70 + scroll bar + 8 px wide.
        /// </summary>
        static ComboBox Combo(string[] items, int w)
        {
            var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = w,
                                   Margin = new Padding(0, 2, 8, 2), Anchor = AnchorStyles.Left };
            c.Items.AddRange(items);
            c.DropDown += (s, e) =>
            {
                int w2 = c.Items.Cast<object>().Max(x => TextRenderer.MeasureText(x.ToString(), c.Font).Width)
                         + SystemInformation.VerticalScrollBarWidth + 8;
                c.DropDownWidth = Math.Max(c.Width, w2);
            };
            return c;
        }

        /// <summary>
        /// Makes an auto-sized label with a left margin of left px and a 6 px top margin.
        /// </summary>
        static Label L(string t, int left = 0)
        {
            return new Label { Text = t, AutoSize = true, Anchor = AnchorStyles.Left,
                               Margin = new Padding(left, 6, 4, 0) };
        }

        /// <summary>
        /// Makes a plain text box w px wide.
        /// </summary>
        static TextBox T(int w, string cue = null)
        {
            return new TextBox { Width = w, Margin = new Padding(0, 2, 6, 2), Anchor = AnchorStyles.Left };
        }

        /// <summary>
        /// The 9-character limit keeps typed digits at most 999,999,999, below int.MaxValue
        /// (2,147,483,647), so Int never falls back to its default because of overflow.
        /// </summary>
        static TextBox Num(int w)
        {
            return new TextBox { Width = w, Margin = new Padding(0, 2, 4, 2), Anchor = AnchorStyles.Left,
                                 MaxLength = 9 };
        }

        static FlowLayoutPanel Flow()
        {
            return new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0),
                                         Anchor = AnchorStyles.Left, Dock = DockStyle.Fill };
        }

        /// <summary>
        /// Indexes 0–6 of ruleChk, ruleBody and rules.On all refer to the same rule and are cast to
        /// RuleId in RuleToggled. The count of 7 is hard-coded in every loop over them.
        /// </summary>
        readonly CheckBox[] ruleChk = new CheckBox[7];
        readonly Control[] ruleBody = new Control[7];
        TableLayoutPanel pairTable;
        /// <summary>
        /// Every find/replace row is created up front, MaxPairs of them. ShowPairs only hides or
        /// shows rows and fills their text from rules.Pairs.
        /// </summary>
        readonly TextBox[] pairFind = new TextBox[RuleSet.MaxPairs], pairTo = new TextBox[RuleSet.MaxPairs];
        readonly Control[] pairRow = new Control[RuleSet.MaxPairs];
        Button btnAddPair;
        CheckBox chkMatchCase;
        CheckBox chkBrackets, chkTrim, chkExt;
        TextBox txtCutFront, txtCutBack, txtPadDigits, txtNumStart, txtNumStep, txtNumDigits, txtPrefix, txtSuffix;
        ComboBox cboPadAuto, cboPadSep, cboNumAuto, cboNumSep, cboDateKind, cboDateFmt, cboDateMid, cboTimeFmt,
                 cboDateSep, cboCase;
        RadioButton[] radNumPos, radDatePos;

        /// <summary>
        /// Builds a two-column table with one row per rule: the rule's checkbox in a 104 px column
        /// and its controls in the stretching column. It wires every value control to
        /// ValuesChanged.
        /// </summary>
        Control BuildRules()
        {
            var tbl = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 2, AutoSize = true,
                                             Margin = new Padding(0) };
            tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104));
            tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Draws a light line under rows 0–5 only, so there is no line under row 6, the last
            // rule.
            tbl.CellPaint += (s, e) =>
            {
                if (e.Row >= 6) return;
                using (var p = new Pen(Color.FromArgb(225, 225, 225)))
                    e.Graphics.DrawLine(p, e.CellBounds.Left, e.CellBounds.Bottom - 1,
                                        e.CellBounds.Right, e.CellBounds.Bottom - 1);
            };

            // 0 찾아 바꾸기 — 여러 줄
            pairTable = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Margin = new Padding(0),
                                               Dock = DockStyle.Fill };
            // Rule 0's body is the table of pair rows, so UpdateEnables enables or disables all
            // pair rows together.
            ruleBody[0] = pairTable;
            CreatePairs();

            // 1 앞·뒤 글자 지우기
            var p1 = Flow();
            txtCutFront = Num(48);
            txtCutBack = Num(48);
            chkBrackets = new CheckBox { Text = "괄호와 안 글자", AutoSize = true, Margin = new Padding(14, 4, 10, 0) };
            chkTrim = new CheckBox { Text = "앞뒤 공백", AutoSize = true, Margin = new Padding(0, 4, 0, 0) };
            tip.SetToolTip(chkBrackets, "( ) [ ] { } 와 그 안 글자를 지웁니다. 예: 보고서(최종) → 보고서");
            p1.Controls.Add(L("앞"));
            p1.Controls.Add(txtCutFront);
            p1.Controls.Add(L("글자"));
            p1.Controls.Add(L("뒤", 10));
            p1.Controls.Add(txtCutBack);
            p1.Controls.Add(L("글자"));
            p1.Controls.Add(chkBrackets);
            p1.Controls.Add(chkTrim);
            ruleBody[1] = p1;

            // 2 번호 자릿수 맞추기
            var p2 = Flow();
            cboPadAuto = Combo(new[] { "자동", "직접 입력" }, 80);
            txtPadDigits = Num(40);
            cboPadSep = Combo(RuleSet.PadSeps, 92);
            var padHint = new Label { Text = "이름 끝 번호 · 앞 글자가 같은 파일끼리 맞춤", AutoSize = true,
                                      ForeColor = AppInfo.Dim, Margin = new Padding(8, 6, 0, 0) };
            tip.SetToolTip(cboPadAuto, "자동: 묶음에서 가장 큰 번호의 자릿수에 맞춤. 예: 사진 (1)…(12) → 사진 (01)…(12)");
            p2.Controls.Add(L("번호를"));
            p2.Controls.Add(cboPadAuto);
            p2.Controls.Add(txtPadDigits);
            p2.Controls.Add(L("앞을", 10));
            p2.Controls.Add(cboPadSep);
            p2.Controls.Add(padHint);
            ruleBody[2] = p2;

            // 3 번호 넣기
            var p3 = Flow();
            txtNumStart = Num(42);
            txtNumStep = Num(38);
            cboNumAuto = Combo(new[] { "자동", "직접 입력" }, 80);
            txtNumDigits = Num(36);
            // One radio button per entry in RuleSet.Positions. ReadRules stores the index of the
            // checked one as NumPos.
            radNumPos = RuleSet.Positions.Select(p => new RadioButton { Text = p, AutoSize = true,
                                                                       Margin = new Padding(0, 4, 6, 0) }).ToArray();
            cboNumSep = Combo(RuleSet.NumSeps, 56);
            var pos = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            pos.Controls.AddRange(radNumPos);
            p3.Controls.Add(L("시작"));
            p3.Controls.Add(txtNumStart);
            p3.Controls.Add(L("간격"));
            p3.Controls.Add(txtNumStep);
            p3.Controls.Add(L("자리는", 4));
            p3.Controls.Add(cboNumAuto);
            p3.Controls.Add(txtNumDigits);
            p3.Controls.Add(L("로", 6));
            p3.Controls.Add(pos);
            p3.Controls.Add(L("구분", 4));
            p3.Controls.Add(cboNumSep);
            ruleBody[3] = p3;

            // 4 앞뒤에 글자 붙이기
            var p4 = Flow();
            txtPrefix = T(150);
            txtSuffix = T(150);
            p4.Controls.Add(L("앞에"));
            p4.Controls.Add(txtPrefix);
            p4.Controls.Add(L("뒤에", 8));
            p4.Controls.Add(txtSuffix);
            ruleBody[4] = p4;

            // 5 날짜 · 시간 넣기
            var p5 = Flow();
            cboDateKind = Combo(RuleSet.DateKinds, 98);
            cboDateFmt = Combo(RuleSet.DateFmts, 90);
            cboDateMid = Combo(RuleSet.MidSeps, 48);
            cboTimeFmt = Combo(RuleSet.TimeFmts, 74);
            cboDateSep = Combo(RuleSet.DateSeps, 60);
            radDatePos = new[] { "앞", "뒤" }.Select(p => new RadioButton { Text = p, AutoSize = true,
                                                                           Margin = new Padding(0, 4, 6, 0) }).ToArray();
            var dpos = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            dpos.Controls.AddRange(radDatePos);
            tip.SetToolTip(cboDateKind, "사진 찍은 날: 사진 속 정보(EXIF). 없으면 수정한 날을 씀");
            tip.SetToolTip(cboDateMid, "날짜와 시간 사이 (날짜·시간 둘 다 있을 때만)");
            // Padding is a struct, so the chained assignment gives each of the four combos its own
            // copy of the same margins.
            cboDateFmt.Margin = cboDateMid.Margin = cboTimeFmt.Margin = cboDateSep.Margin = new Padding(0, 2, 4, 2);
            p5.Controls.AddRange(new Control[] { cboDateKind, cboDateFmt, L("", 0), cboDateMid, L(""),
                                                 cboTimeFmt, L(""), cboDateSep, L("", 2), dpos });
            ruleBody[5] = p5;

            // 6 영문 대소문자
            var p6 = Flow();
            cboCase = Combo(RuleSet.CaseModes, 128);
            p6.Controls.AddRange(new Control[] { cboCase, new Label { Text = "영문만", AutoSize = true,
                                                 ForeColor = AppInfo.Dim, Margin = new Padding(0, 6, 0, 0) } });
            ruleBody[6] = p6;

            // chkExt sits in p6row next to p6, but ruleBody[6] is p6 alone. UpdateEnables
            // therefore never disables it when rule 6 is unchecked; only SetBusy does.
            chkExt = new CheckBox { Text = "확장자 소문자로 (.JPG → .jpg)", AutoSize = true,
                                    Anchor = AnchorStyles.Right, Margin = new Padding(0, 4, 0, 0) };
            var p6row = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill,
                                               Margin = new Padding(0) };
            p6row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            p6row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            p6row.Controls.Add(p6, 0, 0);
            p6row.Controls.Add(chkExt, 1, 0);

            // id is copied inside the loop so each CheckedChanged lambda keeps its own rule index.
            for (int i = 0; i < 7; i++)
            {
                int id = i;
                ruleChk[i] = new CheckBox { Text = RuleSet.Names[i], AutoSize = true,
                                            Anchor = AnchorStyles.Top | AnchorStyles.Left,
                                            Margin = new Padding(2, 7, 0, 5) };
                ruleChk[i].CheckedChanged += (s, e) => RuleToggled((RuleId)id);
                tbl.Controls.Add(ruleChk[i], 0, i);
                // Row 6 shows p6row so that chkExt shares the row with the case combo.
                Control body = i == 6 ? (Control)p6row : ruleBody[i];
                body.Margin = new Padding(0, 2, 0, 3);
                tbl.Controls.Add(body, 1, i);
            }
            tip.SetToolTip(ruleChk[2], "이름 끝 번호의 자릿수를 맞춤. 예: 사진 (1), 사진 (10) → 사진 (01), 사진 (10)");

            // 값 바꿈
            foreach (var t in new[] { txtCutFront, txtCutBack, txtPadDigits, txtNumStart, txtNumStep, txtNumDigits })
            {
                t.KeyPress += (s, e) => { if (!char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar)) e.Handled = true; };
            }
            foreach (Control c in new Control[] { txtCutFront, txtCutBack, txtPadDigits, txtNumStart, txtNumStep,
                                                 txtNumDigits, txtPrefix, txtSuffix })
                c.TextChanged += (s, e) => ValuesChanged();
            foreach (var c in new[] { chkBrackets, chkTrim, chkExt })
                c.CheckedChanged += (s, e) => ValuesChanged();
            foreach (var c in new[] { cboPadAuto, cboPadSep, cboNumAuto, cboNumSep, cboDateKind, cboDateFmt,
                                      cboDateMid, cboTimeFmt, cboDateSep, cboCase })
                c.SelectedIndexChanged += (s, e) => ValuesChanged();
            // CheckedChanged fires on both the radio being unchecked and the one being checked.
            // Only the newly checked one calls ValuesChanged, so one click triggers one update.
            foreach (var r in radNumPos.Concat(radDatePos))
                r.CheckedChanged += (s, e) => { if (r.Checked) ValuesChanged(); };

            return tbl;
        }

        /// <summary>
        /// Creates all MaxPairs find/replace rows. Row 0 carries the add button and the match-case
        /// box; each later row carries a remove button for its own index.
        /// </summary>
        void CreatePairs()
        {
            pairTable.RowCount = RuleSet.MaxPairs;
            for (int i = 0; i < RuleSet.MaxPairs; i++)
            {
                int idx = i;
                var row = Flow();
                var find = pairFind[i] = T(150);
                var to = pairTo[i] = T(150);
                // Pair text goes straight into rules.Pairs because ReadRules does not read pairs.
                // The idx check keeps hidden rows, cleared by ShowPairs, from writing past the
                // list.
                find.TextChanged += (s, e) => { if (!loading && idx < rules.Pairs.Count) { rules.Pairs[idx][0] = find.Text; ValuesChanged(); } };
                to.TextChanged += (s, e) => { if (!loading && idx < rules.Pairs.Count) { rules.Pairs[idx][1] = to.Text; ValuesChanged(); } };
                tip.SetToolTip(to, "비워 두면 찾은 글자를 지웁니다");
                row.Controls.Add(L("찾을 글자", 0));
                row.Controls.Add(find);
                row.Controls.Add(L("바꿀 글자", 0));
                row.Controls.Add(to);
                if (i == 0)
                {
                    btnAddPair = Ui.Btn("+ 추가", 64, 26);
                    btnAddPair.Margin = new Padding(0, 1, 10, 1);
                    btnAddPair.Click += (s, e) =>
                    {
                        // Adds an empty pair only below MaxPairs, refreshes the rows, then focuses
                        // the find box of the new last row.
                        if (rules.Pairs.Count < RuleSet.MaxPairs)
                        {
                            rules.Pairs.Add(new[] { "", "" });
                            ShowPairs();
                            ValuesChanged();
                            pairFind[rules.Pairs.Count - 1].Focus();
                        }
                    };
                    tip.SetToolTip(btnAddPair, "찾을 글자를 더 넣습니다 (5줄까지, 위에서부터 차례로)");
                    chkMatchCase = new CheckBox { Text = "영문 대·소문자 구분", AutoSize = true,
                                                  Margin = new Padding(0, 4, 0, 0) };
                    chkMatchCase.CheckedChanged += (s, e) => ValuesChanged();
                    row.Controls.Add(btnAddPair);
                    row.Controls.Add(chkMatchCase);
                }
                else
                {
                    var rm = Ui.Btn("✕", 28, 26);
                    rm.Margin = new Padding(0, 1, 0, 1);
                    rm.Click += (s, e) =>
                    {
                        // After RemoveAt, ShowPairs moves the later pairs up one row. For example,
                        // with 3 pairs, removing index 1 leaves rows 0 and 1 showing the old pairs
                        // 0 and 2, and row 2 hidden.
                        if (idx < rules.Pairs.Count) { rules.Pairs.RemoveAt(idx); ShowPairs(); ValuesChanged(); }
                    };
                    tip.SetToolTip(rm, "이 줄 빼기");
                    row.Controls.Add(rm);
                }
                pairRow[i] = row;
                pairTable.Controls.Add(row, 0, i);
            }
        }

        /// <summary>
        /// Copies rules.Pairs into the rows with loading forced on, so the row TextChanged handlers
        /// and match-case handler do not write back. The caller's loading value is restored, so a
        /// call from inside LoadRules leaves loading still set.
        /// </summary>
        void ShowPairs()
        {
            bool keep = loading;
            loading = true;
            pairTable.SuspendLayout();
            for (int i = 0; i < RuleSet.MaxPairs; i++)
            {
                bool on = i < rules.Pairs.Count;
                pairRow[i].Visible = on;
                pairFind[i].Text = on ? rules.Pairs[i][0] : "";
                pairTo[i].Text = on ? rules.Pairs[i][1] : "";
            }
            btnAddPair.Enabled = rules.Pairs.Count < RuleSet.MaxPairs;
            chkMatchCase.Checked = rules.MatchCase;
            pairTable.ResumeLayout(true);
            loading = keep;
        }

        /// <summary>
        /// Picks the screen holding the restored bounds, or the cursor's screen when the form
        /// starts centred. It lowers MinimumSize first so the capped size is not pushed back up.
        /// For example, a 600 px minimum height on a 560 px working area becomes 560 and the height
        /// is capped at 560.
        /// </summary>
        void FitToScreen()
        {
            var area = (StartPosition == FormStartPosition.Manual ? Screen.FromRectangle(Bounds)
                        : Screen.FromPoint(Cursor.Position)).WorkingArea;
            MinimumSize = new Size(Math.Min(MinimumSize.Width, area.Width), Math.Min(MinimumSize.Height, area.Height));
            var b = Bounds;
            b.Width = Math.Min(b.Width, area.Width);
            b.Height = Math.Min(b.Height, area.Height);
            if (StartPosition == FormStartPosition.Manual)
            {
                // Only a restored position is clamped inside the working area. For example, X =
                // 1500 with width 820 on an area ending at 1920 becomes min(1500, 1100) = 1100.
                b.X = Math.Max(area.Left, Math.Min(b.X, area.Right - b.Width));
                b.Y = Math.Max(area.Top, Math.Min(b.Y, area.Bottom - b.Height));
            }
            Bounds = b;
        }

        /// <summary>
        /// Fills every control from rules and settings.Sort while loading is set. It relies on the
        /// stored indexes being valid for their lists, since an out-of-range SelectedIndex or radio
        /// index throws. UpdateEnables runs after loading is cleared.
        /// </summary>
        void LoadRules()
        {
            loading = true;
            var r = rules;
            for (int i = 0; i < 7; i++) ruleChk[i].Checked = r.On[i];
            ShowPairs();
            txtCutFront.Text = r.CutFront.ToString();
            txtCutBack.Text = r.CutBack.ToString();
            chkBrackets.Checked = r.CutBrackets;
            chkTrim.Checked = r.CutTrim;
            // A PadDigits or NumDigits of 0 selects the automatic mode (index 0); a positive value
            // selects manual entry with that digit count.
            cboPadAuto.SelectedIndex = r.PadDigits > 0 ? 1 : 0;
            txtPadDigits.Text = r.PadDigits > 0 ? r.PadDigits.ToString() : "2";
            cboPadSep.SelectedIndex = r.PadSep;
            txtNumStart.Text = r.NumStart.ToString();
            txtNumStep.Text = r.NumStep.ToString();
            cboNumAuto.SelectedIndex = r.NumDigits > 0 ? 1 : 0;
            txtNumDigits.Text = r.NumDigits > 0 ? r.NumDigits.ToString() : "2";
            radNumPos[r.NumPos].Checked = true;
            cboNumSep.SelectedIndex = r.NumSep;
            txtPrefix.Text = r.Prefix;
            txtSuffix.Text = r.Suffix;
            cboDateKind.SelectedIndex = r.DateKind;
            cboDateFmt.SelectedIndex = r.DateFmt;
            cboDateMid.SelectedIndex = r.DateMid;
            cboTimeFmt.SelectedIndex = r.TimeFmt;
            cboDateSep.SelectedIndex = r.DateSep;
            radDatePos[r.DatePos].Checked = true;
            cboCase.SelectedIndex = r.CaseMode;
            chkExt.Checked = r.ExtLower;
            cboSort.SelectedIndex = settings.Sort;
            loading = false;
            UpdateEnables();
        }

        /// <summary>
        /// Parses trimmed text, falling back to def. For example, " 12 " gives 12, and "" or "1a"
        /// gives def.
        /// </summary>
        static int Int(TextBox t, int def) { int v; return int.TryParse(t.Text.Trim(), out v) ? v : def; }

        /// <summary>
        /// Copies the control values into rules and then calls Clamp. Math.Max(0, …) turns a
        /// missing selection (-1) into index 0. Step and manual digit counts are at least 1, and a
        /// digit count of 0 means automatic.
        /// </summary>
        void ReadRules()
        {
            var r = rules;
            r.MatchCase = chkMatchCase != null && chkMatchCase.Checked;
            r.CutFront = Int(txtCutFront, 0);
            r.CutBack = Int(txtCutBack, 0);
            r.CutBrackets = chkBrackets.Checked;
            r.CutTrim = chkTrim.Checked;
            // For example, manual mode with "0" typed gives Max(1, 0) = 1, an empty box gives the
            // default 2, and automatic mode stores 0 whatever the box holds.
            r.PadDigits = cboPadAuto.SelectedIndex == 1 ? Math.Max(1, Int(txtPadDigits, 2)) : 0;
            r.PadSep = Math.Max(0, cboPadSep.SelectedIndex);
            r.NumStart = Int(txtNumStart, 1);
            r.NumStep = Math.Max(1, Int(txtNumStep, 1));
            r.NumDigits = cboNumAuto.SelectedIndex == 1 ? Math.Max(1, Int(txtNumDigits, 2)) : 0;
            r.NumPos = Math.Max(0, Array.FindIndex(radNumPos, x => x.Checked));
            r.NumSep = Math.Max(0, cboNumSep.SelectedIndex);
            r.Prefix = txtPrefix.Text;
            r.Suffix = txtSuffix.Text;
            r.DateKind = Math.Max(0, cboDateKind.SelectedIndex);
            r.DateFmt = Math.Max(0, cboDateFmt.SelectedIndex);
            r.DateMid = Math.Max(0, cboDateMid.SelectedIndex);
            r.TimeFmt = Math.Max(0, cboTimeFmt.SelectedIndex);
            r.DateSep = Math.Max(0, cboDateSep.SelectedIndex);
            r.DatePos = Math.Max(0, Array.FindIndex(radDatePos, x => x.Checked));
            r.CaseMode = Math.Max(0, cboCase.SelectedIndex);
            r.ExtLower = chkExt.Checked;
            r.Clamp();
        }

        /// <summary>
        /// Each rule body is enabled only while its rule is checked and nothing is busy. The middle
        /// separator combo is enabled unless date format index 4 or time format index 0 is chosen.
        /// </summary>
        void UpdateEnables()
        {
            for (int i = 0; i < 7; i++) ruleBody[i].Enabled = ruleChk[i].Checked && !busy;
            txtPadDigits.Enabled = cboPadAuto.SelectedIndex == 1;
            txtNumDigits.Enabled = cboNumAuto.SelectedIndex == 1;
            cboDateMid.Enabled = cboDateFmt.SelectedIndex != 4 && cboTimeFmt.SelectedIndex != 0;
            // In automatic mode the disabled digit boxes display the computed value. Writing their
            // text fires ValuesChanged, but ReadRules still stores 0 for them while the combo is
            // on automatic.
            if (!txtPadDigits.Enabled) txtPadDigits.Text = AutoDigits(true);
            if (!txtNumDigits.Enabled) txtNumDigits.Text = AutoDigits(false);
        }

        /// <summary>
        /// For numbering, returns the digit count of the largest number given out: NumStart +
        /// NumStep × (count − 1), worked in long so a large step cannot overflow. For example,
        /// start 1, step 1 and 120 items give 120, so "3"; an empty list gives NumStart itself. For
        /// padding it returns an empty string.
        /// </summary>
        string AutoDigits(bool pad)
        {
            if (pad) return "";
            long top = rules.NumStart + (long)rules.NumStep * Math.Max(0, doc.Items.Count - 1);
            return top.ToString().Length.ToString();
        }

        /// <summary>
        /// Turning a rule off calls doc.RuleOff for that rule. The recompute here is immediate, not
        /// delayed like ValuesChanged, and turning on the date rule may start a photo-date load.
        /// </summary>
        void RuleToggled(RuleId id)
        {
            if (loading) return;
            rules.On[(int)id] = ruleChk[(int)id].Checked;
            if (!rules.On[(int)id]) doc.RuleOff(id);
            UpdateEnables();
            settings.Save();
            doc.Recompute();
            StartTakenIfNeeded();
        }

        /// <summary>
        /// Ignored while loading. Otherwise the rules are re-read and saved, and the recompute goes
        /// through ScheduleRecompute, so typing in a large list does not recompute on every key.
        /// </summary>
        void ValuesChanged()
        {
            if (loading) return;
            ReadRules();
            UpdateEnables();
            settings.Save();
            ScheduleRecompute();
            StartTakenIfNeeded();
        }

        /// <summary>
        /// Above 2000 items each call restarts the 250 ms timer, so five quick keystrokes on 3000
        /// items cause one recompute. At 2000 or fewer it recomputes at once, and a pending tick is
        /// stopped so it cannot run a second, stale recompute.
        /// </summary>
        void ScheduleRecompute()
        {
            if (doc.Items.Count > 2000) { recalc.Stop(); recalc.Start(); }
            else { recalc.Stop(); doc.Recompute(); }
        }

        /// <summary>
        /// Files, folders and hand-edited counts include active items only, while the problem count
        /// covers every item. When there are problems, sumMain ends with a separator so sumBad
        /// reads as its continuation.
        /// </summary>
        void OnDocChanged()
        {
            grid.Reload();
            int files = doc.Items.Count(e => e.Active && !e.IsDir), folders = doc.Items.Count(e => e.Active && e.IsDir),
                marked = doc.Items.Count(e => e.Active && e.State == RowState.Edited),
                bad = doc.Items.Count(e => e.State == RowState.Conflict || e.State == RowState.Invalid);
            if (doc.Items.Count == 0)
            {
                sumMain.Text = "파일이나 폴더를 넣으세요";
                sumBad.Text = "";
            }
            else
            {
                sumMain.Text = (folders > 0 ? "바꿀 파일 " + files.ToString("N0") + "개·폴더 " + folders.ToString("N0") + "개"
                                            : "바꿀 파일 " + files.ToString("N0") + "개")
                               + (marked > 0 ? " · 직접 고침 " + marked.ToString("N0") + "개" : "")
                               + (bad > 0 ? " · " : "");
                sumBad.Text = bad > 0 ? "문제 " + bad.ToString("N0") + "개(빨간 줄은 빠짐)" : "";
            }
            btnGo.Text = files + folders > 0 ? "바꾸기 (" + (files + folders).ToString("N0") + "개)" : "바꾸기";
            // The item count may have changed, so the automatic numbering width is shown again.
            if (!txtNumDigits.Enabled) txtNumDigits.Text = AutoDigits(false);
            UpdateButtons();
            // A hint still within its 4 s is left on screen; the hint timer restores the standard
            // text later.
            if (!hintTimer.Enabled) UpdateStatus();
        }

        void UpdateStatus()
        {
            // Skipped while photo dates load, so the load's progress text stays visible.
            if (takenLoading) return;
            status.Text = (doc.Items.Count > 0 ? "파일 " + doc.Items.Count.ToString("N0") + "개 · " : "")
                          + "바뀔 이름: 바로 입력·F2 고치기 · Enter 아래 · Ctrl+D 위 칸 복사 · Ctrl+C/V · Delete 규칙대로 · Ctrl+Z";
        }

        /// <summary>
        /// Restarting the timer gives the newest hint a full 4 s even if an older hint was showing.
        /// </summary>
        void ShowHint(string t)
        {
            status.Text = t;
            hintTimer.Stop();
            hintTimer.Start();
        }

        /// <summary>
        /// Rename needs at least one active item. Undo needs a recorded last run, and unregistering
        /// needs an existing start-menu entry. Everything is disabled while busy.
        /// </summary>
        void UpdateButtons()
        {
            bool any = doc.Items.Count > 0;
            btnGo.Enabled = !busy && doc.Items.Any(e => e.Active);
            btnUp.Enabled = btnDown.Enabled = btnClear.Enabled = any && !busy;
            btnAddFiles.Enabled = btnAddFolder.Enabled = cboSort.Enabled = !busy;
            btnUndo.Enabled = !busy && Renamer.Last() != null;
            btnStart.Enabled = !busy;
            btnStartUn.Enabled = !busy && StartMenu.IsRegistered;
            dropHint.Visible = true;
        }

        void RefreshLast()
        {
            var li = Renamer.Last();
            lastText.Text = li == null ? "되돌릴 바꾸기가 없습니다" : li.Text;
            btnUndo.Enabled = !busy && li != null;
        }

        /// <summary>
        /// Only indexes 0–3 are saved and applied; manual order (4) and no selection (-1) are
        /// ignored. Sorting by photo date when dates are missing starts a load, and StartTaken
        /// sorts once the dates arrive.
        /// </summary>
        void SortChanged()
        {
            if (loading) return;
            int i = cboSort.SelectedIndex;
            if (i < 0 || i > 3) return;
            settings.Sort = i;
            settings.Save();
            if (i == 2 && doc.NeedTaken) StartTaken();
            else { doc.Sort(i); doc.Recompute(); }
        }

        /// <summary>
        /// Any open cell edit is committed before rows move. The combo switches to manual order
        /// with loading set, so SortChanged does not re-sort and settings.Sort keeps its previous
        /// value. AddPaths checks the combo, not the setting, before re-sorting.
        /// </summary>
        void MoveRows(int d)
        {
            if (busy) return;
            if (grid.IsCurrentCellInEditMode) grid.EndEdit();
            var pos = doc.Move(grid.SelectedRowIndexes(), d);
            loading = true;
            cboSort.SelectedIndex = 4;
            loading = false;
            doc.Recompute();
            grid.SelectRows(pos);
        }

        /// <summary>
        /// The date load is cancelled before the list is emptied, so it stops working on items that
        /// are gone.
        /// </summary>
        void ClearList()
        {
            if (busy) return;
            takenCts?.Cancel();
            doc.Clear();
            doc.Recompute();
        }

        // ── 끌어놓기 · 추가

        void OnDragEnter(object sender, DragEventArgs e)
        {
            e.Effect = !busy && e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        }

        /// <summary>
        /// BeginInvoke runs AddPaths after the DragDrop event has returned, so any folder question
        /// it shows is not opened from inside the drop handler.
        /// </summary>
        void OnDragDrop(object sender, DragEventArgs e)
        {
            if (busy) return;
            var drop = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (drop == null || drop.Length == 0) return;
            BeginInvoke(new Action(() => AddPaths(drop)));
        }

        void AddFiles()
        {
            if (busy) return;
            using (var d = new OpenFileDialog { Title = "이름을 바꿀 파일 고르기", Multiselect = true,
                                                Filter = "모든 파일|*.*" })
            {
                // Both pickers open in the last used folder, but only if it still exists.
                if (Directory.Exists(settings.Folder)) d.InitialDirectory = settings.Folder;
                if (d.ShowDialog(this) == DialogResult.OK) AddPaths(d.FileNames);
            }
        }

        void AddFolder()
        {
            if (busy) return;
            using (var d = new FolderBrowserDialog
            {
                Description = "폴더를 고르세요 (다음 창에서 안의 파일을 넣을지 폴더 자체를 넣을지 고름)",
                ShowNewFolderButton = false
            })
            {
                if (Directory.Exists(settings.Folder)) d.SelectedPath = settings.Folder;
                if (d.ShowDialog(this) == DialogResult.OK) AddPaths(new[] { d.SelectedPath });
            }
        }

        /// <summary>
        /// Paths that exist as directories after cleaning count as folders, and a path that throws
        /// while being checked counts as a file. Except also removes duplicate paths. When there
        /// are folders, one question covers all of them; Cancel drops the folders but keeps the
        /// files, so 3 files and 1 folder then give the 3 files. With no folders, mode stays Cancel
        /// and dirs is empty.
        /// </summary>
        async void AddPaths(string[] paths)
        {
            if (busy || paths == null || paths.Length == 0) return;
            // 폴더가 하나라도 섞여 있으면 묻는다
            var dirs = paths.Where(p => { try { return Directory.Exists(Paths.ToLong(Paths.Clean(p))); }
                                                       catch { return false; } }).ToList();
            var files = paths.Except(dirs).ToList();
            Dialogs.FolderChoice mode = Dialogs.FolderChoice.Cancel;
            bool sub = settings.SubFiles;
            if (dirs.Count > 0)
            {
                mode = Dialogs.AskFolder(this, dirs, ref sub);
                if (sub != settings.SubFiles) { settings.SubFiles = sub; settings.Save(); }
            }
            var todo = files.Concat(mode == Dialogs.FolderChoice.Cancel ? Enumerable.Empty<string>() : dirs).ToList();
            if (todo.Count == 0) return;
            try { settings.Folder = dirs.Count > 0 ? Paths.Clean(dirs[0]) : Path.GetDirectoryName(Paths.Clean(files[0])); settings.Save(); }
            catch { }

            SetBusy(true, "넣는 중…");
            var cts = new CancellationTokenSource();
            (List<Entry>, List<string>) r;
            // Collect runs on the thread pool and returns the new entries plus messages for
            // skipped paths. If it throws, busy is cleared before the message box so the window is
            // usable again.
            try { r = await Task.Run(() => doc.Collect(todo, mode, sub, cts.Token)); }
            catch (Exception ex)
            {
                SetBusy(false);
                recentFails.Add("넣기: " + ex.Message);
                MessageBox.Show(this, "넣지 못했습니다.\n" + ex.Message, "Brightfield File Renamer",
                                MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            SetBusy(false);
            doc.Append(r.Item1);
            // New items are sorted with the saved sort (0–3) unless the combo shows manual order,
            // which keeps rows placed by hand.
            if (settings.Sort <= 3 && cboSort.SelectedIndex != 4) doc.Sort(settings.Sort);
            doc.Recompute();
            foreach (var f in r.Item2.Take(20)) recentFails.Add("넣기: " + f);
            ShowHint(r.Item1.Count.ToString("N0") + "개 넣음"
                     + (r.Item2.Count > 0 ? " · 건너뜀 " + r.Item2.Count.ToString("N0") + "개" : ""));
            // A message box appears only when everything was skipped. It lists up to 6 messages
            // plus a count of the rest; for example, 10 skipped show 6 lines and "4".
            if (r.Item2.Count > 0 && r.Item1.Count == 0) MessageBox.Show(this,
                string.Join("\n", r.Item2.Take(6)) + (r.Item2.Count > 6 ? "\n… 그 밖에 " + (r.Item2.Count - 6) + "개" : ""),
                "Brightfield File Renamer", MessageBoxButtons.OK, MessageBoxIcon.Information);
            StartTakenIfNeeded();
        }

        void StartTakenIfNeeded()
        {
            // Photo dates are loaded when the date rule is on with date kind 0, or the sort is by
            // photo date, and the Doc still reports missing dates.
            if (((rules.Is(RuleId.Date) && rules.DateKind == 0) || settings.Sort == 2) && doc.NeedTaken)
                StartTaken();
        }

        /// <summary>
        /// Runs one date load at a time. The Progress object is created on the UI thread, so its
        /// callback writes the status label on that thread. Any exception, cancellation included,
        /// is swallowed. The form may have closed during the await, hence the IsDisposed check.
        /// </summary>
        async void StartTaken()
        {
            if (takenLoading) return;
            takenLoading = true;
            takenCts = new CancellationTokenSource();
            var prog = new Progress<(int, int)>(p => status.Text = "사진 찍은 날 읽는 중… " + p.Item1.ToString("N0") + "/" + p.Item2.ToString("N0"));
            try { await doc.LoadTakenAsync(prog, takenCts.Token); }
            catch { }
            takenLoading = false;
            if (IsDisposed) return;
            if (settings.Sort == 2 && cboSort.SelectedIndex == 2) doc.Sort(2);
            doc.Recompute();
            // Loads again if dates are still missing, for example for items added during the load,
            // unless this load was cancelled.
            if (doc.NeedTaken && !takenCts.IsCancellationRequested) StartTakenIfNeeded();
        }

        // ── 바꾸기 · 되돌리기

        async void DoApply()
        {
            if (busy) return;
            if (grid.IsCurrentCellInEditMode && !grid.EndEdit()) return;
            Application.DoEvents();
            doc.Recompute();
            var items = doc.Items.Where(e => e.Active).ToList();
            if (items.Count == 0) return;
            int bad = doc.Items.Count(e => e.State == RowState.Conflict || e.State == RowState.Invalid);
            int files = items.Count(e => !e.IsDir), folders = items.Count(e => e.IsDir),
                changed = items.Count(e => e.State == RowState.Edited);
            if (!Dialogs.Confirm(this, files, folders, changed, bad)) return;

            SetBusy(true, "바꾸는 중…");
            var prog = new Progress<int>(i => progText.Text = "바꾸는 중… " + i.ToString("N0") + "/" + items.Count.ToString("N0"));
            ApplyResult r;
            try { r = await Task.Run(() => Renamer.Apply(items, prog, CancellationToken.None)); }
            catch (Exception ex)
            { SetBusy(false); recentFails.Add("바꾸기: " + ex.Message);
              MessageBox.Show(this, "바꾸지 못했습니다.\n" + ex.Message, "Brightfield File Renamer",
                              MessageBoxButtons.OK, MessageBoxIcon.Exclamation); return; }
            SetBusy(false);
            AfterRun(r, false);
            // If the Done dialog returns true, the rename just made is undone at once without
            // asking again.
            if (Dialogs.Done(this, r, false, OpenReport)) DoUndo(false);
        }

        /// <summary>
        /// Undoes the run returned by Renamer.Last(). With no such run it only refreshes the label.
        /// The ask parameter skips the confirmation when DoApply calls it after its own dialog.
        /// </summary>
        async void DoUndo(bool ask = true)
        {
            if (busy) return;
            var li = Renamer.Last();
            if (li == null) { RefreshLast(); return; }
            if (ask && !Dialogs.ConfirmUndo(this, li)) return;
            SetBusy(true, "되돌리는 중…");
            var prog = new Progress<int>(i => progText.Text = "되돌리는 중… " + i.ToString("N0") + "/" + li.Items.Count.ToString("N0"));
            ApplyResult r;
            try { r = await Task.Run(() => Renamer.Undo(prog, CancellationToken.None)); }
            catch (Exception ex)
            { SetBusy(false); recentFails.Add("되돌리기: " + ex.Message);
              MessageBox.Show(this, "되돌리지 못했습니다.\n" + ex.Message, "Brightfield File Renamer",
                              MessageBoxButtons.OK, MessageBoxIcon.Exclamation); return; }
            SetBusy(false);
            AfterRun(r, true);
            Dialogs.Done(this, r, true, OpenReport);
        }

        /// <summary>
        /// Logs up to 20 skipped entries with both of their text parts and passes the result to the
        /// Doc, with true meaning a rename and false an undo. It then recomputes and refreshes the
        /// undo label and button.
        /// </summary>
        void AfterRun(ApplyResult r, bool undo)
        {
            foreach (var s in r.Skipped.Take(20)) recentFails.Add((undo ? "되돌리기: " : "바꾸기: ") + s.Item1 + ": " + s.Item2);
            doc.AfterMove(r, !undo);
            doc.Recompute();
            RefreshLast();
            ShowHint((undo ? r.Done.Count.ToString("N0") + "개 되돌림" : r.Done.Count.ToString("N0") + "개 바꿈 · 목록은 바뀐 이름으로 새로 고침")
                     + (r.Skipped.Count > 0 ? " · 건너뜀 " + r.Skipped.Count.ToString("N0") + "개" : ""));
        }

        /// <summary>
        /// busy is set before UpdateEnables and UpdateButtons because both read it. Rule checkboxes
        /// and chkExt are disabled here because UpdateEnables only covers the rule bodies.
        /// </summary>
        void SetBusy(bool on, string text = null)
        {
            busy = on;
            progRow.Visible = on;
            if (text != null) progText.Text = text;
            grid.ReadOnly = on;
            foreach (var c in ruleChk) c.Enabled = !on;
            chkExt.Enabled = !on;
            UseWaitCursor = on;
            UpdateEnables();
            UpdateButtons();
        }

        // ── 시작 메뉴

        void RefreshStartState()
        {
            bool reg = StartMenu.IsRegistered;
            btnStart.Look = reg ? ButtonLook.Green : ButtonLook.Accent;
            tip.SetToolTip(btnStart, (reg ? "등록되어 있습니다. " : "") + "시작 메뉴 [Brightfield Apps] 폴더에 바로 가기를 만듭니다");
            btnStartUn.Enabled = reg && !busy;
        }

        /// <summary>
        /// Any exception from registering or unregistering ends in a message box, and the button
        /// state is refreshed only after a successful call.
        /// </summary>
        void DoStartMenu(bool on)
        {
            try
            {
                if (on) StartMenu.Register(); else StartMenu.Unregister();
                RefreshStartState();
                MessageBox.Show(this, on
                    ? "시작 메뉴에 등록했습니다.\n시작 → [Brightfield Apps] → [Brightfield File Renamer]\n\n이 실행 파일을 다른 곳으로 옮기면 다시 등록하세요."
                    : "시작 메뉴에서 해제했습니다.", "Brightfield File Renamer", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "시작 메뉴 " + (on ? "등록" : "해제") + "에 실패했습니다.\n" + ex.Message,
                                "Brightfield File Renamer", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        /// <summary>
        /// Passes the folder of the first item, or null when the list is empty, together with the
        /// failure log.
        /// </summary>
        void OpenReport()
        {
            using (var f = new ReportForm(settings, recentFails,
                       doc.Items.FirstOrDefault()?.Folder))
                f.ShowDialog(this);
        }

        /// <summary>
        /// AddPaths is not awaited; it runs until its first await, including any modal folder
        /// question. The update check is skipped when Shot.On is set, and its result is shown only
        /// if the form still exists.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (startPaths != null && startPaths.Length > 0) AddPaths(startPaths);
            if (Shot.On) return;
            var newer = await UpdateCheck.NewerVersionAsync();
            if (newer != null && !IsDisposed) Ui.ShowNewVersion(this, newer);
        }

        /// <summary>
        /// Closing is refused while busy. Otherwise the date load is cancelled, an open cell edit
        /// is discarded, and the normal-state bounds are saved. RestoreBounds is used when
        /// minimized or maximized, so the saved size is the size to restore to.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (busy) { e.Cancel = true; return; }
            takenCts?.Cancel();
            if (grid.IsCurrentCellInEditMode) grid.CancelEdit();
            var b = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            settings.WinX = b.X;
            settings.WinY = b.Y;
            settings.WinW = b.Width;
            settings.WinH = b.Height;
            settings.WinMax = WindowState == FormWindowState.Maximized;
            settings.Save();
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Does the same steps as AddPaths but synchronously: no dialogs, no subfolder option, a
        /// blocking wait for photo dates, and a sort that ignores the combo. It then hands the Doc
        /// to an optional callback.
        /// </summary>
        public void Demo(IEnumerable<string> paths, Dialogs.FolderChoice mode, Action<Doc> edit)
        {
            var r = doc.Collect(paths, mode, false, CancellationToken.None);
            doc.Append(r.Item1);
            if (doc.NeedTaken) doc.LoadTakenAsync(null, CancellationToken.None).Wait();
            if (settings.Sort <= 3) doc.Sort(settings.Sort);
            doc.Recompute();
            if (edit != null) edit(doc);
        }

        /// <summary>
        /// Exposes the grid control to code outside the form.
        /// </summary>
        public NameGrid Grid { get { return grid; } }
    }
}
