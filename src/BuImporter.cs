/*
 * Runs one unattended batch import of booking files from a configured folder into a client through
 * the accounting library. DoImport loads and checks the configuration, refuses to run while the
 * global block file exists, collects candidate files, removes stale per-file locks, then opens the
 * library and, holding its lock, passes each file to ImportFile. ImportFile guards each file with
 * a sibling .lock file and hands it to ExecuteBuchungsImport, which configures and runs the
 * import, writes a log through WriteImportLogFile and, on failure, creates the block file and
 * optionally mails the log. Every later ImportFile call and every later run checks that block
 * file, so one failed file halts further processing until it is deleted. The configuration loaded
 * first is read by all later steps.
 */
using Dorrinex.InteropContainer.ReWe;
using Dorrinex.Sys.Win32;
using RConnect.Definitions;
using RConnect.Definitions.Fibu;
using rconnectfibu;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Mail;
using System.Threading;

namespace Dorrinex.App.ReWe.BuImporter
{
    /// <summary>
    /// Holds the library connector, released by Dispose, and the per-run file lists that DoImport
    /// and ImportFile fill.
    /// </summary>
    class BuImporter : IDisposable
    {
        /// <summary>
        /// Block file name inside the import folder; its .lock extension keeps it out of the import
        /// list built in DoImport.
        /// </summary>
        private const string BlockFileName = "_ERROR.lock";

        private readonly string _configFile;
        /// <summary>
        /// Full block file path, set by DoImport before any file is processed; ImportFile and
        /// ExecuteBuchungsImport depend on it being set.
        /// </summary>
        private string _blockFile;
        /// <summary>
        /// Filled by LoadValidateConfigFile; every later step reads it, so the configuration must
        /// be loaded first.
        /// </summary>
        private BuImporterDaten _daten;
        /// <summary>
        /// Files for the current pass; for the delayed pass its contents are replaced by the
        /// delayed files.
        /// </summary>
        private readonly List<string> _importFiles = new List<string>();
        /// <summary>
        /// Files skipped because their .lock file already existed; DoImport retries them once after
        /// a pause.
        /// </summary>
        private readonly List<string> _importFilesDelayed = new List<string>();
        /// <summary>
        /// DoImport obtains the library session from this connector; Dispose releases it.
        /// </summary>
        private rconnect.BOLibraryConnector _connector = new rconnect.BOLibraryConnector();

        /// <summary>
        /// Only stores the path; the file is read later by LoadValidateConfigFile.
        /// </summary>
        public BuImporter(string configFile)
        {
            Static.TraceInfo(@"Ctor(): configFile={0}.", configFile);
            _configFile = configFile;
        }

        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Nulling after disposal makes a second Dispose call do nothing.
                if (_connector != null)
                {
                    _connector.Dispose();
                    _connector = null;
                }
            }
        }

        #endregion IDisposable

        /// <summary>
        /// Returns 0 when no import files exist, otherwise the value of the last ImportFile call (0
        /// means success); it stays -1 when the configuration, the block file or the library
        /// connection stops the run before any file is processed.
        /// </summary>
        public int DoImport()
        {
            Static.TraceInfo(@"DoImport().");

            int result = -1;
            if (LoadValidateConfigFile())
            {
                // The block file lives in the import folder itself, so blocking applies per import
                // folder.
                _blockFile = Path.Combine(_daten.ImportPfad, BlockFileName);
                if (!File.Exists(_blockFile))
                {
                    // The pattern may also match the importer's own side files, so lock, log and
                    // cfg files are filtered out; by default the logs are written next to the
                    // import files (see WriteImportLogFile).
                    var files = Directory.EnumerateFiles(_daten.ImportPfad, _daten.ImportDateiPattern);
                    foreach (var file in files)
                    {
                        if (!file.EndsWith(@".lock", StringComparison.CurrentCultureIgnoreCase)
                             && !file.EndsWith(@".log", StringComparison.CurrentCultureIgnoreCase)
                             && !file.EndsWith(@".cfg", StringComparison.CurrentCultureIgnoreCase))
                        {
                            _importFiles.Add(file);
                        }
                    }

                    // Timeout für Lockfile einhalten
                    if (_daten.LockTimeoutInHours > 0)
                    {
                        var lockFiles = Directory.EnumerateFiles(_daten.ImportPfad, @"*.lock");
                        foreach (var lockFile in lockFiles)
                        {
                            // Uses last access time; e.g. with LockTimeoutInHours 2, a lock last
                            // touched 3 hours ago is deleted, so its data file, already in the
                            // list, is imported in this run. Delete errors are only traced.
                            if ((DateTime.Now - File.GetLastAccessTime(lockFile)).TotalHours >= _daten.LockTimeoutInHours)
                            {
                                Static.TraceInfo(@"Timeout für Lockfile {0} abgelaufen. Lösche...", lockFile);
                                try { File.Delete(lockFile); } catch (Exception ex) { Static.TraceError("Fehler beim Löschen von {0}:\n{1}", lockFile, ex); }
                            }
                        }
                    }

                    if (_importFiles.Count > 0)
                    {
                        Static.TraceInfo(@"Verarbeite {0} Importdatei(en).", _importFiles.Count);
                        IBOLibrary library = null;
                        try
                        {
                            // LoadValidateConfigFile guarantees both database fields are set
                            // together, so either a named database is opened or the connector's
                            // default one.
                            if (!string.IsNullOrEmpty(_daten.DatabaseName)
                                 && !string.IsNullOrEmpty(_daten.DatabaseLogicalPath))
                            {
                                var info = new DatabaseInformation(_daten.DatabaseLogicalPath, _daten.DatabaseName);
                                library = _connector.GetLibrary(_daten.BBSUser, _daten.BBSPassword, info);
                            }
                            else
                            {
                                library = _connector.GetLibrary(_daten.BBSUser, _daten.BBSPassword);
                            }
                            if (library != null)
                            {
                                // The library lock is held across both passes and the 30-second
                                // wait; exceptions go to the catch below, which traces them as
                                // connection errors.
                                using (library.Lock()) // no error catching: let exceptions fall through
                                {
                                    foreach (var importFile in _importFiles)
                                    {
                                        // Each call overwrites result, so the returned value is
                                        // that of the last processed file; an earlier failure is
                                        // still recorded by the block file.
                                        result = ImportFile(importFile);
                                    }
                                    if (_importFilesDelayed.Count > 0)
                                    {
                                        // delay execution by 30 seconds for files that were locked
                                        Static.TraceInfo(@"Verzögerte Ausführung gelockter Dateien. Warte 30 Sekunden.");
                                        // Files whose lock still exists after this pause are added
                                        // to the delayed list again but are not retried a third
                                        // time.
                                        Thread.Sleep(30000);
                                        // Replacing the list contents lets the same loop rerun on
                                        // only the delayed files.
                                        _importFiles.Clear();
                                        _importFiles.AddRange(_importFilesDelayed);
                                        foreach (var importFile in _importFiles)
                                        {
                                            result = ImportFile(importFile);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                Static.TraceError(@"Fehler beim Verbinden mit der DORRINEX-Datenbank aufgetreten.");
                            }
                        }
                        catch (Exception ex)
                        {
                            Static.TraceError("Fehler beim Verbinden mit der DORRINEX-Datenbank aufgetreten:\n{0}", ex);
                        }
                        finally
                        {
                            // Closes the session after success, failure or exception, but only if
                            // it was actually opened.
                            if (library != null && library.IsOpen())
                            {
                                library.Close();
                            }
                        }
                    }
                    else
                    {
                        Static.TraceInfo(@"Keine Importdateien vorhanden.");
                        result = 0; // nix zu tun, aber ok
                    }
                }
                else
                {
                    Static.TraceError(@"Globale Blockdatei vorhanden. Bitte Fehler beseitigen und {0} löschen.", BlockFileName);
                }
            }
            else
            {
                Static.TraceError(@"Konfigurationsdatei fehlerhaft oder nicht vorhanden.");
            }

            return result;
        }

        /// <summary>
        /// Returns ExecuteBuchungsImport's value, or -1 when the block file exists, the file is
        /// gone or its lock is held; an error while moving or deleting after a successful import is
        /// only traced and the 0 is still returned.
        /// </summary>
        private int ImportFile(string fileName)
        {
            Static.TraceInfo(@"ImportFile(): fileName={0}.", fileName);

            int result = -1;
            // Checked again per file because a failed import earlier in this run creates the block
            // file; later files then return -1 untouched.
            if (!File.Exists(_blockFile))
            {
                if (File.Exists(fileName))
                {
                    // The lock shares the data file's base name, e.g. data.txt uses data.lock, so
                    // files differing only in extension share one lock; an existing lock sends the
                    // file to the delayed list.
                    var lockFile = Path.ChangeExtension(fileName, @".lock");
                    if (!File.Exists(lockFile))
                    {
                        try
                        {
                            // Import-Lockfile erstellen
                            File.Create(lockFile).Dispose();

                            // import it!
                            result = ExecuteBuchungsImport(fileName);

                            // erfolgreiche Importdateien sichern oder löschen
                            if (result == 0 && File.Exists(fileName))
                            {
                                // Backup needs both the flag and a path; otherwise the imported
                                // file is deleted so the pattern does not pick it up on the next
                                // run.
                                if (_daten.ImportDateienSichern && !string.IsNullOrEmpty(_daten.SicherungsPfad))
                                {
                                    if (!Directory.Exists(_daten.SicherungsPfad))
                                    {
                                        Static.TraceInfo(@"Lege Sicherungsverzeichnis {0} an.", _daten.SicherungsPfad);
                                        Directory.CreateDirectory(_daten.SicherungsPfad);
                                    }

                                    // A millisecond timestamp goes before the extension, e.g.
                                    // Buchung.txt becomes Buchung_<yyyyMMddTHHmmssfff>.txt, so
                                    // repeated imports of the same name get separate backups.
                                    var backupFile = Path.GetFileNameWithoutExtension(fileName)
                                                     + "_" + DateTime.Now.ToString(@"yyyyMMddTHHmmssfff")
                                                     + Path.GetExtension(fileName);
                                    backupFile = Path.Combine(_daten.SicherungsPfad, backupFile);
                                    // File.Move throws when the target exists, so a same-named
                                    // backup is removed first.
                                    if (File.Exists(backupFile))
                                    {
                                        Static.TraceInfo(@"Lösche bereits vorhandene Sicherungsdatei {0}.", backupFile);
                                        File.Delete(backupFile);
                                    }

                                    Static.TraceInfo(@"Verschiebe Importdatei {0} in Sicherungsverzeichnis.", fileName);
                                    File.Move(fileName, backupFile);

                                    Static.TraceInfo(@"Importdatei verschoben: " + fileName + @" => " + backupFile);
                                }
                                else
                                {
                                    Static.TraceInfo(@"Lösche Importdatei {0}.", fileName);
                                    File.Delete(fileName);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Static.TraceError("Fehler beim Locken/Verschieben/Löschen der Importdatei aufgetreten:\n{0}", ex);
                        }
                        finally
                        {
                            // delete lockfile
                            try { File.Delete(lockFile); } catch (Exception ex) { Static.TraceError("Fehler beim Löschen von {0}:\n{1}", lockFile, ex); }
                        }
                    }
                    else
                    {
                        Static.TraceInfo(@"Lock existiert, {0} übersprungen.", fileName);
                        // Only recorded here; DoImport decides when to retry.
                        _importFilesDelayed.Add(fileName);
                    }
                }
                else
                {
                    Static.TraceError("Importfile existiert nicht (mehr):\n{0}", fileName);
                }
            }

            return result;
        }

        /// <summary>
        /// Runs the library import for one file and maps its outcome to 0 for success or a nonzero
        /// code; on nonzero it writes the block file and optionally sends the error mail. Returns
        /// -1 if the file is missing or an exception occurs before StartImport returns.
        /// </summary>
        private int ExecuteBuchungsImport(string fileName)
        {
            Static.TraceInfo(@"ExecuteBuchungsImport(): fileName={0}.", fileName);

            int result = -1;
            if (File.Exists(fileName))
            {
                IBuchungsImport import = null;
                // Library-side backup is switched off below because ImportFile moves or deletes
                // the file itself after success; the three abort flags are fixed here, not read
                // from the configuration.
                try // do the import!
                {
                    import = new Buchungsimport();
                    import.AnhaengenAnDefaultStapelname = _daten.AnhaengenAnStapelNameDefault;
                    import.ASCIIFormat = _daten.ASCIIZeichensatz;
                    import.ConfigDatei = _daten.ConfigDatei;
                    // A month above 12 is clamped, e.g. month 14 gives the 1st of December of the
                    // configured year; a month or year of 0 or below leaves the default date
                    // unset.
                    if (_daten.ImportPeriode.Monat > 0 && _daten.ImportPeriode.Jahr > 0)
                    {
                        import.DefaultBuchungsdatum = new DateTime(_daten.ImportPeriode.Jahr, (_daten.ImportPeriode.Monat > 12 ? 12 : _daten.ImportPeriode.Monat), 1);
                    }
                    import.DefaultStapelname = _daten.StapelNameDefault;
                    import.ExclusiveIfPossible = _daten.ExklusivAusfuehren;
                    import.Mandantenwechsel = !_daten.KeinMandantenwechsel;
                    import.NurNeueKonten = _daten.NurNeueKonten;
                    import.SichernUndLoeschen = false;
                    import.SicherungsPfad = _daten.SicherungsPfad;
                    import.SofortAktualisieren = _daten.SofortAktualisieren;
                    import.Treibername = _daten.TreiberName;
                    import.Variante = _daten.ImportVariante;
                    import.BeiFehlernAbbrechenDefault = true;
                    import.BeiAktualisierungsfehlerAbbrechenDefault = false;
                    import.BeiTreiberfehlerAbbrechenDefault = true;
                    import.WarnungenUnterdrueckenDefault = _daten.WarnungenUnterdrueckenDefault;

                    result = import.StartImport(_daten.MandantNr, fileName);
                    // A return of 1000 counts as success, like 0.
                    if (result == 1000)
                    {
                        result = 0;
                    }

                    // Even a success code becomes the failure value -667 when the import reports
                    // an abort position of 0 or more.
                    if (result == 0 && import.AbbruchPosition > -1)
                    {
                        result = -667;
                    }

                    if (result != 0)
                    {
                        Static.TraceError(@"Beim Import sind Fehler aufgetreten: {0}. Stoppe weitere Verarbeitung.", result);
                        Static.TraceError("Abbruchposition: {0}", import.AbbruchPosition);
                        Static.TraceError("Weitere Informationen in Logdatei {0}", Path.GetFileNameWithoutExtension(fileName) + ".log");
                    }
                    else
                    {
                        Static.TraceInfo(@"Der Import wurde fehlerfrei ausgeführt.");
                    }

                    // The log is written for success and failure alike; its path is used below as
                    // the mail attachment.
                    var logFile = WriteImportLogFile(fileName, result, import);

                    if (result != 0)
                    {
                        // Subject Blockdatei und EMail
                        var subject = @"DORRINEX Active Import: Fehler aufgetreten, Verarbeitung ausgesetzt!";
                        var body = string.Format(@"Beim Import der Datei {0} sind Fehler aufgetreten, ", fileName);
                        body += "die Verarbeitung wurde ausgesetzt.\nBitte beseitigen Sie die Fehlerursache ";
                        body += string.Format("und löschen Sie im Anschluss die Blockdatei {0}.\n", BlockFileName);
                        body += @"Weitere Informationen finden Sie in der zugehörigen Logdatei.";

                        // create errorlock file
                        if (!File.Exists(_blockFile))
                        {
                            try
                            {
                                // The block file holds the same subject and body as the mail, so
                                // it explains itself to whoever finds it.
                                using (StreamWriter sw = File.CreateText(_blockFile))
                                {
                                    sw.WriteLine(subject);
                                    sw.WriteLine();
                                    sw.Write(body);
                                }
                            }
                            catch (Exception ex)
                            {
                                Static.TraceError("Fehler beim Erstellen der Blockdatei {0}:\n{1}", _blockFile, ex);
                            }
                        }

                        // send error mail
                        if (!string.IsNullOrEmpty(_daten.EMailBeiFehlern) && !string.IsNullOrEmpty(_daten.SMTPHost))
                        {
                            // Any mail error, whether address, attachment or SMTP, is only traced
                            // and leaves the block file in place.
                            try
                            {
                                using (SmtpClient client = new SmtpClient())
                                {
                                    using (MailMessage message = new MailMessage())
                                    {
                                        message.Priority = MailPriority.High;
                                        message.From = new MailAddress(@"noreply@importer.example", @"DORRINEX Active Import");

                                        message.Subject = subject;
                                        message.Body = body;
                                        // Recipients are separated by semicolons, e.g. two
                                        // addresses joined by ';' yield two To entries.
                                        foreach (var addr in _daten.EMailBeiFehlern.Split(';'))
                                        {
                                            message.To.Add(new MailAddress(addr));
                                        }
                                        using (Attachment att = new Attachment(logFile))
                                        {
                                            message.Attachments.Add(att);

                                            // Credentials are only set when a user is configured;
                                            // otherwise none are assigned.
                                            if (!string.IsNullOrEmpty(_daten.SMTPUser))
                                            {
                                                client.Credentials = new System.Net.NetworkCredential(_daten.SMTPUser, _daten.SMTPPassword);
                                            }
                                            client.Host = _daten.SMTPHost;
                                            // Port 0 keeps the SmtpClient default port.
                                            if (_daten.SMTPPort != 0)
                                            {
                                                client.Port = _daten.SMTPPort;
                                            }

                                            client.Send(message);
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Static.TraceError("Fehler beim Senden der EMail:\n{0}", ex);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Static.TraceError("Fehler beim BuchungsImport:\n{0}", ex);
                }
                finally
                {
                    ((IDisposable)import)?.Dispose();
                }
            }
            else
            {
                Static.TraceError("Importfile existiert nicht (mehr):\n{0}", fileName);
            }

            return result;
        }

        /// <summary>
        /// Builds the log path from the import file name, e.g. in\data.txt gives in\data.log, or
        /// data.log inside ImportLogPfad when that is set; the path is returned even when writing
        /// fails.
        /// </summary>
        private string WriteImportLogFile(string fileName, int result, IBuchungsImport import)
        {
            Static.TraceInfo(@"WriteImportLogFile(): fileName={0}, result={1}.", fileName, result);

            string logFile = Path.ChangeExtension(fileName, @".log");
            if (!string.IsNullOrEmpty(_daten.ImportLogPfad))
            {
                logFile = Path.Combine(_daten.ImportLogPfad, Path.GetFileName(logFile));
                Static.TraceInfo(@"Log in custom path: logfile={0}.", logFile);
            }

            try
            {
                // An old log from an earlier import of the same name is replaced rather than
                // appended to.
                if (File.Exists(logFile))
                {
                    File.Delete(logFile);
                }

                using (StreamWriter sw = File.CreateText(logFile))
                {
                    if (result != 0)
                    {
                        sw.WriteLine(@"Beim Import sind Fehler aufgetreten: {0}.", result);
                        sw.WriteLine(@"Abbruchposition: {0}", import.AbbruchPosition);
                    }
                    else
                    {
                        sw.WriteLine(@"Der Import wurde fehlerfrei ausgeführt.");
                    }

                    foreach (string startMessage in import.Fehlermeldungen)
                    {
                        if (!string.IsNullOrEmpty(startMessage))
                        {
                            var message = startMessage;
                            // On success the library messages are kept but their 'FEHLER: ' prefix
                            // is removed, e.g. 'FEHLER: text' becomes 'text'.
                            if (result == 0)
                            {
                                message = message.Replace(@"FEHLER: ", @"");
                            }
                            sw.WriteLine(message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Static.TraceError("Fehler beim Schreiben von Logfile {0}:\n{1}", logFile, ex);
            }

            return logFile;
        }

        /// <summary>
        /// Loads the configuration into _daten and accepts it only if every check passes; the
        /// else-if chain stops at the first problem, traces only that one and leaves the result
        /// false.
        /// </summary>
        private bool LoadValidateConfigFile()
        {
            Static.TraceInfo(@"LoadValidateConfigFile(): _configFile={0}.", _configFile);

            var result = false;
            if (BuImporterDaten.LoadData(_configFile, ref _daten))
            {
                // Check all necessary configuration entries and their correlations:
                if (string.IsNullOrEmpty(_daten.ConfigDatei))
                {
                    Static.TraceError(@"cfg-Datei nicht angegeben.");
                }
                else if (string.IsNullOrEmpty(_daten.ImportPfad))
                {
                    Static.TraceError(@"Importpfad nicht angegeben.");
                }
                else if (_daten.ImportPeriode.Monat == 0 || _daten.ImportPeriode.Jahr == 0)
                {
                    Static.TraceError(@"Importperiode nicht angegeben.");
                }
                else if (string.IsNullOrEmpty(_daten.ImportVariante))
                {
                    Static.TraceError(@"Importvariante nicht angegeben (Dorrinex, WinFib, Datev, MTA, MCD, Extension, ...).");
                }
                else if (_daten.ImportVariante.Equals(@"Extension", StringComparison.CurrentCultureIgnoreCase)
                          && string.IsNullOrEmpty(_daten.TreiberName))
                {
                    Static.TraceError(@"Importvariante ""Extension"" gesetzt, aber Treibername nicht angegeben (Fibu ASCII-Import, ...).");
                }
                else if (_daten.MandantNr == 0)
                {
                    Static.TraceError(@"Mandantennummer nicht angegeben.");
                }
                else if (_daten.ImportDateienSichern && string.IsNullOrEmpty(_daten.SicherungsPfad))
                {
                    Static.TraceError(@"""ImportDateienSichern"" gesetzt, aber Sicherungspfad nicht angegeben.");
                }
                else if (!string.IsNullOrEmpty(_daten.EMailBeiFehlern) && string.IsNullOrEmpty(_daten.SMTPHost))
                {
                    Static.TraceError(@"""EMailBeiFehlern"" gesetzt, aber ""SMTPHost"" nicht angegeben.");
                }
                else if (!string.IsNullOrEmpty(_daten.DatabaseName) && string.IsNullOrEmpty(_daten.DatabaseLogicalPath))
                {
                    Static.TraceError(@"""DatabaseName"" gesetzt, aber ""DatabaseLogicalPath"" nicht angegeben.");
                }
                else if (!string.IsNullOrEmpty(_daten.DatabaseLogicalPath) && string.IsNullOrEmpty(_daten.DatabaseName))
                {
                    Static.TraceError(@"""DatabaseLogicalPath"" gesetzt, aber ""DatabaseName"" nicht angegeben.");
                }
                else if (_daten.ImportVariante.Equals(@"Extension", StringComparison.CurrentCultureIgnoreCase)
                          && _daten.TreiberName.Equals(@"Fibu ASCII-Import", StringComparison.CurrentCultureIgnoreCase))
                {
                    if (File.Exists(_daten.ConfigDatei))
                    {
                        try
                        {
                            var ini = new IniFile(_daten.ConfigDatei);
                            // The empty default makes a missing key count the same as an empty
                            // one.
                            if (string.IsNullOrEmpty(ini.ReadIni(@"Optionen", @"Autostart", @"")))
                            {
                                Static.TraceError(@"Importvariante ""Extension"" mit Treiber ""Fibu ASCII-Import"" bedingt ""Autostart""-Eintrag in der cfg-Datei.");
                            }
                            else
                            {
                                result = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            Static.TraceError("Fehler beim Validieren der cfg-Datei {0}:\n{1}", _daten.ConfigDatei, ex);
                        }
                    }
                }
                else
                {
                    result = true;
                }
            }
            else
            {
                Static.TraceError(@"Fehler beim Laden von {0}.", _configFile);
            }

            return result;
        }
    }
}
