/*
 * Tests the small-update routine in two ways: in-process through KleinesUpdate.Anwenden with a log
 * callback, and end to end by running the assembly that defines KleinesUpdate under mono as
 * Elvenix.exe. Each test instance works in its own temporary root containing a Programm folder,
 * and Dispose deletes that root recursively. LegeUpdateAn puts the ZIP at Update/u.zip next to an
 * update.txt that names the file, version 1.2.3 and the ZIP's SHA-256 hash. The tests then check
 * which files were written, left unchanged or removed, and which messages appeared.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using Xunit;

namespace TelvoVan.Tests
{
    public class StarterTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so each instance gets a separate
        /// folder.
        /// </summary>
        private readonly string wurzel = Path.Combine(Path.GetTempPath(), "Elvenix-" + Guid.NewGuid().ToString("N"));
        private readonly string programm;
        private readonly List<string> log = new List<string>();

        public StarterTests()
        {
            programm = Path.Combine(wurzel, "Programm");
            Directory.CreateDirectory(programm);
        }

        public void Dispose()
        {
            Directory.Delete(wurzel, true);
        }

        // Legt Update/u.zip mit diesem Inhalt und eine update.txt mit dessen Pruefsumme an.
        private string LegeUpdateAn(string datei, byte[] inhalt)
        {
            var zipPfad = Path.Combine(programm, "Update", "u.zip");
            Directory.CreateDirectory(Path.GetDirectoryName(zipPfad));
            File.WriteAllBytes(zipPfad, inhalt);
            // The hash is written as uppercase hex with BitConverter's dashes removed; for
            // example, bytes 0xAB and 0x01 become "AB01".
            var pruefsumme = BitConverter.ToString(SHA256.Create().ComputeHash(inhalt)).Replace("-", "");
            File.WriteAllText(Path.Combine(programm, "Update", "update.txt"), "# Test\r\nVersion=1.2.3\r\nDatei=" + datei + "\r\nPruefsumme=SHA256:" + pruefsumme + "\r\n");
            return zipPfad;
        }

        // Eine ZIP, in der jeder Eintrag "neu:" + seinen Namen enthaelt.
        private static byte[] Zip(params string[] eintraege)
        {
            var puffer = new MemoryStream();
            // The archive has to be disposed before ToArray, because its central directory is only
            // written on dispose; MemoryStream still allows ToArray after it has been closed.
            using (var zip = new ZipArchive(puffer, ZipArchiveMode.Create))
            {
                foreach (var name in eintraege)
                {
                    using (var w = new StreamWriter(zip.CreateEntry(name).Open())) { w.Write("neu:" + name); }
                }
            }
            return puffer.ToArray();
        }

        // Startet Elvenix.exe aus dem Programmordner unter Mono, gibt den Exit-Code zurueck.
        private int Starte(out string ausgabe, out string fehler)
        {
            var exe = Path.Combine(programm, "Elvenix.exe");
            // The copy gives the process Elvenix.exe as its name and places it inside the program
            // folder.
            File.Copy(typeof(KleinesUpdate).Assembly.Location, exe);
            var p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"")
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            ausgabe = p.StandardOutput.ReadToEnd();
            fehler = p.StandardError.ReadToEnd();
            p.WaitForExit();
            return p.ExitCode;
        }

        [Fact]
        public void StartSpieltKleinesUpdateEin()
        {
            File.WriteAllText(Path.Combine(programm, "Daten.txt"), "alt");
            // Client.dll and Build.txt are in the ZIP, but the assertions expect Client.dll not to
            // be written and Build.txt to hold the version from update.txt instead of the entry's
            // content.
            LegeUpdateAn("u.zip", Zip("Daten.txt", "Unter/Neu.txt", "Client.dll", "Build.txt"));

            string ausgabe, fehler;
            Assert.Equal(0, Starte(out ausgabe, out fehler));
            Assert.Contains("Kleines Update 1.2.3 wurde eingespielt.", ausgabe);
            Assert.Equal("neu:Daten.txt", File.ReadAllText(Path.Combine(programm, "Daten.txt")));
            Assert.Equal("neu:Unter/Neu.txt", File.ReadAllText(Path.Combine(programm, "Unter", "Neu.txt")));
            Assert.False(File.Exists(Path.Combine(programm, "Client.dll")));
            Assert.Equal("1.2.3\r\n", File.ReadAllText(Path.Combine(programm, "Build.txt")));
            Assert.False(Directory.Exists(Path.Combine(programm, "Update")));
        }

        [Fact]
        public void StartZeigtFehlerAlsMeldung()
        {
            var zipPfad = LegeUpdateAn("u.zip", new byte[] { 1, 2, 3 });
            // The expected text is whatever ZipFile.OpenRead throws on these three bytes, so the
            // test does not depend on the runtime's wording.
            var meldung = Record.Exception(() => ZipFile.OpenRead(zipPfad)).Message;

            string ausgabe, fehler;
            Assert.Equal(0, Starte(out ausgabe, out fehler));
            Assert.Contains("Elvenix: " + meldung, fehler);
        }

        /// <summary>
        /// The cases cover a file name with a folder part, a missing ZIP, an entry that climbs to
        /// the parent, and an entry aimed at the Update folder itself.
        /// </summary>
        [Theory]
        [InlineData("Unter/u.zip", "a.txt", "ungueltiger Dateiname")]
        [InlineData("fehlt.zip", "a.txt", "ZIP fehlt")]
        [InlineData("u.zip", "../x.txt", "unzulaessiger Pfad in der ZIP (../x.txt)")]
        [InlineData("u.zip", "Update/x.txt", "unzulaessiger Pfad in der ZIP (Update/x.txt)")]
        public void UngueltigesUpdateWirdVerworfen(string datei, string eintrag, string grund)
        {
            LegeUpdateAn(datei, Zip("a.txt", eintrag));

            KleinesUpdate.Anwenden(programm, log.Add);

            Assert.Contains(log, z => z.Contains(grund));
            // An empty program folder means the rejected update, including its Update folder, was
            // removed.
            Assert.Empty(Directory.GetFileSystemEntries(programm));
            // This also catches an entry such as ../x.txt being written next to Programm in the
            // temporary root.
            Assert.Equal(new[] { programm }, Directory.GetFileSystemEntries(wurzel));
        }

        [Fact]
        public void FalschePruefsummeVerwirftUpdate()
        {
            var zipPfad = LegeUpdateAn("u.zip", Zip("a.txt"));
            // Replacing the ZIP after its hash was taken leaves update.txt with a checksum that no
            // longer matches.
            File.WriteAllBytes(zipPfad, Zip("b.txt"));

            KleinesUpdate.Anwenden(programm, log.Add);

            Assert.Contains(log, z => z.Contains("Pruefsumme passt nicht"));
            Assert.Empty(Directory.GetFileSystemEntries(programm));
        }

        [Fact]
        public void GeoeffneteDateiVerschiebtUpdate()
        {
            var daten = Path.Combine(programm, "Daten.txt");
            File.WriteAllText(daten, "alt");
            LegeUpdateAn("u.zip", Zip("Daten.txt"));

            // FileShare.Read blocks writers while the stream is open, so the update has to be
            // postponed: Daten.txt keeps its old content and update.txt stays for a later start.
            using (new FileStream(daten, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                KleinesUpdate.Anwenden(programm, log.Add);
            }

            Assert.Contains(log, z => z.Contains("noch geoeffnet"));
            Assert.Equal("alt", File.ReadAllText(daten));
            Assert.True(File.Exists(Path.Combine(programm, "Update", "update.txt")));
        }
    }
}
