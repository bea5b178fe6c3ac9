/*
 * Tracing helpers: each message goes to a TraceSource named after the executing assembly, to the
 * console with a timestamp and, once SetLogFile has set a path, to the end of that log file.
 * TraceError adds an error marker and TraceInfo does not; the single-string overloads pass null
 * arguments, so their text is written without formatting.
 */
using Dorrinex.Diagnostics;
using System;
using System.IO;
using System.Reflection;

namespace Dorrinex.App.ReWe.BuImporter
{
    static class Static
    {
        #region constants

        internal static TraceSource Trace = new TraceSource(Assembly.GetExecutingAssembly().GetName().Name);
        /// <summary>
        /// Empty means file logging is off; SetLogFile sets it.
        /// </summary>
        private static string LogFile = string.Empty;

        #endregion constants

        // ==== Trace and Logging Methods =========================================================

        #region TraceAndLogging

        internal static void SetLogFile(string logFile)
        {
            // Stored first, so later traces use the path even if preparing the directory below
            // fails.
            LogFile = logFile;

            // create logfile directory if necessary
            try
            {
                var directory = Path.GetDirectoryName(LogFile);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // delete logfile if it's > 10 MB and recreate (= maxBytes)
                if (File.Exists(LogFile) && new FileInfo(LogFile).Length > 10 * Math.Pow(1024, 2))
                {
                    // Size cap: a file over 10 * 1024^2 = 10,485,760 bytes is deleted here and
                    // recreated by the next append, so older entries are lost.
                    File.Delete(LogFile);
                }
            }
            catch (Exception ex)
            {
                // Errors here go only to the trace source.
                Trace.TraceInformation("SetLogFile(): Fehler beim Setzen der Logdatei {0}:\n{1}", LogFile, ex);
            }
        }

        #region TraceError<handling>

        internal static void TraceError(string format, params object[] args)
        {
            Trace.TraceEvent(System.Diagnostics.TraceEventType.Error, 0, format, args);
            // Timestamp and marker are put in front of the format before formatting, e.g. 'Lock
            // {0}' becomes '<time>: [FEHLER] Lock {0}'.
            format = format.Insert(0, $@"{DateTime.Now.ToLongTimeString()}: [FEHLER] ");
            // With null args the text is printed as is, so braces in it are not treated as
            // placeholders.
            Console.WriteLine((args == null) ? format : string.Format(format, args));

            if (!string.IsNullOrEmpty(LogFile))
            {
                try
                {
                    format += Environment.NewLine;
                    // The newline is added to the format, so each call appends exactly one line.
                    File.AppendAllText(LogFile, (args == null) ? format : string.Format(format, args));
                }
                catch (Exception ex)
                {
                    // Failures here go only to trace and console, never back into this method, so
                    // logging cannot recurse.
                    var msg = $"TraceError(): Fehler beim Loggen in Datei {LogFile}:\n{ex}";
                    Trace.TraceInformation(msg);
                    Console.Write($@"{DateTime.Now.ToLongTimeString()}: ");
                    Console.WriteLine(msg);
                }
            }
        }

        internal static void TraceError(string text)
        {
            // Passing null makes args itself null, not an array holding null, which selects the
            // unformatted branches.
            TraceError(text, null);
        }

        #endregion TraceError<handling>

        #region TraceInfo<handling>

        internal static void TraceInfo(string format, params object[] args)
        {
            Trace.TraceInformation(format, args);
            // Same output path as TraceError, but without the error marker and with an information
            // event.
            format = format.Insert(0, $@"{DateTime.Now.ToLongTimeString()}: ");
            Console.WriteLine((args == null) ? format : string.Format(format, args));

            if (!string.IsNullOrEmpty(LogFile))
            {
                try
                {
                    format += Environment.NewLine;
                    File.AppendAllText(LogFile, (args == null) ? format : string.Format(format, args));
                }
                catch (Exception ex)
                {
                    var msg = $"TraceError(): Fehler beim Loggen in Datei {LogFile}:\n{ex}";
                    Trace.TraceInformation(msg);
                    Console.Write($@"{DateTime.Now.ToLongTimeString()}: ");
                    Console.WriteLine(msg);
                }
            }
        }

        internal static void TraceInfo(string text)
        {
            // As with TraceError, null args keep braces in the text, such as those in file names,
            // from being parsed.
            TraceInfo(text, null);
        }

        #endregion TraceInfo<handling>

        #endregion TraceAndLogging
    }
}
