/*
 * Applies a pending update from an Update subfolder of the program directory and reports progress
 * through a log callback, showing any uncaught error in a native message box. The update is
 * described by a key=value text file giving a version, a ZIP file name and a SHA-256 checksum. The
 * ZIP is used only if the name is a bare file name and the hash matches. All entries are then
 * checked before anything is written, staged as .neu files next to their targets, and only then
 * swapped in. On success the version is written to Build.txt and the Update folder is deleted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace TelvoVan
{
    internal static class Starter
    {
        private static void Main()
        {
            // Log lines go to the console; any exception escaping Anwenden, for example from
            // reading update.txt, hashing or opening the ZIP, ends up as the text of a message
            // box.
            try { KleinesUpdate.Anwenden(AppDomain.CurrentDomain.BaseDirectory, Console.WriteLine); }
            catch (Exception ex) { NativeMessageBox.Show(ex.Message, "Elvenix"); }
        }
    }

    // Kleines Update: liegt in \Update eine update.txt mit Version/Datei/Pruefsumme
    // und eine ZIP, werden die Dateien nach Pruefung der Pruefsumme in den Ordner
    // entpackt, die Starter-EXE bleibt unberührt.
    internal static class KleinesUpdate
    {
        /// <summary>
        /// Returns quietly when there is no update.txt. Invalid name, missing ZIP, wrong checksum
        /// or a bad entry path delete the Update folder. A locked target or an extraction error
        /// keeps the folder, so the same update is retried on the next start.
        /// </summary>
        internal static void Anwenden(string programmOrdner, Action<string> log)
        {
            var updateOrdner = Path.Combine(programmOrdner, "Update");
            var txtPfad = Path.Combine(updateOrdner, "update.txt");
            if (!File.Exists(txtPfad)) { return; }

            var werte = LeseUpdateTxt(txtPfad);
            var version = Wert(werte, "Version");
            var datei = Wert(werte, "Datei");
            var pruefsumme = Wert(werte, "Pruefsumme");
            log("Kleines Update gefunden: Version " + version + ".");

            // The name must stay inside the Update folder: no separators, no colon for drive or
            // stream syntax, and no "..". A missing Datei key yields "" and is rejected here.
            if (datei.Length == 0 || datei.IndexOfAny(new[] { '\\', '/', ':' }) >= 0 || datei.Contains(".."))
            {
                log("Kleines Update: ungueltiger Dateiname, Update wird verworfen.");
                Verwerfen(updateOrdner, log);
                return;
            }
            var zipPfad = Path.Combine(updateOrdner, datei);
            if (!File.Exists(zipPfad))
            {
                log("Kleines Update: ZIP fehlt, Update wird verworfen.");
                Verwerfen(updateOrdner, log);
                return;
            }
            // BitConverter gives uppercase hex and the comparison ignores case, so
            // "sha256:ab12..." in update.txt matches too. A missing Pruefsumme is "" and never
            // matches.
            string ergebnis = "SHA256:" + Sha256(zipPfad);
            if (!string.Equals(ergebnis, pruefsumme, StringComparison.OrdinalIgnoreCase))
            {
                log("Kleines Update: Pruefsumme passt nicht, Update wird verworfen.");
                Verwerfen(updateOrdner, log);
                return;
            }

            var ziel = Path.GetFullPath(programmOrdner);
            using (var zip = ZipFile.OpenRead(zipPfad))
            {
                // Erst alle Eintraege pruefen, dann alles neben den Zieldateien
                // (.neu) entpacken und erst danach gemeinsam ersetzen, damit ein
                // Fehler beim Entpacken den Client nicht halb erneuert zuruecklaesst.
                var zuPatchen = new List<KeyValuePair<ZipArchiveEntry, string>>();
                foreach (var entry in zip.Entries)
                {
                    // Entries with an empty Name are folder entries whose FullName ends in '/';
                    // they carry no data.
                    if (string.IsNullOrEmpty(entry.Name)) { continue; }
                    // Matched on Name, not FullName, so these two files are skipped in every
                    // subfolder of the archive.
                    if (entry.Name.Equals("Client.dll", StringComparison.OrdinalIgnoreCase)
                        || entry.Name.Equals("Build.txt", StringComparison.OrdinalIgnoreCase))
                    {
                        log("Kleines Update: " + entry.FullName + " wird nicht ueberschrieben.");
                        continue;
                    }
                    // Example with ziel C:\App: "../x.dll" resolves to C:\x.dll and fails the
                    // first prefix test, while "Update/a.dll" resolves to C:\App\Update\a.dll and
                    // fails the second.
                    var zielPfad = Path.GetFullPath(Path.Combine(ziel, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                    // ein Eintrag darf nicht aus dem Programmordner ausbrechen
                    // (Zip Slip) - und nicht in den Update-Ordner selbst
                    if (!zielPfad.StartsWith(ziel.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                        zielPfad.StartsWith(Path.GetFullPath(updateOrdner).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    {
                        log("Kleines Update: unzulaessiger Pfad in der ZIP (" + entry.FullName + "), Update wird verworfen.");
                        // Releases the ZIP's file handle before Verwerfen deletes the folder that
                        // contains it.
                        zip.Dispose();
                        Verwerfen(updateOrdner, log);
                        return;
                    }
                    if (string.Equals(zielPfad, Path.GetFullPath(Process.GetCurrentProcess().MainModule.FileName), StringComparison.OrdinalIgnoreCase))
                    {
                        log("Kleines Update: Elvenix.exe kann sich nicht selbst ersetzen und wird uebersprungen (dafuer Setup verwenden).");
                        continue;
                    }
                    // Nothing has been written yet at this point, and the Update folder is left in
                    // place for the next start.
                    if (IstGesperrt(zielPfad))
                    {
                        log("Kleines Update: " + zielPfad + " ist noch geoeffnet. Update folgt beim naechsten Start.");
                        return;
                    }
                    zuPatchen.Add(new KeyValuePair<ZipArchiveEntry, string>(entry, zielPfad));
                }

                var neuListe = new List<string>();
                try
                {
                    foreach (var paar in zuPatchen)
                    {
                        // Creates any subfolders that new entries need.
                        Directory.CreateDirectory(Path.GetDirectoryName(paar.Value));
                        string neu = paar.Value + ".neu";
                        // Overwriting allows leftover .neu files from an aborted earlier run.
                        paar.Key.ExtractToFile(neu, true);
                        neuListe.Add(neu);
                    }
                    foreach (var paar in zuPatchen)
                    {
                        string neu = paar.Value + ".neu";
                        // File.Replace needs an existing destination, so new files are moved
                        // instead; null means no backup copy is kept.
                        if (File.Exists(paar.Value)) { File.Replace(neu, paar.Value, null); }
                        else { File.Move(neu, paar.Value); }
                    }
                }
                catch (Exception ex)
                {
                    // Reste aufraeumen; bereits ersetzte Dateien bleiben ersetzt.
                    foreach (var n in neuListe) { try { if (File.Exists(n)) { File.Delete(n); } } catch { } }
                    // .neu files already swapped in no longer exist and are skipped by the
                    // cleanup; the Update folder stays.
                    log("Kleines Update: Fehler beim Entpacken (" + ex.Message + "). Update folgt beim naechsten Start.");
                    return;
                }
            }

            log("Kleines Update " + version + " wurde eingespielt.");
            // Build.txt holds the version plus CRLF as UTF-8 without BOM. A write failure is only
            // logged, and the folder is still removed.
            try { File.WriteAllText(Path.Combine(ziel, "Build.txt"), version + "\r\n", new UTF8Encoding(false)); }
            catch (Exception ex) { log("Kleines Update: Build.txt konnte nicht geschrieben werden (" + ex.Message + ")."); }
            Verwerfen(updateOrdner, log);
        }

        /// <summary>
        /// Trims each line and skips lines starting with '#' or with no '=' after the first
        /// character. Splitting on the first '=' turns "Version = 1.2" into key "Version" and value
        /// "1.2". Keys ignore case, and a repeated key keeps its last value.
        /// </summary>
        private static Dictionary<string, string> LeseUpdateTxt(string pfad)
        {
            var w = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var zeile in File.ReadAllLines(pfad, new UTF8Encoding(false)))
            {
                var t = zeile.Trim();
                var trenn = t.IndexOf('=');
                if (t.StartsWith("#") || trenn < 1) { continue; }
                w[t.Substring(0, trenn).Trim()] = t.Substring(trenn + 1).Trim();
            }
            return w;
        }

        /// <summary>
        /// Missing keys give "" so the callers can test lengths and compare without null checks.
        /// </summary>
        private static string Wert(Dictionary<string, string> werte, string schluessel)
        {
            string w;
            return werte.TryGetValue(schluessel, out w) ? w : string.Empty;
        }

        /// <summary>
        /// Hashes the file as a stream and returns 64 uppercase hex characters without separators.
        /// </summary>
        private static string Sha256(string pfad)
        {
            using (var sha = SHA256.Create())
            {
                using (var stream = File.OpenRead(pfad)) { return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty); }
            }
        }

        /// <summary>
        /// An exclusive read/write open fails if another process holds the file or if access is
        /// denied, and both count as locked. A file that does not exist yet cannot be locked.
        /// </summary>
        private static bool IstGesperrt(string pfad)
        {
            if (!File.Exists(pfad)) { return false; }
            try
            {
                using (new FileStream(pfad, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    return false;
                }
            }
            catch (IOException) { return true; }
            catch (UnauthorizedAccessException) { return true; }
        }

        /// <summary>
        /// Deletes the folder recursively, including the ZIP and update.txt. A failure is logged,
        /// never thrown.
        /// </summary>
        private static void Verwerfen(string updateOrdner, Action<string> log)
        {
            try { Directory.Delete(updateOrdner, true); }
            catch (Exception ex) { log("Kleines Update: Ordner konnte nicht geloescht werden (" + ex.Message + ")."); }
        }
    }

    // Fehlermeldung ueber die native MessageBox aus user32.dll (mit Fehlersymbol).
    internal static class NativeMessageBox
    {
        [DllImport("user32.dll", EntryPoint = "MessageBox", CharSet = CharSet.Unicode)]
        private static extern int MessageBox(IntPtr hWnd, string text, string caption, uint type);

        /// <summary>
        /// IntPtr.Zero shows the box without an owner window, and the call blocks until it is
        /// closed.
        /// </summary>
        internal static void Show(string text, string caption)
        {
            MessageBox(IntPtr.Zero, text, caption, 0x10u);
        }
    }
}
