/*
 * Exposes a COM-visible host object that a JavaScript app calls for file backups, printer
 * discovery, plain-text printing and opening web links. Nearly every method catches its own
 * exceptions and reports the outcome as a JSON string, so failures reach the script as data
 * instead of as COM errors. The three backup methods share one folder under the local application
 * data directory and the auto-*.json file pattern: WriteBackup creates and prunes files, while
 * ReadLatestBackup and ListBackups order them by last write time. ListInstalledPrinters and
 * PrintText share the conversion from hundredths of an inch to millimetres used to describe and
 * pick paper sizes.
 */
using System.Runtime.InteropServices;
using System.Text.Json;

namespace TorlaRia;

/// <summary>
/// Host object exposed to the JS app.
/// Most methods return JSON strings so the JS side can parse cleanly.
/// </summary>
[ComVisible(true)]
[ClassInterface(ClassInterfaceType.AutoDual)]
public class PosHost
{
    /// <summary>
    /// Returns a constant so the script can check that the host object is reachable.
    /// </summary>
    public string Ping() => "ok";

    /// <summary>
    /// Write a JSON backup to %LOCALAPPDATA%\TorlaRia\backups\auto-YYYY-MM-DD.json
    /// Returns JSON { ok: bool, path: string, size: number } or { ok:false, error }
    /// </summary>
    public string WriteBackup(string contents)
    {
        try
        {
            // The same folder path is rebuilt in ReadLatestBackup and ListBackups, so all three
            // must change together.
            var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorlaRia", "backups");
            System.IO.Directory.CreateDirectory(dir);
            // The name comes from the UTC date, so there is one file per UTC day and a second call
            // on the same day overwrites the first.
            var date = DateTime.UtcNow.ToString("yyyy-MM-dd");
            var file = $"auto-{date}.json";
            var path = System.IO.Path.Combine(dir, file);
            // A null payload is written as an empty file instead of failing.
            System.IO.File.WriteAllText(path, contents ?? "");
            // Prune old backups (keep last 30 days of auto-*)
            try
            {
                // Age is judged by last write time, not by the date in the name; the file just
                // written has a fresh timestamp and is therefore never removed here.
                var cutoff = DateTime.UtcNow.AddDays(-30);
                foreach (var f in System.IO.Directory.GetFiles(dir, "auto-*.json"))
                {
                    if (System.IO.File.GetLastWriteTimeUtc(f) < cutoff)
                        System.IO.File.Delete(f);
                }
            }
            catch { /* pruning is best-effort */ }
            // size is the string's character count, which can differ from the UTF-8 byte size that
            // WriteAllText puts on disk.
            return JsonSerializer.Serialize(new { ok = true, path, size = (contents ?? "").Length });
        }
        catch (Exception ex)
        {
            return JsonSerializer.Serialize(new { ok = false, error = ex.Message });
        }
    }

    /// <summary>
    /// Read the most recent auto-*.json backup. Returns JSON { ok, path, mtime, data }.
    /// </summary>
    public string ReadLatestBackup()
    {
        try
        {
            var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorlaRia", "backups");
            if (!System.IO.Directory.Exists(dir))
                return JsonSerializer.Serialize(new { ok = false, error = "no backup folder" });
            // Newest is decided by last write time, so a renamed or copied older file can win over
            // the name with the latest date.
            var latest = System.IO.Directory.GetFiles(dir, "auto-*.json")
                .OrderByDescending(f => System.IO.File.GetLastWriteTimeUtc(f))
                .ToList();
            if (latest.Count == 0)
                return JsonSerializer.Serialize(new { ok = false, error = "no backups found" });
            var path = latest[0];
            var json = System.IO.File.ReadAllText(path);
            // data carries the file text as a JSON string, so the script must parse the result and
            // then parse data a second time.
            return JsonSerializer.Serialize(new {
                ok = true,
                path,
                mtime = System.IO.File.GetLastWriteTimeUtc(path).ToString("o"),
                data = json
            });
        }
        catch (Exception ex)
        {
            return JsonSerializer.Serialize(new { ok = false, error = ex.Message });
        }
    }

    /// <summary>
    /// List all auto-*.json backups. Returns an array of {file, mtime, size}.
    /// </summary>
    public string ListBackups()
    {
        try
        {
            var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorlaRia", "backups");
            // A missing folder is treated as an empty list, not as an error.
            if (!System.IO.Directory.Exists(dir))
                return JsonSerializer.Serialize(new List<object>());
            var list = System.IO.Directory.GetFiles(dir, "auto-*.json")
                .OrderByDescending(f => System.IO.File.GetLastWriteTimeUtc(f))
                .Select(f => new { file = System.IO.Path.GetFileName(f), mtime = System.IO.File.GetLastWriteTimeUtc(f).ToString("o"), size = new System.IO.FileInfo(f).Length })
                .Cast<object>()
                .ToList();
            return JsonSerializer.Serialize(list);
        }
        catch (Exception ex)
        {
            // On failure this returns an object, not an array, so callers have to check the shape
            // before iterating.
            return JsonSerializer.Serialize(new { error = ex.Message });
        }
    }

    /// <summary>
    /// Produces a JSON array with one entry per installed printer, carrying capabilities, a
    /// category and its paper sizes; a printer that throws becomes an entry holding only name and
    /// error.
    /// </summary>
    public string ListInstalledPrinters()
    {
        var list = new List<object>();
        string defaultName = "";
        // The default name is read once and matched case-insensitively below; if it cannot be
        // read, no printer is flagged as default.
        try { defaultName = new System.Drawing.Printing.PrinterSettings().PrinterName; } catch { }
        try {
            foreach (string name in System.Drawing.Printing.PrinterSettings.InstalledPrinters) {
                // Each printer has its own try, so one broken driver does not hide the others.
                try {
                    var ps = new System.Drawing.Printing.PrinterSettings { PrinterName = name };
                    var papers = new List<object>();
                    foreach (System.Drawing.Printing.PaperSize p in ps.PaperSizes) {
                        try {
                            // PaperSize reports hundredths of an inch and one hundredth is 0.254
                            // mm, so a width of 315 becomes 80.0 mm.
                            papers.Add(new {
                                name = p.PaperName ?? "",
                                kind = p.Kind.ToString(),
                                widthMm = Math.Round(p.Width * 0.254, 1),
                                heightMm = Math.Round(p.Height * 0.254, 1)
                            });
                        } catch {}
                    }
                    list.Add(new {
                        name = name,
                        isDefault = string.Equals(name, defaultName, StringComparison.OrdinalIgnoreCase),
                        isValid = ps.IsValid,
                        duplex = ps.CanDuplex,
                        color = ps.SupportsColor,
                        maxCopies = ps.MaximumCopies,
                        category = Categorize(name, papers),
                        papers = papers
                    });
                } catch (Exception ex) {
                    list.Add(new { name = name, error = ex.Message });
                }
            }
        } catch (Exception ex) { return JsonSerializer.Serialize(new { error = ex.Message }); }
        return JsonSerializer.Serialize(list);
    }

    public string GetDefaultPrinter()
    {
        // Any failure or null name yields an empty string.
        try { return new System.Drawing.Printing.PrinterSettings().PrinterName ?? ""; } catch { return ""; }
    }

    /// <summary>
    /// Checks are ordered: name keywords for virtual, label and thermal printers come first, then
    /// any paper 90 mm wide or narrower marks the printer thermal, and only after that are laser
    /// and inkjet keywords tried.
    /// </summary>
    private static string Categorize(string name, List<object> papers) {
        string n = (name ?? "").ToLowerInvariant();
        if (n.Contains("xps") || n.Contains("pdf") || n.Contains("onenote") || n.Contains("fax") || n.Contains("microsoft print")) return "virtual";
        if (n.Contains("zebra") || n.Contains("dymo") || n.Contains("brother ql") || n.Contains("label")) return "label";
        if (n.Contains("thermal") || n.Contains("epson tm") || n.Contains("star tsp") || n.Contains("bixolon") || n.Contains("rp80")) return "thermal";
        try {
            foreach (var p in papers) {
                // The papers list holds anonymous objects, so the width is read through dynamic;
                // if that fails, the paper test is skipped and name matching continues.
                double w = Convert.ToDouble(((dynamic)p).widthMm);
                if (w > 0 && w <= 90) return "thermal";
            }
        } catch {}
        if (n.Contains("laser") || n.Contains("officejet") || n.Contains("envy") || n.Contains("hp ") || n.Contains("canon") || n.Contains("brother dcp") || n.Contains("brother mfc")) return "laser";
        if (n.Contains("inkjet") || n.Contains("deskjet")) return "inkjet";
        return "other";
    }

    public string PrintText(string printerName, string text, int paperWidthMm)
    {
        int linesPrinted = 0;
        int pagesPrinted = 0;
        try
        {
            // Empty input still prints a placeholder line instead of a blank job.
            if (string.IsNullOrEmpty(text)) text = "(no content)";

            var ps = new System.Drawing.Printing.PrinterSettings { PrinterName = printerName ?? "" };
            if (!ps.IsValid)
                return JsonSerializer.Serialize(new { ok = false, error = "Printer not valid: " + printerName });

            // "\r\n" is replaced before a lone "\r" so Windows line endings do not turn into two
            // breaks.
            text = (text ?? "").Replace("\r\n", "\n").Replace("\r", "\n");
            var lines = text.Split('\n');

            var doc = new System.Drawing.Printing.PrintDocument();
            doc.PrinterSettings = ps;
            doc.DocumentName = "TORLARIA Receipt";

            // A paper is chosen when its converted width is within 5 mm of the request: asking for
            // 80 with a paper width of 300 gives 76.2 mm, a 3.8 mm gap, so it matches. The first
            // match wins, and if none matches the printer's default paper stays.
            if (paperWidthMm > 0) {
                foreach (System.Drawing.Printing.PaperSize p in ps.PaperSizes) {
                    if (Math.Abs(p.Width * 0.254 - paperWidthMm) < 5) {
                        doc.DefaultPageSettings.PaperSize = p;
                        break;
                    }
                }
            }
            // Margins are in hundredths of an inch, so 25 is a quarter inch on each side.
            doc.DefaultPageSettings.Margins = new System.Drawing.Printing.Margins(25, 25, 25, 25);
            doc.OriginAtMargins = true;

            // Kept outside the handler so the position survives from one PrintPage call to the
            // next and each page resumes where the previous one stopped.
            int currentLine = 0;
            doc.PrintPage += (sender, ev) => {
                using var font = new System.Drawing.Font("Courier New", 10f, System.Drawing.FontStyle.Regular);
                using var brush = new System.Drawing.SolidBrush(System.Drawing.Color.Black);
                float y = 0; // the origin already sits at the top-left margin
                float lineH = font.GetHeight(ev.Graphics!);
                // A line is drawn only if it fits completely within the margin height; the rest
                // moves to the next page.
                while (currentLine < lines.Length && y + lineH <= ev.MarginBounds.Height) {
                    string ln = lines[currentLine] ?? "";
                    // An empty line is drawn as a space so it still takes up vertical room.
                    ev.Graphics!.DrawString(ln.Length == 0 ? " " : ln, font, brush, 0, y);
                    y += lineH;
                    currentLine++;
                    linesPrinted++;
                }
                ev.HasMorePages = currentLine < lines.Length;
                // Pages that request a follow-up are counted here and the final page is counted in
                // EndPrint, so a three-page job counts 2 + 1 = 3.
                if (ev.HasMorePages) pagesPrinted++;
            };
            doc.EndPrint += (s2, e2) => { pagesPrinted++; };
            doc.Print();
            return JsonSerializer.Serialize(new { ok = true, printed = ps.PrinterName, linesPrinted, pagesPrinted, totalLines = lines.Length });
        }
        catch (Exception ex)
        {
            // linesPrinted reports how far the job got before the exception.
            return JsonSerializer.Serialize(new { ok = false, error = ex.GetType().Name + ": " + ex.Message, linesPrinted });
        }
    }

    /// <summary>
    /// Open a URL in the system default browser.
    /// </summary>
    public string OpenUrl(string url)
    {
        try
        {
            if (string.IsNullOrEmpty(url)) return JsonSerializer.Serialize(new { ok = false, error = "no url" });
            if (!(url.StartsWith("http://") || url.StartsWith("https://")))
                return JsonSerializer.Serialize(new { ok = false, error = "scheme not allowed" });
            // UseShellExecute makes the OS open the URL with its registered handler instead of
            // trying to start it as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo {
                FileName = url,
                UseShellExecute = true
            });
            return JsonSerializer.Serialize(new { ok = true });
        }
        catch (Exception ex)
        {
            return JsonSerializer.Serialize(new { ok = false, error = ex.GetType().Name + ": " + ex.Message });
        }
    }
}
