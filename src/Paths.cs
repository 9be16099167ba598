using System;
using System.Runtime.InteropServices;

namespace FileRenamer {
    // 윈도우 경로 처리: 긴 경로 전용 표기(\\?\), 숫자 순 비교, 사용자가 안 건드리는 곳(윈도우·폴더 등) 막기.
    static class Paths {
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        private static extern int StrCmpLogicalW(string a, string b);

        /// <summary>
        /// Adds the \\?\ long-path prefix so names past the classic path length limit still work.
        /// UNC paths become \\?\UNC\server\share. Input that already has the prefix comes back
        /// unchanged.
        /// </summary>
        public static string ToLong(string p) {
            if (System.IO.Path.DirectorySeparatorChar != '\\') return p;   // 윈도우가 아니면(Mono) 그대로
            if (p.StartsWith("\\\\?\\", StringComparison.Ordinal)) return p;
            if (p.StartsWith("\\\\", StringComparison.Ordinal)) return "\\\\?\\UNC\\" + p.Substring(2);
            return "\\\\?\\" + p;
        }

        /// <summary>
        /// Reverses ToLong. Example: \\?\UNC\srv\share\a becomes \\srv\share\a, and \\?\C:\a
        /// becomes C:\a.
        /// </summary>
        public static string ToNormal(string p) {
            if (p.StartsWith("\\\\?\\UNC\\", StringComparison.Ordinal)) return "\\\\" + p.Substring(8);
            if (p.StartsWith("\\\\?\\", StringComparison.Ordinal)) return p.Substring(4);
            return p;
        }

        public static string Clean(string p) {
            // The prefix is removed before GetFullPath, which on .NET Framework 4.8 rejects many
            // \\?\ forms. Surrounding quotes from pasted paths are dropped.
            p = System.IO.Path.GetFullPath(ToNormal(p.Trim().Trim('"')));
            // Trailing separators are removed except on a drive root, where "C:\" has length 3 and
            // keeps its backslash.
            char sep = System.IO.Path.DirectorySeparatorChar;
            if (p.Length > 3 && p[p.Length - 1] == sep) p = p.TrimEnd(sep);
            // A bare "C:" is made into "C:\" so it compares equal to GetPathRoot results.
            if (p.Length == 2 && p[1] == ':') p += "\\";
            return p;
        }

        public static string DriveText(string folder) {
            try {
                if (folder.StartsWith("\\\\")) return "네트워크 폴더";
                System.IO.DriveInfo d = new System.IO.DriveInfo(System.IO.Path.GetPathRoot(folder));
                return d.Name + " (" + d.DriveType + ", " + d.DriveFormat + ")";
            } catch { return "?"; }
        }

        /// <summary>
        /// Compares names the way Explorer does, so "file2" sorts before "file10". Null is treated
        /// as empty.
        /// </summary>
        public static int CompareName(string a, string b) { return StrCmpLogicalW(a ?? "", b ?? ""); }

        static string SpecialFolderPath(Environment.SpecialFolder f) {
            // Returns null when the folder is not defined on this machine. Callers must treat null
            // as "no such folder".
            try { string s = Environment.GetFolderPath(f); return string.IsNullOrEmpty(s) ? null : Clean(s); }
            catch { return null; }
        }

        static bool Under(string p, string dir) {
            // Matches the folder itself or anything under it. Adding the separator keeps
            // "C:\Windows2" from matching "C:\Windows".
            return dir != null && (p.Equals(dir, StringComparison.OrdinalIgnoreCase) ||
                p.StartsWith(dir.TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
        }

        static readonly Environment.SpecialFolder[] SystemDirs = {
            Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.CommonApplicationData,
            Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ApplicationData,
        };
        static readonly Environment.SpecialFolder[] UserDirs = {
            Environment.SpecialFolder.Personal, Environment.SpecialFolder.Desktop,
            Environment.SpecialFolder.MyPictures, Environment.SpecialFolder.MyMusic, Environment.SpecialFolder.MyVideos,
        };

        /// <summary>
        /// Returns a message that can be shown to the user, or null when the path may be renamed.
        /// Paths that cannot be parsed are always refused.
        /// </summary>
        public static string Blocked(string path) {
            string p; try { p = Clean(path); } catch { return "경로가 올바르지 않습니다."; }
            foreach (Environment.SpecialFolder f in SystemDirs)
                if (Under(p, SpecialFolderPath(f))) return "윈도우·프로그램 폴더 안은 이름을 바꿀 수 없습니다.";
            string home = SpecialFolderPath(Environment.SpecialFolder.UserProfile);
            if (home != null) {
                if (Under(p, System.IO.Path.Combine(home, "AppData"))) return "윈도우·프로그램 폴더 안은 이름을 바꿀 수 없습니다.";
                if (p.Equals(home, StringComparison.OrdinalIgnoreCase)) return "사용자 폴더 맨 위는 이름을 바꿀 수 없습니다.";
                string parent = System.IO.Path.GetDirectoryName(home);
                // The parent of the profile, usually the Users folder, is refused with the
                // system-folder message.
                if (parent != null && p.Equals(parent, StringComparison.OrdinalIgnoreCase))
                    return "윈도우·프로그램 폴더 안은 이름을 바꿀 수 없습니다.";
                // Only the known folders themselves are refused. Items inside Documents, Desktop
                // and similar folders stay allowed.
                foreach (Environment.SpecialFolder f in UserDirs)
                    if (p.Equals(SpecialFolderPath(f), StringComparison.OrdinalIgnoreCase)) return "윈도우 기본 폴더는 이름을 바꿀 수 없습니다.";
                // Downloads has no Environment.SpecialFolder value, so it is built from the
                // profile path instead.
                if (p.Equals(System.IO.Path.Combine(home, "Downloads"), StringComparison.OrdinalIgnoreCase))
                    return "윈도우 기본 폴더는 이름을 바꿀 수 없습니다.";
            }
            // Refuses any drive root, for example "D:\".
            if (p.Equals(System.IO.Path.GetPathRoot(p), StringComparison.OrdinalIgnoreCase)) return "드라이브 맨 위는 이름을 바꿀 수 없습니다.";
            return null;
        }

        /// <summary>
        /// Checks a folder chosen as the place to work in, which is stricter than checking a rename
        /// target. The folder must exist. Only the system-folder refusals from Blocked are passed
        /// on, so folders such as Documents can still be chosen.
        /// </summary>
        public static string BlockedFolder(string folder) {
            string f; try { f = Clean(folder); } catch { return "폴더 경로가 올바르지 않습니다."; }
            if (!System.IO.Directory.Exists(ToLong(f))) return "폴더가 없습니다.\n" + f;
            string b = Blocked(f);
            // This test depends on the wording of the message text returned by Blocked, so both
            // must change together.
            if (b != null && b.StartsWith("윈도우·프로그램")) return b + "\n" + f;
            string home = SpecialFolderPath(Environment.SpecialFolder.UserProfile);
            if (home != null && f.Equals(home, StringComparison.OrdinalIgnoreCase))
                return "사용자 폴더 맨 위는 고를 수 없습니다. 그 안의 폴더(문서, 바탕 화면 등)를 고르세요.\n" + f;
            // Only the drive Windows is installed on is refused at its root. "C:\" is assumed when
            // the Windows folder is unknown.
            string root = System.IO.Path.GetPathRoot(SpecialFolderPath(Environment.SpecialFolder.Windows) ?? "C:\\");
            if (f.Equals(root, StringComparison.OrdinalIgnoreCase))
                return "윈도우가 설치된 " + root + " 맨 위는 고를 수 없습니다. 그 안의 폴더를 고르세요.";
            return null;
        }
    }
}
