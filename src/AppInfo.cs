/*
 * Holds the app's fixed identity strings, web addresses and palette colors, plus properties that
 * read embedded resources, environment overrides and the per-user data folder. Nothing is cached:
 * every getter recomputes its value on each access, so callers that receive an icon or image own
 * it and should dispose it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Resources;

namespace FileRenamer
{
    internal static class AppInfo
    {
        public const string Name = "Kestrel File Renamer";
        public const string Id = "renamer";
        public const string Version = "1.0.0.0";
        public const bool Store = false;
        public const string HomeUrl = "https://talleto.example";
        public const string VersionUrl = "https://talleto.example/renamer/version.json";
        /// <summary>
        /// A const may refer to PageUrl even though it is declared below; the result is the app
        /// page address followed by version.json.
        /// </summary>
        public const string VersionUrlFallback = PageUrl + "version.json";
        public const string ReportUrlDefault = "https://talleto-contact.example/report";
        public const string PageUrl = "https://talleto.example/apps/renamer/";
        public const string HowtoUrl = "https://talleto.example/apps/renamer/#howto";
        public const string QnaUrl = "https://talleto.example/qna/?cat=renamer";

        public static readonly Color Accent = Color.FromArgb(196, 86, 18);      // 짙은 주황

        public static readonly Color AccentDark = Color.FromArgb(156, 68, 14); // 진한 오렌지
        public static readonly Color Ok = Color.FromArgb(29, 122, 51);         // 초록
        public static readonly Color Bad = Color.FromArgb(179, 38, 30);        // 빨강
        public static readonly Color Dim = Color.FromArgb(120, 120, 120);      // 회색
        public static readonly Color Back = Color.FromArgb(243, 243, 243);     // 창 배경 회색
        public static string VersionText { get { return "V" + Version; } }
        /// <summary>
        /// When IZ_UPDATE_URL is unset, GetEnvironmentVariable returns null and the built-in
        /// VersionUrl is used.
        /// </summary>
        public static string UpdateUrl { get { return Environment.GetEnvironmentVariable("IZ_UPDATE_URL") ?? VersionUrl; } }
        /// <summary>
        /// The IZ_REPORT_URL environment variable, when set, overrides the error report address.
        /// </summary>
        public static string ReportUrl { get { return Environment.GetEnvironmentVariable("IZ_REPORT_URL") ?? ReportUrlDefault; } }
        public static string ExePath { get { return Assembly.GetExecutingAssembly().Location; } }

        public static Icon AppIcon
        {
            get
            {
                // Each read builds a new Icon from the embedded resource, so repeated reads give
                // separate objects that the caller owns.
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("FileRenamer.app.ico"))
                    return new Icon(s);
            }
        }

        public static Image Logo
        {
            get
            {
                // Image.FromStream needs its stream kept open for the image's lifetime, so the
                // pixels are copied into a new Bitmap before both the stream and the decoded image
                // are disposed.
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("FileRenamer.logo.png"))
                using (Image img = Image.FromStream(s))
                    return new Bitmap(img);
            }
        }

        public static string DataDir
        {
            get
            {
                // The folder sits under the user's local application data, in a vendor folder and
                // then a subfolder named by Id; CreateDirectory does nothing if it already exists,
                // so repeated reads just return the path.
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalleTo", Id);
                Directory.CreateDirectory(dir);
                return dir;
            }
        }
    }
}
