using System;
using System.Drawing;
using System.Globalization;
using System.Text;

namespace FileRenamer
{
    // 사진 찍은 날 (EXIF DateTimeOriginal)
    internal static class Exif
    {
        const int DateTimeOriginal = 0x9003;

        /// <summary>
        /// Returns the date the photo was taken, or null when the file has none, is not an image or
        /// cannot be read. Image.FromFile is used because libgdiplus (Mono) hands out EXIF items
        /// only for images loaded from a file.
        /// </summary>
        public static DateTime? Taken(string path)
        {
            try
            {
                using (var img = Image.FromFile(path))
                {
                    if (Array.IndexOf(img.PropertyIdList, DateTimeOriginal) < 0) return null;
                    // "yyyy:MM:dd HH:mm:ss" in ASCII, ending with a NUL
                    string s = Encoding.ASCII.GetString(img.GetPropertyItem(DateTimeOriginal).Value).TrimEnd('\0', ' ');
                    DateTime t;
                    return DateTime.TryParseExact(s, "yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out t)
                        ? t : (DateTime?)null;
                }
            }
            catch { return null; }
        }
    }
}
