/*
 * Runs the built BuImporter.exe under mono as a separate process with its standard output
 * redirected as UTF-8, so each test sees what a user sees at the console. The two logging tests
 * pass a config path that doesn't exist, so the program ends early but still writes its start and
 * stop lines. Each instance gets a fresh GUID-named temp folder for the log file and the missing
 * config.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace Dorrinex.App.ReWe.BuImporter.Tests
{
    /// <summary>
    /// Starts the built program as a process, the way a user does.
    /// </summary>
    public class ProgramTests
    {
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        private static Process Start(string arguments)
        {
            // The exe is expected beside the test assembly in the build output.
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"BuImporter.exe");
            // The exe path is quoted so that a folder name with spaces still makes one argument.
            return Process.Start(new ProcessStartInfo(@"mono", $@"""{exe}"" {arguments}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            });
        }

        [Fact]
        public void Usage_WithoutParameters_PrintsUsageAndWaitsInMessageBox()
        {
            using (var process = Start(@""))
            {
                try
                {
                    // Only the end of the line is checked, since each line has a prefix before the
                    // level tag. The process must still be running after 3 s; finally then kills
                    // it, so this test always takes about 3 s.
                    Assert.EndsWith(@": [FEHLER] Keine Parameter übergeben. Verwendung: BuImporter <Konfigdatei> [<Logdatei>]", process.StandardOutput.ReadLine());
                    Assert.False(process.WaitForExit(3000), @"the message box should keep the program open");
                }
                finally
                {
                    process.Kill();
                }
            }
        }

        [Fact]
        public void Logging_WithLogPath_CreatesFolderAndWritesEveryLineToFileAndConsole()
        {
            // The folder "neu" doesn't exist, so the program has to create it.
            var logFile = Path.Combine(_dir, @"neu", @"BuImporter.log");
            string output;
            using (var process = Start($@"""{Path.Combine(_dir, @"fehlt.xml")}"" ""{logFile}"""))
            {
                // The output is read to the end before WaitForExit, so a full pipe can't leave
                // both processes waiting on each other.
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }

            var lines = File.ReadAllLines(logFile);
            // TrimEnd drops the final newline so that Split leaves no empty last element; the file
            // must hold exactly the console lines.
            Assert.Equal(output.TrimEnd('\n').Split('\n'), lines);
            Assert.EndsWith($@"Logge nach {logFile}.", lines[0]);
            Assert.EndsWith(@"Starte BuImporter.", lines[1]);
            Assert.EndsWith(@"Stoppe BuImporter.", lines[lines.Length - 1]);
        }

        [Fact]
        public void Logging_WithoutLogPath_WritesNoFile()
        {
            using (var process = Start($@"""{Path.Combine(_dir, @"fehlt.xml")}"""))
            {
                Assert.Contains(@"Keine Logdatei angegeben: Logging inaktiv.", process.StandardOutput.ReadToEnd());
                process.WaitForExit();
            }
            // The folder must stay empty, which shows that no log file was written into it.
            Assert.Empty(Directory.GetFileSystemEntries(_dir));
        }
    }
}
