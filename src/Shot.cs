using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace FileRenamer
{
    // 화면 찍기: IZ_SHOT에 폴더를 주면 창마다 다 그려진 뒤 PNG로 저장하고 스스로 닫힌다.
    internal static class Shot
    {
        static int count;

        static string Dir { get { return Environment.GetEnvironmentVariable("IZ_SHOT"); } }
        public static bool On { get { return !string.IsNullOrEmpty(Dir); } }

        public static void Attach(Form f, Size size)
        {
            if (!On) return;
            f.ClientSize = size;
            Hook(f);
        }

        public static void AttachAuto(Form f) { if (On) Hook(f); }

        static void Hook(Form f)
        {
            f.Shown += (s, e) =>
            {
                // 늦게 그려지는 칸(표·둥근 버튼)까지 그려지게 잠깐 기다린다.
                var t = new Timer { Interval = 800 };
                t.Tick += (s2, e2) =>
                {
                    // 이 창 뒤에 뜬 모달 창(폴더 물음 등)이 위에 있으면 그 창이 닫힌 뒤에 찍는다.
                    if (Application.OpenForms.Cast<Form>().SkipWhile(x => x != f).Skip(1).Any(x => x.Modal)) return;
                    t.Dispose();
                    Save(f);
                    f.Close();
                };
                t.Start();
            };
        }

        static void Save(Form f)
        {
            Directory.CreateDirectory(Dir);
            // 한 번 실행 안에서 창마다 번호가 달라 서로 덮어쓰지 않는다.
            string name = string.Format("{0:yyyyMMdd_HHmmss}_{1:00}_{2}.png", DateTime.Now, ++count, f.GetType().Name);
            // 화면에 보이는 그대로 찍는다 (Mono의 DrawToBitmap은 창 바탕만 그림).
            using (var bmp = new Bitmap(f.Width, f.Height))
            {
                using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(f.Location, Point.Empty, f.Size);
                bmp.Save(Path.Combine(Dir, name), ImageFormat.Png);
            }
        }
    }
}
