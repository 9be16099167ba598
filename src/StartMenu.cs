using System;
using System.IO;
using System.Text;

namespace FileRenamer
{
    // 시작 메뉴 바로 가기: 시작 → [Brightfield Apps] → [Brightfield File Renamer]
    // 바로 가기(.lnk)는 COM 없이 직접 쓴다 (윈도우 셸 링크 형식: 머리 76바이트 + LinkInfo + 글자 자료).
    internal static class StartMenu
    {
        const uint HasLinkTargetIdList = 0x1, HasLinkInfo = 0x2, HasWorkingDir = 0x10, HasIconLocation = 0x40, IsUnicode = 0x80;
        static readonly Guid ShellLinkClsid = new Guid("00021401-0000-0000-C000-000000000046");

        public static string LinkPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows",
                                    "Start Menu", "Programs", "Brightfield Apps", "Brightfield File Renamer.lnk");
            }
        }

        public static bool IsRegistered { get { return File.Exists(LinkPath); } }

        public static void Register()
        {
            string exe = AppInfo.ExePath, dir = Path.GetDirectoryName(exe);
            Directory.CreateDirectory(Path.GetDirectoryName(LinkPath));
            using (var w = new BinaryWriter(File.Create(LinkPath)))
            {
                // 머리 (76바이트)
                w.Write(0x4C);
                w.Write(ShellLinkClsid.ToByteArray());
                w.Write(HasLinkInfo | HasWorkingDir | HasIconLocation | IsUnicode);
                w.Write(0x20);                  // 파일 속성: 보관
                w.Write(new byte[24]);          // 만든·연·고친 때 (없음)
                w.Write(0);                     // 파일 크기
                w.Write(0);                     // 아이콘 번호
                w.Write(1);                     // SW_SHOWNORMAL
                w.Write(new byte[12]);          // 단축키, 예약

                // LinkInfo: 로컬 경로를 ANSI와 유니코드로 (한글 폴더도 열리게)
                byte[] ansi = Encoding.Default.GetBytes(exe + "\0"), uni = Encoding.Unicode.GetBytes(exe + "\0");
                const int headSize = 0x24, volumeSize = 17;
                int basePath = headSize + volumeSize, suffix = basePath + ansi.Length, uniPath = suffix + 1,
                    uniSuffix = uniPath + uni.Length, size = uniSuffix + 2;
                w.Write(size);
                w.Write(headSize);
                w.Write(1);                     // VolumeIDAndLocalBasePath
                w.Write(headSize);              // VolumeID 자리
                w.Write(basePath);
                w.Write(0);                     // 네트워크 경로 없음
                w.Write(suffix);
                w.Write(uniPath);
                w.Write(uniSuffix);
                w.Write(volumeSize);            // VolumeID: 크기, 고정 드라이브, 일련번호, 이름 자리, 빈 이름
                w.Write(3);
                w.Write(0);
                w.Write(0x10);
                w.Write((byte)0);
                w.Write(ansi);
                w.Write((byte)0);
                w.Write(uni);
                w.Write((short)0);

                // 글자 자료: 작업 폴더, 아이콘
                foreach (string s in new[] { dir, exe })
                {
                    w.Write((ushort)s.Length);
                    w.Write(Encoding.Unicode.GetBytes(s));
                }
                w.Write(0);                     // 끝 블록
            }
        }

        /// <summary>바로 가기가 가리키는 실행 파일. 없거나 못 읽으면 null.</summary>
        public static string RegisteredExe()
        {
            try
            {
                byte[] b = File.ReadAllBytes(LinkPath);
                if (BitConverter.ToInt32(b, 0) != 0x4C || new Guid(Sub(b, 4, 16)) != ShellLinkClsid) return null;
                uint flags = BitConverter.ToUInt32(b, 20);
                if ((flags & HasLinkInfo) == 0) return null;
                int at = 0x4C;
                if ((flags & HasLinkTargetIdList) != 0) at += 2 + BitConverter.ToUInt16(b, at);
                int head = BitConverter.ToInt32(b, at + 4);
                if ((BitConverter.ToInt32(b, at + 8) & 1) == 0) return null;
                if (head >= 0x24) return Z(Encoding.Unicode, b, at + BitConverter.ToInt32(b, at + 28), 2);
                return Z(Encoding.Default, b, at + BitConverter.ToInt32(b, at + 16), 1)
                     + Z(Encoding.Default, b, at + BitConverter.ToInt32(b, at + 24), 1);
            }
            catch { return null; }
        }

        static byte[] Sub(byte[] b, int at, int n) { var r = new byte[n]; Array.Copy(b, at, r, 0, n); return r; }

        // at부터 0으로 끝나는 글자 (unit: 글자 한 자의 바이트 수)
        static string Z(Encoding enc, byte[] b, int at, int unit)
        {
            int end = at;
            while (b[end] != 0 || (unit == 2 && b[end + 1] != 0)) end += unit;
            return enc.GetString(b, at, end - at);
        }

        public static void Unregister()
        {
            string link = LinkPath, dir = Path.GetDirectoryName(link);
            if (File.Exists(link)) File.Delete(link);
            if (Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length == 0) Directory.Delete(dir);
        }

        /// <summary>실행 파일을 옮겼으면 바로 가기를 다시 만든다. 창이 뜨기 전에 부르므로 절대 던지지 않음.</summary>
        public static void FixIfMoved()
        {
            try
            {
                if (IsRegistered && !string.Equals(RegisteredExe(), AppInfo.ExePath, StringComparison.OrdinalIgnoreCase)) Register();
            }
            catch { }
        }
    }
}
