/*
 * Shows a Doc's item list as a virtual-mode DataGridView, one row per entry, with a check box, row
 * number, current name, editable new name and a status note. The grid stores no cell values: they
 * are pulled from Doc.Items when a cell is drawn, so Reload only resets the row count and
 * repaints. A plain keystroke, F2, a double-click or IME input moves the current cell to the
 * new-name column. There the editor shows only the stem, with the extension in a label inside it,
 * and committed text goes to Doc.SetEdits. Check-box clicks and keyboard shortcuts act on the
 * selected rows, and the Toggled and Hint events tell the host about check changes and short
 * status messages.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace FileRenamer
{
	// 고치는 화면. 엑셀처럼 만든 가상모드 표. (#, 앞: 지금 이름, 뒤: 바뀔 이름)
	internal class NameGrid : DataGridView
	{
		/// <summary>
		/// Column indexes; they must match the order of the AddRange call at the end of the
		/// constructor, because every handler below switches on these numbers.
		/// </summary>
		public const int ColChk = 0, ColNum = 1, ColOld = 2, ColNew = 3, ColState = 4;

		static readonly Color Blue = Color.FromArgb(31, 78, 154);
		static readonly Color Green = AppInfo.Ok;
		static readonly Color Red = Color.FromArgb(200, 40, 30);
		static readonly Color EditBlue = Color.FromArgb(20, 50, 120);
		static readonly Color Grey = Color.FromArgb(130, 130, 130);
		static readonly Color SelBack = Color.FromArgb(253, 236, 222);

		/// <summary>
		/// At returns null while this is unset and Reload then gives zero rows, so the grid stays
		/// empty until a Doc is assigned.
		/// </summary>
		public Doc Doc;
		public event Action Toggled;
		public event Action<string> Hint;

		/// <summary>
		/// Type.GetType finds Mono.Runtime only under Mono, so this flag turns on the Mono-only
		/// guards in ProcessKeyEventArgs and OnCellBeginEdit.
		/// </summary>
		static readonly bool OnMono = Type.GetType("Mono.Runtime") != null;
		/// <summary>
		/// Message codes compared with Message.Msg in ProcessKeyEventArgs and WndProc.
		/// </summary>
		const int WM_KEYDOWN = 0x100, WM_KEYUP = 0x101, WM_CHAR = 0x0102, WM_IME_STARTCOMPOSITION = 269;
		[DllImport("user32.dll")]
		static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l); // EM_SETMARGINS = 211

		public NameGrid()
		{
			DoubleBuffered = true;
			// In virtual mode OnCellValueNeeded supplies every value and OnCellValuePushed
			// receives committed edits.
			VirtualMode = true;
			AllowUserToAddRows = false;
			AllowUserToDeleteRows = false;
			AllowUserToResizeRows = false;
			AllowUserToOrderColumns = false;
			RowHeadersVisible = false;
			SelectionMode = DataGridViewSelectionMode.FullRowSelect;
			MultiSelect = true;
			// A plain keystroke can start an edit; ToNameCell first moves the current cell so that
			// edit opens in the new-name column.
			EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2;
			BorderStyle = BorderStyle.None;
			CellBorderStyle = DataGridViewCellBorderStyle.None;
			BackgroundColor = Color.White;
			EnableHeadersVisualStyles = false;
			ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
			ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
			ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
			{
				BackColor = Color.White, ForeColor = Color.FromArgb(40, 40, 40),
				Font = Ui.Font, SelectionBackColor = Color.White, SelectionForeColor = Color.FromArgb(40, 40, 40),
				Padding = new Padding(4, 0, 0, 0),
			};
			DefaultCellStyle = new DataGridViewCellStyle
			{
				BackColor = Color.White, ForeColor = Color.FromArgb(25, 25, 25),
				Font = Ui.Font, SelectionBackColor = SelBack, SelectionForeColor = Color.FromArgb(25, 25, 25),
				Padding = new Padding(4, 0, 2, 0), // 엑셀처럼 글자 왼쪽에 숨 쉴 틈
				WrapMode = DataGridViewTriState.False,
			};
			ShowCellToolTips = true;
			// With StandardTab, Tab moves focus out of the grid instead of stepping from cell to
			// cell.
			StandardTab = true;

			// Read-only so the grid never flips the box itself; OnCellMouseClick and the Space key
			// change Entry.Checked through Doc instead.
			var cChk = new DataGridViewCheckBoxColumn { HeaderText = "", Width = 34, ReadOnly = true,
				Resizable = DataGridViewTriState.False, SortMode = DataGridViewColumnSortMode.NotSortable };
			var cNum = new DataGridViewTextBoxColumn { HeaderText = "#", Width = 46, ReadOnly = true,
				SortMode = DataGridViewColumnSortMode.NotSortable };
			cNum.DefaultCellStyle.ForeColor = Grey;
			var cOld = new DataGridViewTextBoxColumn { HeaderText = "지금 이름", ReadOnly = true,
				AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, FillWeight = 100, MinimumWidth = 120,
				SortMode = DataGridViewColumnSortMode.NotSortable };
			var cNew = new DataGridViewTextBoxColumn { HeaderText = "바뀔 이름 (엑셀처럼 고칠 수 있음)", ReadOnly = false,
				AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, FillWeight = 108, MinimumWidth = 120,
				SortMode = DataGridViewColumnSortMode.NotSortable, MaxInputLength = 255 };
			var cSt = new DataGridViewTextBoxColumn { HeaderText = "상태", Width = 200, ReadOnly = true,
				SortMode = DataGridViewColumnSortMode.NotSortable };
			Columns.AddRange(new DataGridViewColumn[] { cChk, cNum, cOld, cNew, cSt });
		}

		/// <summary>
		/// Scales the fixed sizes by k and truncates; k = 1.5 gives rows of 36, a header of 42 and
		/// column widths of 51, 69 and 300. The two Fill columns are left alone and share the
		/// remaining width.
		/// </summary>
		public void ApplyScale(float k)
		{
			RowTemplate.Height = (int)(24 * k);
			ColumnHeadersHeight = (int)(28 * k);
			Columns[ColChk].Width = (int)(34 * k);
			Columns[ColNum].Width = (int)(46 * k);
			Columns[ColState].Width = (int)(200 * k);
		}

		/// <summary>
		/// Returns null for the header row (-1), for out-of-range rows and when there is no Doc, so
		/// callers may pass any row index.
		/// </summary>
		Entry At(int row) => Doc == null || row < 0 || row >= Doc.Items.Count ? null : Doc.Items[row];
		/// <summary>
		/// Problem rows are drawn red, and their check box shows unchecked even when Checked is
		/// true.
		/// </summary>
		static bool Problem(Entry e) => e.State == RowState.Conflict || e.State == RowState.Invalid;

		public void Reload()
		{
			int n = Doc?.Items.Count ?? 0;
			// The open edit is cancelled before RowCount changes so the editor is not left on a
			// row that may be gone.
			if (RowCount != n)
			{
				if (IsCurrentCellInEditMode) CancelEdit();
				RowCount = n;
			}
			// Repainting makes the visible cells ask OnCellValueNeeded again, so changed names and
			// states show even when the count stays the same.
			Invalidate();
		}

		public List<int> SelectedRowIndexes()
		{
			// With no selected rows this falls back to the current cell's row. The ascending sort
			// lets FillDown and Paste treat the first index as the top row.
			var a = SelectedRows.Cast<DataGridViewRow>().Select(r => r.Index).Where(i => i >= 0).ToList();
			if (a.Count == 0 && CurrentCell != null) a.Add(CurrentCell.RowIndex);
			a.Sort();
			return a;
		}

		public void SelectRows(IEnumerable<int> rows)
		{
			var a = rows.ToList();
			if (a.Count == 0) return;
			// The current cell is set before ClearSelection because assigning it changes the
			// selection. Later indexes outside the row range are skipped, but the first one must
			// be a valid row.
			CurrentCell = this[ColNew, a[0]];
			ClearSelection();
			foreach (int i in a) if (i >= 0 && i < RowCount) Rows[i].Selected = true;
		}

		/// <summary>
		/// Row whose new-name cell is open in the editor, or -1. OnCellBeginEdit sets it and
		/// OnCellEndEdit clears it, and the value and formatting handlers use it to change the
		/// status column.
		/// </summary>
		int editingRow = -1;

		protected override void OnCellValueNeeded(DataGridViewCellValueEventArgs e)
		{
			var it = At(e.RowIndex);
			if (it == null) return;
			switch (e.ColumnIndex)
			{
				case ColChk: e.Value = it.Checked && !Problem(it); break;
				case ColNum: e.Value = (e.RowIndex + 1).ToString(); break;
				case ColOld: e.Value = it.Name; break;
				// A null NewName means the rule leaves the name as it is, so the current name is
				// shown.
				case ColNew: e.Value = it.NewName ?? it.Name; break;
				case ColState: e.Value = e.RowIndex == editingRow ? "고치는 중 · Enter 아래로" : it.Note; break;
			}
			base.OnCellValueNeeded(e);
		}

		protected override void OnCellFormatting(DataGridViewCellFormattingEventArgs e)
		{
			var it = At(e.RowIndex);
			// Column 0, the check box, keeps its default style.
			if (it != null && e.ColumnIndex > 0)
			{
				Color c = e.CellStyle.ForeColor;
				bool bold = false;
				// Red for a problem row overrides every other color, and Off rows come next in
				// grey. On a Changed row the new name is blue and the status green; on an
				// Unchanged row the new name is grey.
				if (Problem(it)) c = Red;
				else if (it.State == RowState.Off) c = Grey;
				else if (e.ColumnIndex == ColNew) c = it.State == RowState.Unchanged ? Grey : Blue;
				else if (e.ColumnIndex == ColState)
				{
					if (e.RowIndex == editingRow) { c = EditBlue; bold = true; }
					else if (it.State == RowState.Changed) c = Green;
					else if (it.State == RowState.Edited) { c = EditBlue; bold = true; }
					else c = Grey;
				}
				else if (e.ColumnIndex == ColNum) c = Grey;
				e.CellStyle.ForeColor = c;
				e.CellStyle.SelectionForeColor = c; // 골라도 색 안 바뀜 (엑셀처럼)
				if (bold) e.CellStyle.Font = Ui.Bold;
				// The name columns get their padding again here, together with the color set
				// above.
				if (e.ColumnIndex == ColOld || e.ColumnIndex == ColNew)
					e.CellStyle.Padding = new Padding(4, 0, 2, 0);
			}
			base.OnCellFormatting(e);
		}

		protected override void OnCellToolTipTextNeeded(DataGridViewCellToolTipTextNeededEventArgs e)
		{
			var it = At(e.RowIndex);
			if (it != null)
			{
				if (e.ColumnIndex == ColOld) e.ToolTipText = it.Path + (it.IsDir ? "  (폴더)" : "");
				else if (e.ColumnIndex == ColNew) e.ToolTipText = "바로 입력하거나 F2·두 번 눌러 고침";
				else if (e.ColumnIndex == ColState) e.ToolTipText = it.Note;
			}
			base.OnCellToolTipTextNeeded(e);
		}

		// 머리말 앞칸: "전부 골랐나"를 네모 표시로 보여줌. 누르면 전부 토글
		protected override void OnCellPainting(DataGridViewCellPaintingEventArgs e)
		{
			// Only the header cell of the check column is drawn by hand. With 3 of 5 items checked
			// the box shows mixed, with 5 of 5 it shows checked, and with 0 items or none checked
			// it shows unchecked.
			if (e.RowIndex == -1 && e.ColumnIndex == ColChk && Doc != null)
			{
				e.PaintBackground(e.CellBounds, false);
				int n = Doc.Items.Count;
				int on = Doc.Items.Count(x => x.Checked);
				var state = n > 0 && on == n ? System.Windows.Forms.VisualStyles.CheckBoxState.CheckedNormal
					: on > 0 ? System.Windows.Forms.VisualStyles.CheckBoxState.MixedNormal
					: System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal;
				Size sz = CheckBoxRenderer.GetGlyphSize(e.Graphics, state);
				CheckBoxRenderer.DrawCheckBox(e.Graphics,
					new Point(e.CellBounds.X + (e.CellBounds.Width - sz.Width) / 2,
						e.CellBounds.Y + (e.CellBounds.Height - sz.Height) / 2), state);
				// Handled keeps the default header painting from drawing over the box.
				e.Handled = true;
				return;
			}
			base.OnCellPainting(e);
		}

		protected override void OnColumnHeaderMouseClick(DataGridViewCellMouseEventArgs e)
		{
			base.OnColumnHeaderMouseClick(e);
			if (e.ColumnIndex == ColChk && Doc != null && Doc.Items.Count > 0)
			{
				// If every item is checked, all are unchecked; if any item is unchecked, all are
				// checked.
				bool all = Doc.Items.All(x => x.Checked);
				Doc.SetChecked(Doc.Items, !all);
				Toggled?.Invoke();
			}
		}

		protected override void OnCellMouseClick(DataGridViewCellMouseEventArgs e)
		{
			base.OnCellMouseClick(e);
			if (e.RowIndex < 0 || e.Button != MouseButtons.Left) return;
			if (e.ColumnIndex == ColChk)
			{
				var it = At(e.RowIndex);
				if (it == null) return;
				// The clicked row's new value applies to the whole selection when that row is part
				// of a multi-row selection. With rows 2, 3 and 5 selected, clicking the unchecked
				// box on row 3 checks all three, while clicking row 7 changes only row 7.
				bool on = !it.Checked;
				var sel = SelectedRowIndexes();
				var idx = sel.Contains(e.RowIndex) && sel.Count > 1 ? sel : new List<int> { e.RowIndex };
				Doc.SetChecked(idx.Select(At).Where(x => x != null), on);
				Toggled?.Invoke();
			}
			else if (Control.ModifierKeys == Keys.None && CurrentCell != null && CurrentCell.ColumnIndex != ColNew)
				CurrentCell = this[ColNew, e.RowIndex];
		}

		protected override void OnCellDoubleClick(DataGridViewCellEventArgs e)
		{
			base.OnCellDoubleClick(e);
			// A double-click on any column but the check box opens the new-name editor of that row
			// without selecting its text.
			if (e.RowIndex >= 0 && e.ColumnIndex != ColChk)
			{
				CurrentCell = this[ColNew, e.RowIndex];
				BeginEdit(false);
			}
		}

		// 그냥 타자를 치면 바로 '바뀔 이름' 안에 들어감
		void ToNameCell()
		{
			// Moving the current cell clears a multi-row selection, so the selected rows are read
			// first and selected again afterwards.
			if (CurrentCell != null && CurrentCell.ColumnIndex != ColNew && !IsCurrentCellInEditMode)
			{
				var sel = SelectedRowIndexes();
				CurrentCell = this[ColNew, CurrentCell.RowIndex];
				if (sel.Count > 1) foreach (int i in sel) Rows[i].Selected = true; // 고른 줄 유지
			}
		}

		protected override bool ProcessKeyEventArgs(ref Message m)
		{
			// Mono also starts an edit when a key is let go (Ctrl+D with Ctrl released first); as on
			// Windows, only a key press may start one.
			if (OnMono && m.Msg == WM_KEYUP && !IsCurrentCellInEditMode) return false;
			// Only keys without Ctrl or Alt move the cell before the grid handles them, so Ctrl
			// and Alt shortcuts keep the current column.
			if ((m.Msg == WM_KEYDOWN || m.Msg == WM_CHAR) && !IsCurrentCellInEditMode
				&& (ModifierKeys & (Keys.Control | Keys.Alt)) == 0)
				ToNameCell();
			return base.ProcessKeyEventArgs(ref m);
		}

		protected override void WndProc(ref Message m)
		{
			// Text composed with an input method also lands in the new-name cell, the same way as
			// a typed key.
			if (m.Msg == WM_IME_STARTCOMPOSITION && !IsCurrentCellInEditMode)
				ToNameCell();
			base.WndProc(ref m);
		}

		protected override void OnCellBeginEdit(DataGridViewCellCancelEventArgs e)
		{
			// Edits are allowed only in the new-name column and only on rows that have an entry.
			if (e.ColumnIndex != ColNew || At(e.RowIndex) == null) { e.Cancel = true; return; }
			// Mono starts an edit on Ctrl+letter too; those keys stay shortcuts (Ctrl+Z, D, C, V).
			if (OnMono && (ModifierKeys & Keys.Control) != 0) { e.Cancel = true; return; }
			// The row is repainted so its status cell shows the editing hint at once.
			editingRow = e.RowIndex;
			InvalidateRow(e.RowIndex);
			base.OnCellBeginEdit(e);
		}

		protected override void OnCellEndEdit(DataGridViewCellEventArgs e)
		{
			// The row is kept before editingRow is cleared so it can be repainted. The bounds
			// check covers a row count that changed during the edit.
			int r = editingRow;
			editingRow = -1;
			if (r >= 0 && r < RowCount) InvalidateRow(r);
			base.OnCellEndEdit(e);
		}

		/// <summary>
		/// One label is reused across edits and is created again only when it is missing or
		/// disposed.
		/// </summary>
		Label extLabel;

		protected override void OnEditingControlShowing(DataGridViewEditingControlShowingEventArgs e)
		{
			base.OnEditingControlShowing(e);
			var it = At(CurrentCell?.RowIndex ?? -1);
			if (!(e.Control is TextBox tb) || it == null) return;
			tb.Text = it.NewStem ?? it.Stem; // 확장자는 칸 밖, 여기엔 글자만
			if (extLabel == null || extLabel.IsDisposed) // Mono는 편집 칸을 닫을 때 그 안의 라벨까지 버린다
				extLabel = new Label { AutoSize = true, ForeColor = Grey, BackColor = Color.White,
					Dock = DockStyle.Right, Font = Ui.Font, Padding = new Padding(0, 0, 2, 0), Cursor = Cursors.IBeam };
			// Folders show no extension. For files the shown extension follows Doc.Rules.ExtLower.
			string ext = it.IsDir ? "" : (Doc.Rules.ExtLower ? it.Ext.ToLowerInvariant() : it.Ext);
			extLabel.Text = ext;
			extLabel.Visible = ext.Length > 0;
			// The label is added only when it is not already inside this text box.
			if (!ReferenceEquals(extLabel.Parent, tb)) tb.Controls.Add(extLabel);
			// Sets the editor's right margin to the label width plus 4 pixels, so typed text stops
			// before the extension. wParam 2 selects the right margin, which goes in the high word
			// of lParam, and with no extension the margin is 0. If the handle does not exist yet,
			// this runs on HandleCreated.
			void fit()
			{
				if (!tb.IsHandleCreated) return;
				int w = ext.Length > 0 ? extLabel.PreferredWidth + 4 : 0;
				SendMessage(tb.Handle, 0x00D3, (IntPtr)2, (IntPtr)(w << 16)); // EC_RIGHTMARGIN
			}
			if (tb.IsHandleCreated) fit();
			else tb.HandleCreated += (s, a) => fit();
		}

		protected override void OnCellValuePushed(DataGridViewCellValueEventArgs e)
		{
			base.OnCellValuePushed(e);
			var it = At(e.RowIndex);
			if (it == null || e.ColumnIndex != ColNew) return;
			// The editor value is the stem only; null becomes an empty string, and text equal to
			// NewStem is ignored.
			string s = e.Value as string ?? "";
			if (s == it.NewStem) return;
			// BeginInvoke delays SetEdits until the grid has finished the commit that raised this
			// event.
			BeginInvoke((Action)(() => Doc.SetEdits(new[] { (it, s) })));
		}

		protected override bool ProcessDialogKey(Keys keyData)
		{
			// Shift+Enter moves up one row while the editor is open; ProcessDataGridViewKey
			// handles it when no edit is open.
			if (keyData == (Keys.Enter | Keys.Shift)) { MoveRow(-1); return true; }
			return base.ProcessDialogKey(keyData);
		}

		/// <summary>
		/// Ends the open edit first and stays put if EndEdit fails. The target row is clamped, so d
		/// = -1 on row 0 stays on row 0. The current cell is reassigned only when the row changes
		/// or is not selected, so an existing selection is not reset.
		/// </summary>
		void MoveRow(int d)
		{
			if (CurrentCell == null) return;
			int old = CurrentCell.RowIndex;
			if (IsCurrentCellInEditMode && !EndEdit()) return;
			int n = Math.Max(0, Math.Min(RowCount - 1, old + d));
			if (n != old || !Rows[n].Selected) CurrentCell = this[ColNew, n];
		}

		protected override bool ProcessDataGridViewKey(KeyEventArgs e)
		{
			// Shortcuts apply only when the list is not empty and no edit is open; inside the
			// editor the keys go to the text box.
			if (Doc != null && Doc.Items.Count > 0 && !IsCurrentCellInEditMode)
			{
				Keys k = e.KeyData;
				if (k == (Keys.Enter | Keys.Shift))
				{
					MoveRow(-1);
					return true;
				}
				if (k == Keys.F2)
				{
					ToNameCell();
					BeginEdit(false);
					return true;
				}
				if (k == Keys.Delete)
				{
					Doc.Revert(SelectedRowIndexes().Select(At)); // 엑셀의 Del = 비우기 대신 '손댄 것을 원래대로'로 씀
					Hint?.Invoke("규칙대로 돌림");
					return true;
				}
				if (k == (Keys.Z | Keys.Control))
				{
					// UndoEdit's result picks which message is shown.
					Hint?.Invoke(Doc.UndoEdit() ? "고친 것 하나 되돌림" : "되돌릴 고침이 없습니다");
					return true;
				}
				if (k == (Keys.D | Keys.Control)) { FillDown(); return true; }
				if (k == (Keys.C | Keys.Control)) { CopyNames(); return true; }
				if (k == (Keys.V | Keys.Control)) { Paste(); return true; }
				// The new state is the opposite of the top selected row's state. If the top row is
				// checked, every selected row becomes unchecked.
				if (k == Keys.Space)
				{
					var cur = SelectedRowIndexes().Select(At).Where(x => x != null).ToList();
					if (cur.Count > 0)
					{
						Doc.SetChecked(cur, !cur[0].Checked);
						Toggled?.Invoke();
					}
					return true;
				}
			}
			return base.ProcessDataGridViewKey(e);
		}

		/// <summary>
		/// With one row selected, it takes the stem of the row above (its new stem if set), and row
		/// 0 does nothing. With rows 4, 5 and 6 selected, rows 5 and 6 get row 4's stem.
		/// </summary>
		void FillDown()
		{
			var idx = SelectedRowIndexes();
			if (idx.Count == 0) return;
			if (idx.Count == 1)
			{
				int i = idx[0];
				if (i == 0) return;
				Doc.SetEdits(new[] { (At(i), At(i - 1).NewStem ?? At(i - 1).Stem) });
			}
			else
			{
				string src = At(idx[0]).NewStem ?? At(idx[0]).Stem;
				Doc.SetEdits(idx.Skip(1).Select(i => (At(i), src)));
			}
			Hint?.Invoke("위 칸 복사(Ctrl+D)");
		}

		void CopyNames()
		{
			var idx = SelectedRowIndexes();
			if (idx.Count == 0) return;
			// Copies the full new names, one per selected row, in row order and joined by CRLF;
			// clipboard errors are ignored.
			try { Clipboard.SetText(string.Join("\r\n", idx.Select(i => At(i).NewName ?? At(i).Name))); Hint?.Invoke($"바뀔 이름 {idx.Count}개 복사"); }
			catch { }
		}

		void Paste()
		{
			string t;
			try { t = Clipboard.GetText(); } catch { return; }
			if (string.IsNullOrEmpty(t)) return;
			// Line endings are made uniform and trailing empty lines dropped, so text ending in a
			// newline does not add a blank row.
			var lines = t.Replace("\r\n", "\n").Split('\n').ToList();
			while (lines.Count > 0 && lines[lines.Count - 1].Length == 0) lines.RemoveAt(lines.Count - 1);
			if (lines.Count == 0) return;
			var idx = SelectedRowIndexes();
			var plan = new List<(Entry, string)>();
			// A single line pasted over several selected rows goes to every one of them.
			if (lines.Count == 1 && idx.Count > 1)
				plan.AddRange(idx.Select(i => (At(i), lines[0])));
			else
			{
				// Otherwise the lines go down from the current row and stop at the last row. With
				// 10 rows and the current row at index 8, five lines fill only rows 8 and 9.
				int start = CurrentCell == null ? (idx.Count > 0 ? idx[0] : 0) : CurrentCell.RowIndex;
				for (int i = start, j = 0; j < lines.Count && i + j < RowCount; j++)
					plan.Add((At(i + j), lines[j]));
			}
			Doc.SetEdits(plan);
			Hint?.Invoke($"{plan.Count}줄 붙여 넣음");
		}
	}
}
