/*
 * Command-line entry point: takes the configuration file path and an optional log file path,
 * resolves both to full paths, enables file logging when a log path is given and runs one import
 * through a disposable BuImporter. Without arguments it reports the usage in the trace and in a
 * message box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace Dorrinex.App.ReWe.BuImporter
{
    class Program
    {
        static void Main(string[] args)
        {
            var name = Process.GetCurrentProcess().ProcessName;
            if (args.Length != 0)
            {
                var configFile = string.Empty;
                var logFile = string.Empty;
                // Whatever resolved before an exception is kept: a bad config path stops the run,
                // while a bad log path only disables file logging.
                try
                {
                    configFile = Path.GetFullPath(args[0]);
                    logFile = (args.Length > 1 ? Path.GetFullPath(args[1]) : string.Empty);
                }
                catch (Exception ex)
                {
                    Static.TraceError("Fehler beim Auflösen der Parameterpfade:\n{0}", ex);
                }
                if (!string.IsNullOrEmpty(configFile))
                {
                    if (!string.IsNullOrEmpty(logFile))
                    {
                        // Must come before the following traces, since Static writes to a file
                        // only once its path is set.
                        Static.SetLogFile(logFile);
                        Static.TraceInfo(@"Logge nach {0}.", logFile);
                    }
                    else
                    {
                        Static.TraceInfo(@"Keine Logdatei angegeben: Logging inaktiv.");
                    }
 
                    Static.TraceInfo(@"Starte BuImporter.");
                    // The using block disposes the library connector even if DoImport throws.
                    using (BuImporter importer = new BuImporter(configFile))
                    {
                        importer.DoImport();
                    }
                    Static.TraceInfo(@"Stoppe BuImporter.");
                }
            }
            else
            {
                Static.TraceError(@"Keine Parameter übergeben. Verwendung: {0} <Konfigdatei> [<Logdatei>]", name);
                MessageBox.Show(string.Format(@"Keine Parameter übergeben. Verwendung: {0} <Konfigdatei> [<Logdatei>]", name), name);
            }
        }
    }
}
