/*
 * Asks the cloud service whether a newer build exists, downloads the installer to the temp folder,
 * checks its SHA-256 against the digest the server sent, and then launches it. Every network call
 * blocks the calling thread. Any exception or failed check returns false, so startup carries on
 * with the current build.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace TorlaRia
{
    public static class PreActivationUpdater
    {
        private static readonly string BaseUrl = TeltadorLicense.CLOUD_BASE;

        /// <summary>
        /// Returns true only once the installer process has been started; the caller then exits so
        /// the installer can replace the running files.
        /// </summary>
        public static bool CheckAndInstallIfAvailable(string currentVersion)
        {
            try
            {
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
                {
                    var resp = http.GetAsync(BaseUrl + "/api/pos-app/check-update?version=" + currentVersion)
                                   .GetAwaiter().GetResult();
                    if (!resp.IsSuccessStatusCode) return false;

                    var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    var doc = JsonDocument.Parse(body).RootElement;

                    // A missing update_available field counts as no update. A non-success HTTP
                    // status above also ends the check quietly.
                    bool available = doc.TryGetProperty("update_available", out var av) && av.GetBoolean();
                    if (!available) return false;

                    var latest = doc.GetProperty("latest_version").GetString();
                    var url = doc.GetProperty("download_url").GetString();
                    var sha = doc.TryGetProperty("sha256", out var sh) ? sh.GetString() : "";
                    if (string.IsNullOrEmpty(sha)) return false; // never launch an installer that can't be checked

                    var tmp = Path.Combine(Path.GetTempPath(), $"TORLARIA-Setup-{latest}.exe");
                    using (var fs = new FileStream(tmp, FileMode.Create))
                        http.GetStreamAsync(url).GetAwaiter().GetResult().CopyTo(fs);

                    using (var sha256 = SHA256.Create())
                    using (var fs = File.OpenRead(tmp))
                    {
                        // The computed digest has its dashes removed and is lowercased, and the
                        // server value is lowercased too, so a hex digest sent in either case
                        // matches. A mismatch deletes the downloaded file before returning.
                        var actual = BitConverter.ToString(sha256.ComputeHash(fs)).Replace("-", "").ToLower();
                        if (actual != sha.ToLower())
                        {
                            File.Delete(tmp);
                            return false;
                        }
                    }

                    MessageBox.Show(
                        $"Update available: v{latest}\n\nInstalling now. TORLARIA will restart automatically.",
                        "TORLARIA Update",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);

                    Process.Start(new ProcessStartInfo
                    {
                        FileName = tmp,
                        Arguments = "/S",
                        UseShellExecute = true
                    });
                    return true;
                }
            }
            catch
            {
                // Lands here on a timeout (15 seconds per request), a body that is not JSON, a
                // missing latest_version or download_url, or a file or process error.
                return false;
            }
        }
    }
}
