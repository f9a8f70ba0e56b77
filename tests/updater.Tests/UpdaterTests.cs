/*
 * Runs the built updater end to end in throwaway app folders and checks the files, exit codes and
 * restarts it leaves behind. NewApp copies the stub executable into a fresh temp folder. WriteZip
 * packs update.zip there, and StartUpdater launches updater.dll through dotnet with that folder as
 * its working directory. Every launched process gets CPIDMI_SECONDS in its environment. Finish
 * waits at most sixty seconds and returns the exit code, while Starts counts the lines of
 * cpidMi.log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Xunit;

namespace updater.Tests
{
    // Each test runs the built updater in a fresh folder holding the stand-in of stubs/. All share the
    // process name cpidMi, so they stay in one class, whose tests xunit runs one at a time.
    public class UpdaterTests
    {
        /// <summary>
        /// Walks five folders up from the test binaries' folder to reach stubs/; the path is
        /// resolved once, when the class is first used.
        /// </summary>
        static readonly string Stub = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/cpidMi.exe"));

        static string NewApp()
        {
            // The app sits one level below a unique temp folder, so "../outside.txt" in the
            // escaping test points into that folder rather than into the shared temp root.
            string dir = Directory.CreateTempSubdirectory("updater").CreateSubdirectory("app").FullName;
            File.Copy(Stub, Path.Combine(dir, "cpidMi.exe"));
            return dir;
        }

        // Every entry gets mode 100755, so that a script in it can be started.
        static void WriteZip(string dir, params (string Name, string Text)[] entries)
        {
            using var zip = ZipFile.Open(Path.Combine(dir, "update.zip"), ZipArchiveMode.Create);
            foreach (var (name, text) in entries)
            {
                var entry = zip.CreateEntry(name);
                // The Unix mode is kept in the upper 16 bits of ExternalAttributes, hence the
                // shift.
                entry.ExternalAttributes = 0x81ED << 16;
                using var writer = new StreamWriter(entry.Open());
                writer.Write(text);
            }
        }

        static Process Start(string dir, string file, string args, int seconds)
        {
            var info = new ProcessStartInfo(file, args) { WorkingDirectory = dir };
            info.Environment["CPIDMI_SECONDS"] = seconds.ToString();
            return Process.Start(info)!;
        }

        static Process StartUpdater(string dir) => Start(dir, "dotnet", Path.Combine(AppContext.BaseDirectory, "updater.dll"), 0);

        // Starts the stand-in for the given seconds and gives it time to take the name cpidMi.
        static Process StartApp(string dir, int seconds)
        {
            var app = Start(dir, Path.Combine(dir, "cpidMi.exe"), "", seconds);
            // Without this pause the updater could start before the app is running and find
            // nothing to wait for.
            Thread.Sleep(500);
            return app;
        }

        static int Finish(Process updater)
        {
            Assert.True(updater.WaitForExit(60000));
            return updater.ExitCode;
        }

        static string Read(string dir, string name) => File.ReadAllText(Path.Combine(dir, name));

        // How many times cpidMi.exe started, after a short wait for the restarted stand-in's line.
        static int Starts(string dir, int expected)
        {
            string log = Path.Combine(dir, "cpidMi.log");
            // Polls up to 50 times at 100 ms, about five seconds, and stops early once the log
            // holds the expected number of lines.
            for (int i = 0; i < 50 && (!File.Exists(log) || File.ReadAllLines(log).Length < expected); i++)
                Thread.Sleep(100);
            // Returns the real count rather than expected, so extra starts make the assertion fail
            // too.
            return File.Exists(log) ? File.ReadAllLines(log).Length : 0;
        }

        [Fact]
        public void UpdateIsAppliedAndApplicationRestarted()
        {
            string dir = NewApp();
            File.WriteAllText(Path.Combine(dir, "app.cfg"), "old");
            // "docs/" ends in a slash and so is a directory entry, ahead of the file placed inside
            // it.
            WriteZip(dir, ("docs/", ""), ("docs/notes.txt", "notes"), ("app.cfg", "new"), ("cpidMi.exe", File.ReadAllText(Stub)));

            Finish(StartUpdater(dir));

            Assert.Equal("notes", Read(dir, "docs/notes.txt"));
            Assert.Equal("new", Read(dir, "app.cfg"));
            Assert.False(File.Exists(Path.Combine(dir, "update.zip")));
            // Exactly one start, since no app ran before the updater; this one is the restart.
            Assert.Equal(1, Starts(dir, 1));
        }

        [Fact]
        public void WaitsForApplicationToClose()
        {
            string dir = NewApp();
            WriteZip(dir, ("app.cfg", "new"));
            using var app = StartApp(dir, 4);
            var updater = StartUpdater(dir);

            // Two seconds into the app's four, the updater must still be waiting and must not have
            // extracted anything yet.
            Thread.Sleep(2000);
            Assert.False(updater.HasExited);
            Assert.False(File.Exists(Path.Combine(dir, "app.cfg")));

            Finish(updater);
            Assert.True(app.HasExited);
            Assert.Equal("new", Read(dir, "app.cfg"));
            // Two lines: the launch by StartApp and the restart by the updater.
            Assert.Equal(2, Starts(dir, 2));
        }

        [Fact]
        public void ApplicationIsKilledFromTheTwentyFirstPoll()
        {
            string dir = NewApp();
            WriteZip(dir, ("app.cfg", "new"));
            using var app = StartApp(dir, 120);
            try
            {
                var clock = Stopwatch.StartNew();
                Finish(StartUpdater(dir));

                Assert.True(app.HasExited);
                // The app would otherwise run 120 seconds, so finishing within 19 to 28 seconds
                // shows it was killed.
                Assert.InRange(clock.Elapsed.TotalSeconds, 19, 28);
                Assert.Equal("new", Read(dir, "app.cfg"));
                Assert.Equal(2, Starts(dir, 2));
            }
            finally
            {
                // Stops a 120-second process from outliving a failed assertion.
                if (!app.HasExited) app.Kill();
            }
        }

        [Fact]
        public void FailedUpdateStillRestartsApplication()
        {
            string missing = NewApp();
            // With no update.zip the updater exits with 1, yet the app is still started once.
            Assert.Equal(1, Finish(StartUpdater(missing)));
            Assert.Equal(1, Starts(missing, 1));

            string escaping = NewApp();
            WriteZip(escaping, ("../outside.txt", "x"));
            Assert.Equal(1, Finish(StartUpdater(escaping)));
            Assert.False(File.Exists(Path.Combine(escaping, "../outside.txt")));
            // The zip is kept after the rejected entry, and nothing is written outside the app
            // folder.
            Assert.True(File.Exists(Path.Combine(escaping, "update.zip")));
            Assert.Equal(1, Starts(escaping, 1));
        }
    }
}
