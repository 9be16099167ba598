using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace FileRenamer.Tests
{
    public class DocTests
    {
        static Doc Load(RuleSet r, params string[] names) { return LoadDir(r, T.NewDir(names)); }

        static Doc LoadDir(RuleSet r, string dir)
        {
            var doc = new Doc(r);
            doc.Append(doc.Collect(new[] { dir }, Dialogs.FolderChoice.Files, false, CancellationToken.None).Item1);
            doc.Sort(0);
            doc.Recompute();
            return doc;
        }

        static string New(Doc d) { return string.Join("|", d.Items.Select(x => x.NewName)); }

        static RuleSet On(RuleId id, Action<RuleSet> set)
        {
            var r = new RuleSet();
            r.On[(int)id] = true;
            set(r);
            return r;
        }

        [Fact]
        public void Rules_ReplaceCutAffixCase()
        {
            var r = On(RuleId.Replace, x => x.Pairs = new List<string[]> { new[] { "a", "o" }, new[] { "pp", "" } });
            Assert.Equal("ole.txt", New(Load(r, "Apple.txt")));
            r.MatchCase = true;
            Assert.Equal("Ale.txt", New(Load(r, "Apple.txt")));

            r = On(RuleId.Cut, x => { x.CutFront = 1; x.CutBack = 1; x.CutBrackets = true; x.CutTrim = true; });
            Assert.Equal("보고서.txt", New(Load(r, "x 보고서(최종) [초안 {2}]y.txt")));

            // 위에서부터 차례로: 붙인 뒤 대·소문자
            r = On(RuleId.Affix, x => { x.Prefix = "nEW "; x.Suffix = "_END"; x.CaseMode = 2; x.ExtLower = false; });
            r.On[(int)RuleId.Case] = true;
            Assert.Equal("New hello_end.TXT", New(Load(r, "hELLO.TXT")));
        }

        [Fact]
        public void Rules_PadNumbersByGroup()
        {
            var d = Load(On(RuleId.Pad, x => { }), "사진 (1).jpg", "사진 (12).jpg", "IMG_7.png", "IMG_100.png", "scan3.pdf");
            Assert.Equal("IMG_007.png|IMG_100.png|scan3.pdf|사진 (01).jpg|사진 (12).jpg", New(d));
            d = Load(On(RuleId.Pad, x => { x.PadDigits = 3; x.PadSep = 4; }), "IMG_7.png", "scan3.pdf");
            Assert.Equal("IMG (007).png|scan (003).pdf", New(d));
        }

        [Fact]
        public void Rules_NumberTickedItemsInListOrder()
        {
            var d = Load(On(RuleId.Number, x => { x.NumStart = 9; x.NumPos = 0; x.NumSep = 3; }), "a.txt", "b.txt", "c.txt");
            d.SetChecked(new[] { d.Items[1] }, false);
            Assert.Equal("(09) a.txt|b.txt|(10) c.txt", New(d));
            Assert.Equal(RowState.Off, d.Items[1].State);
            d.Rules.NumPos = 2; d.Rules.NumSep = 0; d.Rules.NumDigits = 3; d.Rules.NumStep = 5;
            d.Recompute();
            Assert.Equal("009.txt|b.txt|014.txt", New(d));
        }

        [Fact]
        public void Rules_DateFromModifiedOrTakenDate()
        {
            string dir = T.NewDir("a.txt");
            File.Copy(T.Photo, Path.Combine(dir, "photo.jpg"));
            foreach (string f in Directory.GetFiles(dir)) File.SetLastWriteTime(f, new DateTime(2026, 10, 29, 13, 5, 12));
            var r = On(RuleId.Date, x => { x.TimeFmt = 2; x.DateSep = 3; });
            var d = LoadDir(r, dir);
            Assert.True(d.NeedTaken);
            d.LoadTakenAsync(null, CancellationToken.None).Wait();
            Assert.False(d.NeedTaken);
            d.Recompute();
            Assert.Equal("[2026-10-29_13-05] a.txt|[2021-07-15_09-30] photo.jpg", New(d));
            r.DateKind = 1; r.DateFmt = 1; r.TimeFmt = 0; r.DateSep = 0; r.DatePos = 1;
            d.Recompute();
            Assert.Equal("a_20261029.txt|photo_20261029.jpg", New(d));
            r.DateFmt = 4;
            d.Recompute();
            Assert.Equal("a.txt|photo.jpg", New(d));
        }

        [Fact]
        public void States_ConflictsInvalidNamesAndSwaps()
        {
            var d = Load(On(RuleId.Replace, x => x.Pairs = new List<string[]> { new[] { "1", "" }, new[] { "2", "" } }), "a1.txt", "a2.txt", "b.txt", "c.txt", "e");
            Assert.Equal("Conflict Conflict Unchanged Unchanged Unchanged", string.Join(" ", d.Items.Select(x => x.State)));
            Assert.Equal("2번 줄과 이름이 겹침", d.Items[0].Note);
            Assert.False(d.Items[0].Active);

            // 목록 밖 디스크에 있는 이름은 겹침, 목록 안에서 맞바꾸기(b ↔ c)는 괜찮음
            File.WriteAllText(Path.Combine(d.Items[0].Folder, "d.txt"), "");
            d.SetEdits(new[] { (d.Items[3], "d") });
            Assert.Equal(RowState.Conflict, d.Items[3].State);
            Assert.Equal("같은 이름이 이미 있음", d.Items[3].Note);
            d.SetEdits(new[] { (d.Items[2], "c"), (d.Items[3], "b") });
            Assert.True(d.Items[2].Active && d.Items[3].Active);
            Assert.Equal(RowState.Edited, d.Items[3].State);

            foreach (string bad in new[] { "", "a:b", "con", "끝.", "끝 ", new string('x', 256) })
            {
                d.SetEdits(new[] { (d.Items[4], bad) });
                Assert.Equal(RowState.Invalid, d.Items[4].State);
                Assert.False(d.Items[4].Active);
            }
        }

        [Fact]
        public void Order_SortAndMove()
        {
            string dir = T.NewDir("a10.txt", "B1.txt", "a2.txt", "c.txt");
            File.Copy(T.Photo, Path.Combine(dir, "photo.jpg"));
            var when = new Dictionary<string, int> { { "a10.txt", 2024 }, { "B1.txt", 2023 }, { "a2.txt", 2025 }, { "c.txt", 2020 }, { "photo.jpg", 2026 } };
            foreach (var w in when) File.SetLastWriteTime(Path.Combine(dir, w.Key), new DateTime(w.Value, 1, 1));
            var d = LoadDir(new RuleSet(), dir);
            string Order() { return string.Join(" ", d.Items.Select(x => x.Name)); }
            Assert.Equal("a2.txt a10.txt B1.txt c.txt photo.jpg", Order());
            d.Sort(1);
            Assert.Equal("c.txt B1.txt a10.txt a2.txt photo.jpg", Order());
            d.LoadTakenAsync(null, CancellationToken.None).Wait();
            d.Sort(2);
            Assert.Equal("c.txt photo.jpg B1.txt a10.txt a2.txt", Order());
            d.Sort(4);
            Assert.Equal("c.txt photo.jpg B1.txt a10.txt a2.txt", Order());
            d.Sort(3);
            Assert.Equal("a2.txt a10.txt B1.txt c.txt photo.jpg", Order());

            Assert.Equal(new[] { 1, 3 }, d.Move(new[] { 2, 0 }, 1));
            Assert.Equal("a10.txt a2.txt c.txt B1.txt photo.jpg", Order());
            Assert.Equal(new[] { 3, 4 }, d.Move(new[] { 2, 3 }, 5));
            Assert.Equal("a10.txt a2.txt photo.jpg c.txt B1.txt", Order());
        }

        [Fact]
        public void Edits_UndoRevertRuleOffAndClear()
        {
            var d = Load(On(RuleId.Affix, x => x.Prefix = "p_"), "a.TXT", "b.txt");
            d.SetEdits(new[] { (d.Items[0], "new.txt") });
            Assert.Equal("new.txt", d.Items[0].NewName);
            Assert.Equal(RowState.Edited, d.Items[0].State);
            d.SetEdits(new[] { (d.Items[1], "two") });
            d.Rules.On[(int)RuleId.Affix] = false;
            d.SetEdits(new[] { (d.Items[1], "three") });
            Assert.Equal(2, d.EditedCount);

            Assert.True(d.UndoEdit());
            Assert.Equal("two.txt", d.Items[1].NewName);
            d.Revert(new[] { d.Items[0] });
            Assert.Equal("a.txt", d.Items[0].NewName);
            Assert.True(d.UndoEdit());
            Assert.Equal("new.txt", d.Items[0].NewName);

            // 붙이기 규칙이 켜진 채로 고친 이름만 버린다
            d.SetEdits(new[] { (d.Items[1], "three") });
            d.RuleOff(RuleId.Affix);
            d.Recompute();
            Assert.Equal("a.txt|three.txt", New(d));

            d.Clear();
            Assert.False(d.UndoEdit());
        }

        [Fact]
        public void Collect_FilesFoldersSkips()
        {
            string dir = T.NewDir("a.txt", "b.txt", "sub/c.txt");
            var d = new Doc(new RuleSet());
            var top = d.Collect(new[] { dir }, Dialogs.FolderChoice.Files, false, CancellationToken.None);
            Assert.Equal(new[] { "a.txt", "b.txt" }, top.Item1.Select(x => x.Name));
            d.Append(top.Item1);

            string refused = Path.Combine(AppInfo.DataDir, "x.txt");
            File.WriteAllText(refused, "");
            var more = d.Collect(new[] { dir, Path.Combine(dir, "a.txt"), Path.Combine(dir, "none.txt"), refused },
                                 Dialogs.FolderChoice.Files, true, CancellationToken.None);
            Assert.Equal(new[] { "c.txt" }, more.Item1.Select(x => x.Name));
            Assert.Equal(2, more.Item1[0].AddOrder);
            Assert.Equal(5, more.Item2.Count);   // a, b 두 번, 없는 파일, 막힌 곳
            Assert.Contains(more.Item2, s => s.Contains("none.txt"));
            Assert.Contains(more.Item2, s => s.Contains("윈도우·프로그램 폴더"));

            var self = d.Collect(new[] { Path.Combine(dir, "sub") }, Dialogs.FolderChoice.Itself, false, CancellationToken.None);
            Assert.True(self.Item1.Single().IsDir);
        }

        [Fact]
        public void AfterMove_FollowsRenameAndUndoOfAFolder()
        {
            string dir = T.NewDir("f/in.txt", "gone.txt", "taken.txt");
            var d = new Doc(On(RuleId.Affix, x => x.Prefix = "N_"));
            d.Append(d.Collect(new[] { Path.Combine(dir, "f") }, Dialogs.FolderChoice.Itself, false, CancellationToken.None).Item1);
            d.Append(d.Collect(new[] { dir }, Dialogs.FolderChoice.Files, true, CancellationToken.None).Item1);
            d.Recompute();
            // 미리 보기 뒤에 파일 하나는 사라지고, 다른 하나의 새 이름은 다른 프로그램이 차지함
            File.Delete(Path.Combine(dir, "gone.txt"));
            File.WriteAllText(Path.Combine(dir, "N_taken.txt"), "");

            var r = Renamer.Apply(d.Items.Where(x => x.Active).ToList(), null, CancellationToken.None);
            Assert.Equal(2, r.Done.Count);
            Assert.Equal(new[] { "파일이 없어짐(옮기거나 지움)", "같은 이름이 생김" }, r.Skipped.Select(x => x.Item2));
            d.AfterMove(r, true);
            Assert.Equal(Path.Combine(dir, "N_f"), d.Items[0].Path);
            Assert.Equal(Path.Combine(dir, "N_f", "N_in.txt"), d.Items[1].Path);
            Assert.True(File.Exists(d.Items[1].Path));

            d.AfterMove(Renamer.Undo(null, CancellationToken.None), false);
            Assert.Equal(Path.Combine(dir, "f", "in.txt"), d.Items[1].Path);
            Assert.True(File.Exists(d.Items[1].Path));
        }
    }
}
