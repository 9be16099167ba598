using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace FileRenamer
{
    // 규칙 번호 — RuleSet.Names 순서
    internal enum RuleId { Replace, Cut, Pad, Number, Affix, Date, Case }

    // ---------- 규칙 묶음 (7종) ----------
    internal class RuleSet
    {
        public const int MaxPairs = 5;

        public readonly bool[] On = new bool[7];

        public bool Is(RuleId r) { return On[(int)r]; }
        public int Mask { get { int m = 0; for (int i = 0; i < On.Length; i++) { if (On[i]) m |= 1 << i; } return m; } }

        // 1.글자 바꾸기 — 여러 쌍 순서대로
        public List<string[]> Pairs = new List<string[]> { new string[] { "", "" } };
        public bool MatchCase;

        // 2.글자 지우기
        public int CutFront, CutBack;
        public bool CutBrackets, CutTrim;

        // 3.자릿수 맞춤
        public int PadDigits;
        public int PadSep;

        // 4.번호 매기기
        public int NumStart = 1, NumStep = 1, NumDigits, NumPos = 1, NumSep;

        // 5.글자 붙이기
        public string Prefix = "", Suffix = "";

        // 6.날짜 붙이기
        public int DateKind, DateFmt, DateMid, TimeFmt, DateSep, DatePos;

        // 대·소문자 바꾸기
        public int CaseMode;

        // 확장자 — 규칙이 아니다.
        public bool ExtLower = true;

        public static readonly string[] PadSeps = { "그대로", "_", "-", "공백", "( ) 괄호", "없음" };
        public static readonly string[] NumSeps = { "_", "-", "공백", "( ) 괄호", "없음" };
        public static readonly string[] Positions = { "앞", "뒤", "이름 대신" };
        public static readonly string[] DateKinds = { "사진 찍은 날", "수정한 날", "만든 날", "오늘" };
        public static readonly string[] DateFmts = { "2026-10-29", "20261029", "261029", "2026.10.29", "없음" };
        public static readonly string[] MidSeps = { "_", "-", "공백", "없음" };
        public static readonly string[] TimeFmts = { "없음", "1305", "13-05", "130512", "13-05-12" };
        public static readonly string[] DateSeps = { "_", "-", "공백", "[ ] 대괄호", "( ) 소괄호", "없음" };
        public static readonly string[] CaseModes = { "모두 소문자", "모두 대문자", "첫 글자만 대문자" };
        public static readonly string[] Names = { "글자 바꾸기", "글자 지우기", "자릿수 맞춤", "번호 매기기",
                                                  "글자 붙이기", "날짜 붙이기", "대·소문자" };

        public void Clamp()
        {
            if (Pairs == null || Pairs.Count == 0) Pairs = new List<string[]> { new string[] { "", "" } };
            if (Pairs.Count > MaxPairs) Pairs = Pairs.Take(MaxPairs).ToList();
            CutFront = Math.Max(0, Math.Min(999, CutFront));
            CutBack = Math.Max(0, Math.Min(999, CutBack));
            PadDigits = Math.Max(0, Math.Min(9, PadDigits));
            PadSep = Fix(PadSep, PadSeps);
            NumStart = Math.Max(0, Math.Min(999999999, NumStart));
            NumStep = Math.Max(1, Math.Min(99999, NumStep));
            NumDigits = Math.Max(0, Math.Min(9, NumDigits));
            NumPos = Fix(NumPos, Positions);
            NumSep = Fix(NumSep, NumSeps);
            Prefix = Prefix ?? ""; Suffix = Suffix ?? "";
            DateKind = Fix(DateKind, DateKinds);
            DateFmt = Fix(DateFmt, DateFmts);
            DateMid = Fix(DateMid, MidSeps);
            TimeFmt = Fix(TimeFmt, TimeFmts);
            DateSep = Fix(DateSep, DateSeps);
            DatePos = Fix(DatePos, Positions) % 2;
            CaseMode = Fix(CaseMode, CaseModes);
        }

        static int Fix(int v, string[] a) { return (v >= 0 && v < a.Length) ? v : 0; }

        public bool MidUsed { get { return DateFmt != 4 && TimeFmt != 0; } }

        public bool Set(string k, string v)
        {
            int N() { return int.Parse(v, System.Globalization.CultureInfo.InvariantCulture); }
            bool B() { return v == "1"; }
            switch (k)
            {
                case "on":
                    for (int i = 0; i < On.Length && i < v.Length; i++) On[i] = v[i] == '1';
                    break;
                case "pairs": Pairs = new List<string[]>(); return true;
                case "matchcase": MatchCase = B(); break;
                case "cutfront": CutFront = N(); break;
                case "cutback": CutBack = N(); break;
                case "cutbrackets": CutBrackets = B(); break;
                case "cuttrim": CutTrim = B(); break;
                case "paddigits": PadDigits = N(); break;
                case "padsep": PadSep = N(); break;
                case "numstart": NumStart = N(); break;
                case "numstep": NumStep = N(); break;
                case "numdigits": NumDigits = N(); break;
                case "numpos": NumPos = N(); break;
                case "numsep": NumSep = N(); break;
                case "prefix": Prefix = v; break;
                case "suffix": Suffix = v; break;
                case "datekind": DateKind = N(); break;
                case "datefmt": DateFmt = N(); break;
                case "datemid": DateMid = N(); break;
                case "timefmt": TimeFmt = N(); break;
                case "datesep": DateSep = N(); break;
                case "datepos": DatePos = N(); break;
                case "casemode": CaseMode = N(); break;
                case "extlower": ExtLower = B(); break;
                default:
                    if (!k.StartsWith("pair")) return false;
                    string[] t = v.Split('|');
                    if (Pairs.Count == 1 && Pairs[0][0].Length == 0) Pairs.Clear();
                    Pairs.Add(new string[] { t[0], t.Length > 1 ? t[1] : "" });
                    break;
            }
            Clamp();
            return true;
        }

        public string Summary()
        {
            var on = new List<string>();
            for (int i = 0; i < On.Length; i++) if (On[i]) on.Add(Names[i]);
            return (on.Count == 0 ? "켠 규칙 없음" : string.Join("·", on) + " 켬")
                   + (ExtLower ? " · 확장자 소문자" : "");
        }
    }
}
