using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Xunit;

namespace updater.Tests
{
    // Every test runs the built updater in a fresh folder with the stand-in of stubs/. All share the
    // process name cpidMi, so they sit in one class, which xunit runs one test at a time.
    public class UpdaterTests
    {
        static readonly string Stub = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/cpidMi.exe"));

        static string NewApp()
        {
            string dir = Path.Combine(Directory.CreateTempSubdirectory("updater").FullName, "app");
            Directory.CreateDirectory(dir);
            File.Copy(Stub, Path.Combine(dir, "cpidMi.exe"));
            return dir;
        }

        // Each entry is (name, text); every entry gets mode 0755, so a script in it can be started.
        static void WriteZip(string dir, params (string Name, string Text)[] entries)
        {
            using var zip = ZipFile.Open(Path.Combine(dir, "update.zip"), ZipArchiveMode.Create);
            foreach (var (name, text) in entries)
            {
                var entry = zip.CreateEntry(name);
                entry.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
                using var writer = new StreamWriter(entry.Open());
                writer.Write(text);
            }
        }

        static Process Start(string file, string dir, int seconds, params string[] args)
        {
            var info = new ProcessStartInfo(file, args) { WorkingDirectory = dir };
            info.Environment["CPIDMI_SECONDS"] = seconds.ToString();
            return Process.Start(info)!;
        }

        static Process StartUpdater(string dir) =>
            Start("dotnet", dir, 0, Path.Combine(AppContext.BaseDirectory, "updater.dll"));

        static void Finish(Process updater) => Assert.True(updater.WaitForExit(60000), "updater still running");

        // Waits briefly for the restarted stand-in to log its start.
        static int Starts(string dir, int expected)
        {
            string log = Path.Combine(dir, "cpidMi.log");
            for (int i = 0; i < 50 && (!File.Exists(log) || File.ReadAllLines(log).Length < expected); i++)
                Thread.Sleep(100);
            return File.Exists(log) ? File.ReadAllLines(log).Length : 0;
        }

        [Fact]
        public void UpdateIsAppliedAndApplicationRestarted()
        {
            string dir = NewApp();
            File.WriteAllText(Path.Combine(dir, "app.cfg"), "old");
            WriteZip(dir, ("docs/", ""), ("docs/notes.txt", "notes"), ("app.cfg", "new"), ("cpidMi.exe", File.ReadAllText(Stub)));

            Finish(StartUpdater(dir));

            Assert.Equal("notes", File.ReadAllText(Path.Combine(dir, "docs/notes.txt")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(dir, "app.cfg")));
            Assert.False(File.Exists(Path.Combine(dir, "update.zip")));
            Assert.Equal(1, Starts(dir, 1));
        }

        [Fact]
        public void WaitsForApplicationToClose()
        {
            string dir = NewApp();
            WriteZip(dir, ("app.cfg", "new"));
            using var app = Start(Path.Combine(dir, "cpidMi.exe"), dir, 4);
            Thread.Sleep(500);
            var updater = StartUpdater(dir);

            Thread.Sleep(2000);
            Assert.False(updater.HasExited);
            Assert.False(File.Exists(Path.Combine(dir, "app.cfg")));

            Finish(updater);
            Assert.True(app.HasExited);
            Assert.Equal("new", File.ReadAllText(Path.Combine(dir, "app.cfg")));
            Assert.Equal(2, Starts(dir, 2));
        }

        [Fact]
        public void ApplicationIsKilledFromTheTwentyFirstPoll()
        {
            string dir = NewApp();
            WriteZip(dir, ("app.cfg", "new"));
            using var app = Start(Path.Combine(dir, "cpidMi.exe"), dir, 120);
            try
            {
                Thread.Sleep(500);
                var clock = Stopwatch.StartNew();
                Finish(StartUpdater(dir));

                Assert.True(app.HasExited);
                Assert.InRange(clock.Elapsed.TotalSeconds, 19, 28);
                Assert.Equal("new", File.ReadAllText(Path.Combine(dir, "app.cfg")));
                Assert.Equal(2, Starts(dir, 2));
            }
            finally
            {
                if (!app.HasExited) app.Kill();
            }
        }

        [Fact]
        public void FailedUpdateStillRestartsApplication()
        {
            string missing = NewApp();
            Finish(StartUpdater(missing));
            Assert.Equal(1, Starts(missing, 1));

            string escaping = NewApp();
            WriteZip(escaping, ("../outside.txt", "x"));
            Finish(StartUpdater(escaping));
            Assert.False(File.Exists(Path.Combine(escaping, "../outside.txt")));
            Assert.True(File.Exists(Path.Combine(escaping, "update.zip")));
            Assert.Equal(1, Starts(escaping, 1));
        }
    }
}
