using System;
using System.Collections.Concurrent;
using System.IO;
using System.Windows.Forms;

namespace FileRenamer
{
    // 줄 상태: 그대로 · 바뀜 · 직접 고침 · 뺌 · 겹침 · 쓸 수 없음
    internal enum RowState { Unchanged, Changed, Edited, Off, Conflict, Invalid }

    // ---------- 목록의 한 줄 ----------
    internal class Entry
    {
        public bool Checked = true;
        public string Path;           // 전체 경로
        public string Folder;
        public string Name;           // 오늘 이름 (확장자 포함)
        public string Stem;           // 확장자를 뺀 이름
        public string Ext;
        public bool IsDir;
        public DateTime Modified;
        public DateTime Created;
        public DateTime? Taken;       // 사진 찍은 날 (캐시)
        public bool TakenRead;        // Taken==null과 '아직 안 읽음'은 다르다
        public int AddOrder;          // 추가한 순서
        public string Edit;
        public int EditMask;
        public string NewStem;
        public string NewName;
        public RowState State;
        public string Note;
        public bool Active;

        public static Entry FromPath(string path, int order)
        {
            path = Paths.Clean(path);
            string p = Paths.ToLong(path);
            var e = new Entry { Path = path, AddOrder = order };
            e.Folder = System.IO.Path.GetDirectoryName(path);
            e.IsDir = Directory.Exists(p);
            FileSystemInfo fi = e.IsDir ? (FileSystemInfo)new DirectoryInfo(p) : new FileInfo(p);
            e.Modified = fi.LastWriteTime;
            e.Created = fi.CreationTime;
            e.SetName(System.IO.Path.GetFileName(path));
            return e;
        }

        public void SetName(string name)
        {
            Name = name;
            if (IsDir) { Stem = name; Ext = ""; return; }
            string ext = System.IO.Path.GetExtension(name);
            if (ext.Length == name.Length) ext = "";   // 숨김 파일(.gitignore 등)은 확장자 없음
            Ext = ext;
            Stem = name.Substring(0, name.Length - ext.Length);
        }

        public void Moved(string newPath)
        {
            Path = newPath;
            Folder = System.IO.Path.GetDirectoryName(newPath);
            SetName(System.IO.Path.GetFileName(newPath));
        }
    }
}
