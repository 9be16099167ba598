using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace FileRenamer
{
    // ---------- 설정 (settings.txt, 한 줄에 key=value) ----------
    internal class Settings
    {
        public RuleSet Rules = new RuleSet();
        public int Sort;              // 0 이름 · 1 수정한 날 · 2 찍은 날 · 3 넣은 순
        public bool SubFiles;         // 폴더 넣기: 하위 폴더 안 파일도
        public string Folder;         // 마지막으로 넣은 곳
        public int WinX, WinY, WinW, WinH;
        public bool WinMax;

        static readonly string[] SortNames = { "이름 순", "수정한 날 순", "찍은 날 순", "넣은 순" };

        static string FilePath { get { return Path.Combine(AppInfo.DataDir, "settings.txt"); } }

        public static Settings Load()
        {
            var s = new Settings();
            try
            {
                if (File.Exists(FilePath))
                    foreach (var line in File.ReadAllLines(FilePath, Encoding.UTF8))
                    {
                        int eq = line.IndexOf('=');
                        if (eq <= 0) continue;
                        try { s.Set(line.Substring(0, eq), line.Substring(eq + 1)); }
                        catch { /* 못 읽는 줄은 건너뜀 */ }
                    }
            }
            catch { }
            s.Rules.Clamp();
            if (s.Sort < 0 || s.Sort > 3) s.Sort = 0;
            return s;
        }

        void Set(string k, string v)
        {
            int N() { return int.Parse(v, CultureInfo.InvariantCulture); }
            switch (k)
            {
                case "sort": Sort = N(); break;
                case "sub": SubFiles = v == "1"; break;
                case "folder": Folder = v; break;
                case "winx": WinX = N(); break;
                case "winy": WinY = N(); break;
                case "winw": WinW = N(); break;
                case "winh": WinH = N(); break;
                case "winmax": WinMax = v == "1"; break;
                default: Rules.Set(k, v); break;
            }
        }

        public void Save()
        {
            try
            {
                var r = Rules;
                var sb = new StringBuilder();
                void W(string k, object v) { sb.Append(k).Append('=').Append(Convert.ToString(v, CultureInfo.InvariantCulture)).Append('\n'); }
                void B(string k, bool v) { W(k, v ? 1 : 0); }
                W("on", string.Concat(Array.ConvertAll(r.On, x => x ? "1" : "0")));
                W("pairs", "");
                foreach (var p in r.Pairs) W("pair", p[0] + "|" + p[1]);
                B("matchcase", r.MatchCase);
                W("cutfront", r.CutFront); W("cutback", r.CutBack);
                B("cutbrackets", r.CutBrackets); B("cuttrim", r.CutTrim);
                W("paddigits", r.PadDigits); W("padsep", r.PadSep);
                W("numstart", r.NumStart); W("numstep", r.NumStep); W("numdigits", r.NumDigits);
                W("numpos", r.NumPos); W("numsep", r.NumSep);
                W("prefix", r.Prefix); W("suffix", r.Suffix);
                W("datekind", r.DateKind); W("datefmt", r.DateFmt); W("datemid", r.DateMid);
                W("timefmt", r.TimeFmt); W("datesep", r.DateSep); W("datepos", r.DatePos);
                W("casemode", r.CaseMode);
                B("extlower", r.ExtLower);
                W("sort", Sort); B("sub", SubFiles); W("folder", Folder ?? "");
                W("winx", WinX); W("winy", WinY); W("winw", WinW); W("winh", WinH); B("winmax", WinMax);
                File.WriteAllText(FilePath, sb.ToString(), new UTF8Encoding(false));
            }
            catch { /* 설정 저장 실패는 무시 */ }
        }

        public string Summary()
        {
            return Rules.Summary() + " · " + SortNames[Sort] + " · " + (SubFiles ? "하위 폴더 포함" : "하위 폴더 뺌");
        }
    }
}
