/*
 * Drives the importer end to end. Each test starts from the Daten baseline, changes only what it
 * checks, writes booking files with ImportFile and calls Run. Run serializes the config to XML,
 * points Console.Out at a StringWriter, runs one DoImport pass and leaves the captured text in
 * _output. xUnit makes a new instance for every test, so each test has its own temp folder with an
 * import subfolder. The asserts check the return code, _output and the files left in the import,
 * archive and log folders.
 */
using Dorrinex.InteropContainer.ReWe;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Xunit;

// The tests read the program's trace from the console, which is one for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dorrinex.App.ReWe.BuImporter.Tests
{
    /// <summary>
    /// Runs whole import passes through BuImporter.DoImport on configs and booking files written
    /// into a new folder.
    /// </summary>
    public class BuImporterTests
    {
        /// <summary>
        /// The folder name is a GUID in "N" format (32 hex digits, no hyphens), so no two tests
        /// share a folder.
        /// </summary>
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        private readonly string _importPfad;
        /// <summary>
        /// Run sets this in its finally block, so it holds the last pass's output even when
        /// DoImport throws.
        /// </summary>
        private string _output;

        public BuImporterTests()
        {
            _importPfad = Directory.CreateDirectory(Path.Combine(_dir, @"import")).FullName;
        }

        /// <summary>
        /// The baseline passes every config rule that the theory below breaks one at a time. The
        /// period March 2026 turns an empty booking date into 01.03.2026. ConfigDatei points into
        /// _dir, but only the Fibu ASCII test writes that file.
        /// </summary>
        private BuImporterDaten Daten()
        {
            return new BuImporterDaten
            {
                ImportPfad = _importPfad,
                ImportDateiPattern = @"*.txt",
                ConfigDatei = Path.Combine(_dir, @"BuImporter.cfg"),
                ImportVariante = @"Dorrinex",
                MandantNr = 1,
                ImportPeriode = new ImportPeriode { Monat = 3, Jahr = 2026 },
            };
        }

        /// <summary>
        /// The full path is returned so that tests can check the file later or build its lock and
        /// log names from it.
        /// </summary>
        private string ImportFile(string name, string text)
        {
            var fileName = Path.Combine(_importPfad, name);
            File.WriteAllText(fileName, text);
            return fileName;
        }

        /// <summary>
        /// Writes the config as XML, runs one pass and keeps its console output in _output.
        /// </summary>
        private int Run(BuImporterDaten daten)
        {
            // The file name is always the same, so the second Run in the failure test overwrites
            // the first config.
            var config = Path.Combine(_dir, @"BuImporter.xml");
            using (var stream = File.Create(config))
            {
                new XmlSerializer(typeof(BuImporterDaten)).Serialize(stream, daten);
            }
            var console = new StringWriter();
            // The old writer is put back in finally, so a throwing DoImport can't leave the
            // console redirected for the next test. The captured text is read only after that.
            var previous = Console.Out;
            Console.SetOut(console);
            try
            {
                using (var importer = new BuImporter(config))
                {
                    return importer.DoImport();
                }
            }
            finally
            {
                Console.SetOut(previous);
                _output = console.ToString();
            }
        }

        #region Config

        [Fact]
        public void Config_MissingFileEndsRun_GoodConfigPassesOnToImport()
        {
            // The constructor accepts a missing file, and DoImport then returns -1. This call goes
            // through neither Run nor the redirect, so _output is not set until the next line. The
            // good config then returns 0 on an empty import folder.
            Assert.Equal(-1, new BuImporter(Path.Combine(_dir, @"fehlt.xml")).DoImport());
            Assert.Equal(0, Run(Daten()));
            Assert.Contains(@"Keine Importdateien vorhanden.", _output);
        }

        /// <summary>
        /// Each row breaks one rule by setting a single property through reflection, so the value
        /// must have the property's type: MandantNr gets the int 0 and ImportDateienSichern a bool.
        /// The lower-case "extension" row expects the driver-name message, because Daten leaves
        /// TreiberName null. An e-mail address needs SMTPHost, and DatabaseName and
        /// DatabaseLogicalPath are accepted only together.
        /// </summary>
        [Theory]
        [InlineData(@"ConfigDatei", null, @"cfg-Datei nicht angegeben.")]
        [InlineData(@"ImportPfad", @"", @"Importpfad nicht angegeben.")]
        [InlineData(@"ImportPeriode", null, @"Importperiode nicht angegeben.")]
        [InlineData(@"ImportVariante", null, @"Importvariante nicht angegeben")]
        [InlineData(@"ImportVariante", @"extension", @"Treibername nicht angegeben")]
        [InlineData(@"MandantNr", 0, @"Mandantennummer nicht angegeben.")]
        [InlineData(@"ImportDateienSichern", true, @"Sicherungspfad nicht angegeben.")]
        [InlineData(@"EMailBeiFehlern", @"fibu@example.com", @"""SMTPHost"" nicht angegeben.")]
        [InlineData(@"DatabaseName", @"Fibu", @"""DatabaseLogicalPath"" nicht angegeben.")]
        [InlineData(@"DatabaseLogicalPath", @"/daten", @"""DatabaseName"" nicht angegeben.")]
        public void Config_EachBrokenRuleEndsRunWithItsMessage(string property, object value, string message)
        {
            var daten = Daten();
            typeof(BuImporterDaten).GetProperty(property).SetValue(daten, value);

            Assert.Equal(-1, Run(daten));
            Assert.Contains(message, _output);
            // Every broken rule must give its own message and also the general config message.
            Assert.Contains(@"Konfigurationsdatei fehlerhaft oder nicht vorhanden.", _output);
        }

        /// <summary>
        /// The first row expects a lower-case section name and spaces around key and value to be
        /// accepted. In the second row the "Autostart=" entry has an empty value and is rejected.
        /// In the third row the key sits in another section.
        /// </summary>
        [Theory]
        [InlineData("[optionen]\n autostart = ja \n", 0)]
        [InlineData("[Optionen]\nAutostart=\n", -1)]
        [InlineData("[Andere]\nAutostart=ja\n", -1)]
        public void Config_FibuAsciiImportNeedsAutostartInCfg(string cfg, int result)
        {
            var daten = Daten();
            daten.ImportVariante = @"Extension";
            daten.TreiberName = @"Fibu ASCII-Import";
            File.WriteAllText(daten.ConfigDatei, cfg);

            Assert.Equal(result, Run(daten));
            // The Autostart message must appear exactly when the pass fails.
            Assert.Equal(result != 0, _output.Contains(@"bedingt ""Autostart""-Eintrag in der cfg-Datei."));
        }

        #endregion Config

        #region Import

        [Fact]
        public void Import_TwoGoodFilesAreArchivedAndLogged_OwnFilesAreLeft()
        {
            // The two trailing newlines leave an empty line, which the stub skips. b.txt has an
            // empty date field.
            ImportFile(@"a.txt", "15.03.2026;1200;8400;119,00;Rechnung\n\n");
            ImportFile(@"b.txt", ";1000;1200;50,00;Bareinzahlung\n");
            // With the pattern "*" these .log, .cfg and .lock files match as well; the listing
            // below expects them to be left in place.
            ImportFile(@"alt.log", @"");
            ImportFile(@"x.cfg", @"");
            ImportFile(@"y.lock", @"");
            var daten = Daten();
            daten.ImportDateiPattern = @"*";
            daten.ImportDateienSichern = true;
            daten.SicherungsPfad = Path.Combine(_dir, @"sicherung");

            Assert.Equal(0, Run(daten));
            // a.txt and b.txt are gone after archiving, and each has a .log file with the same
            // base name in the import folder.
            Assert.Equal(new[] { @"a.log", @"alt.log", @"b.log", @"x.cfg", @"y.lock" },
                         Directory.GetFiles(_importPfad).Select(Path.GetFileName).OrderBy(name => name));
            var archived = Directory.GetFiles(daten.SicherungsPfad).Select(Path.GetFileName).OrderBy(name => name).ToArray();
            Assert.Equal(2, archived.Length);
            // The regex fixes only the shape: base name, "_", 8 digits, "T", 9 digits and the old
            // extension, as in a_12345678T123456789.txt. Sorting by name puts a before b.
            Assert.Matches(@"^a_\d{8}T\d{9}\.txt$", archived[0]);
            Assert.Matches(@"^b_\d{8}T\d{9}\.txt$", archived[1]);
            // The log is a header line followed by each of the stub's messages, one per line, with
            // "\n" line ends.
            Assert.Equal("Der Import wurde fehlerfrei ausgeführt.\nZeile 1: 15.03.2026 1200 an 8400 119,00 gebucht.\n",
                         File.ReadAllText(Path.Combine(_importPfad, @"a.log")));
            // An empty date takes the first day of the import period.
            Assert.Contains(@"Zeile 1: 01.03.2026 1000 an 1200 50,00 gebucht.", File.ReadAllText(Path.Combine(_importPfad, @"b.log")));
        }

        [Fact]
        public void Import_WithoutArchiving_DeletesFile_LogGoesToImportLogPfad()
        {
            ImportFile(@"a.txt", "15.03.2026;1200;8400;119,00;Rechnung\n");
            var daten = Daten();
            daten.ImportLogPfad = Directory.CreateDirectory(Path.Combine(_dir, @"logs")).FullName;

            Assert.Equal(0, Run(daten));
            // Without ImportDateienSichern the file is deleted. With ImportLogPfad set, the log
            // goes there instead of beside the file, so the import folder ends up empty.
            Assert.Empty(Directory.GetFiles(_importPfad));
            Assert.StartsWith(@"Der Import wurde fehlerfrei ausgeführt.", File.ReadAllText(Path.Combine(daten.ImportLogPfad, @"a.log")));
        }

        #endregion Import

        #region Locks

        [Fact]
        public void Locks_StaleLockIsDeletedAndFileImportedInSameRun()
        {
            ImportFile(@"a.txt", "15.03.2026;1200;8400;119,00;Rechnung\n");
            var lockFile = ImportFile(@"a.lock", @"");
            // The lock's age is set through its last access time. At 3 hours against a 2-hour
            // timeout the lock counts as stale, so it is deleted and a.txt is imported without the
            // 30-second wait.
            File.SetLastAccessTime(lockFile, DateTime.Now.AddHours(-3));
            var daten = Daten();
            daten.LockTimeoutInHours = 2;

            Assert.Equal(0, Run(daten));
            // Only a.log remains, so the stale lock file is gone too.
            Assert.Equal(new[] { Path.Combine(_importPfad, @"a.log") }, Directory.GetFiles(_importPfad));
            Assert.DoesNotContain(@"Warte 30 Sekunden", _output);
        }

        [Fact]
        public void Locks_LockedFileIsSkippedAndImportedAfterWait()
        {
            var fileName = ImportFile(@"a.txt", "15.03.2026;1200;8400;119,00;Rechnung\n");
            var lockFile = ImportFile(@"a.lock", @"");
            // The task isn't awaited. It removes the lock after 5 s, during the importer's
            // 30-second wait, so the retry finds the file free. This test therefore takes at least
            // that long. With LockTimeoutInHours left at 0, the fresh lock is expected to be
            // honoured rather than deleted.
            Task.Run(() =>
            {
                Thread.Sleep(5000);
                File.Delete(lockFile);
            });

            Assert.Equal(0, Run(Daten()));
            Assert.Contains(@"Lock existiert, " + fileName + @" übersprungen.", _output);
            Assert.Contains(@"Warte 30 Sekunden", _output);
            Assert.False(File.Exists(fileName));
        }

        #endregion Locks

        #region Failure

        [Fact]
        public void Failure_BadLineBlocksFolder_MailsLog_NextRunStops()
        {
            // Binding to port 0 lets the OS pick a free port. The listener then releases it for
            // the SMTP server to take.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The -u flag turns off Python's output buffering. aiosmtpd listens on the chosen port
            // and prints each mail it receives to standard output, which the test reads. This
            // needs python3 at /usr/bin with aiosmtpd installed.
            var server = Process.Start(new ProcessStartInfo(@"/usr/bin/python3", $@"-u -m aiosmtpd -n -l 127.0.0.1:{port}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            try
            {
                // Polls up to 100 times at 100 ms (10 s in all) for the server to accept. If it
                // never does, the loop just ends and the mail asserts fail later.
                for (var tries = 0; !CanConnect(port) && tries < 100; tries++)
                {
                    Thread.Sleep(100);
                }
                var fileName = ImportFile(@"a.txt", "15.03.2026;1200;8400;119,00;Rechnung\n15.03.2026;12x0;8400;1,00;Tippfehler\n");
                var daten = Daten();
                daten.EMailBeiFehlern = @"fibu@example.com";
                daten.SMTPHost = @"127.0.0.1";
                daten.SMTPPort = port;

                Assert.Equal(1, Run(daten));
                Assert.True(File.Exists(fileName));
                // "Abbruchposition: 1" is the stub's zero-based index, while the stub's message
                // counts lines from 1 and says Zeile 2.
                Assert.Equal("Beim Import sind Fehler aufgetreten: 1.\nAbbruchposition: 1\n"
                             + "Zeile 1: 15.03.2026 1200 an 8400 119,00 gebucht.\n"
                             + "FEHLER: Zeile 2: Konto \"12x0\" oder Gegenkonto \"8400\" ungültig.\n",
                             File.ReadAllText(Path.ChangeExtension(fileName, @".log")));
                // The failed file stays in the import folder, and an _ERROR.lock for the whole
                // folder is left behind.
                Assert.True(File.Exists(Path.Combine(_importPfad, @"_ERROR.lock")));

                // The server is killed first because its standard output ends only when it exits;
                // ReadToEnd would block otherwise.
                server.Kill();
                var mail = server.StandardOutput.ReadToEnd();
                Assert.Contains(@"Subject: DORRINEX Active Import: Fehler aufgetreten, Verarbeitung ausgesetzt!", mail);
                // The mail carries the log as an attachment named a.log.
                Assert.Contains(@"name=a.log", mail);

                // With _ERROR.lock present, the next pass returns -1 before any file is handled;
                // the missing "ImportFile()" line shows this.
                Assert.Equal(-1, Run(daten));
                Assert.Contains(@"Globale Blockdatei vorhanden.", _output);
                Assert.DoesNotContain(@"ImportFile()", _output);
            }
            finally
            {
                // Stops the server if an assert failed before it was killed above.
                if (!server.HasExited)
                {
                    server.Kill();
                }
            }
        }

        /// <summary>
        /// The TcpClient constructor connects at once. A refused connection throws SocketException,
        /// which gives false.
        /// </summary>
        private static bool CanConnect(int port)
        {
            try
            {
                using (new TcpClient(@"127.0.0.1", port))
                {
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        #endregion Failure
    }
}
