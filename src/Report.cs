using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace FileRenamer
{
    // 오류 신고: 함께 보낼 정보 + 보내기
    internal static class Report
    {
        public static string Info(Settings settings, IEnumerable<string> fails, string folder)
        {
            var sb = new StringBuilder();
            sb.AppendLine(AppInfo.Name + " " + AppInfo.VersionText);
            sb.AppendLine("OS: " + Environment.OSVersion + (Environment.Is64BitOperatingSystem ? " (64비트)" : " (32비트)"));
            sb.AppendLine("런타임: " + (Type.GetType("Mono.Runtime") != null ? "Mono " : ".NET Framework ") + Environment.Version);
            sb.AppendLine("설정: " + settings.Summary());
            if (folder != null) sb.AppendLine("드라이브: " + Paths.DriveText(folder));
            foreach (string f in fails) sb.AppendLine("실패: " + f);
            return sb.ToString();
        }

        /// <summary>
        /// Sends one multipart/form-data POST. Returns null when the server took it, otherwise a
        /// short reason for the user. Never throws.
        /// </summary>
        public static async Task<string> SendAsync(string url, string body, string mail, string info, List<string> files, CancellationToken ct)
        {
            try
            {
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) })
                using (var form = new MultipartFormDataContent())
                {
                    form.Add(new StringContent(AppInfo.Id), "app");
                    form.Add(new StringContent(AppInfo.Version), "version");
                    form.Add(new StringContent(body ?? ""), "body");
                    form.Add(new StringContent(mail ?? ""), "mail");
                    form.Add(new StringContent(info ?? ""), "info");
                    foreach (string f in files)
                    {
                        byte[] data;
                        try { data = File.ReadAllBytes(f); }
                        catch (Exception ex) { return "첨부 파일을 읽지 못함: " + Path.GetFileName(f) + " (" + ex.Message + ")"; }
                        form.Add(new ByteArrayContent(data), "file", Path.GetFileName(f));
                    }
                    using (var res = await http.PostAsync(url, form, ct).ConfigureAwait(false))
                        return res.IsSuccessStatusCode ? null : "HTTP " + (int)res.StatusCode;
                }
            }
            catch (Exception ex) { return ex.InnerException?.Message ?? ex.Message; }
        }
    }

    // 새 버전 알림: 버전 파일 {"version": "1.2.0.0"}
    internal static class UpdateCheck
    {
        /// <summary>더 새 버전이면 그 번호, 아니면 null. 절대 던지지 않음.</summary>
        public static async Task<string> NewerVersionAsync()
        {
            if (AppInfo.Store) return null;   // 스토어판은 스토어가 알려 줌
            foreach (string url in new[] { AppInfo.UpdateUrl, AppInfo.VersionUrlFallback })
            {
                try
                {
                    using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) })
                    {
                        string json = await http.GetStringAsync(url).ConfigureAwait(false);
                        Match m = Regex.Match(json, "\"version\"\\s*:\\s*\"([0-9]+(\\.[0-9]+){1,3})\"");
                        if (!m.Success) continue;
                        return new Version(m.Groups[1].Value) > new Version(AppInfo.Version) ? m.Groups[1].Value : null;
                    }
                }
                catch { }
            }
            return null;
        }
    }
}
