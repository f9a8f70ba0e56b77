/*
 * Applies a zip-packaged update to the working directory and then relaunches the program it
 * updated. Main runs the steps in order: wait for the target process to exit (killing it if
 * needed), extract every archive entry over existing files, delete the archive, and start the
 * executable again. All paths are relative to the working directory, so the updater must run from
 * the folder holding both the executable and update.zip. The wait step gives up silently, so
 * extraction is attempted even if the target is still running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;

namespace updater
{
    static class Program
    {
        private const string TARGET_EXE = "cpidMi.exe";
        private const string UPDATE_ZIP = "update.zip";

        static async Task Main(string[] args)
        {
            try
            {
                await WaitForProcessToClose(TARGET_EXE);
                ExtractUpdate();
                CleanupUpdateFile();
                RestartApplication();
            }
            catch (Exception ex)
            {
                // Failures are reported and end with exit code 1, and the application is still
                // restarted even if the update aborts partway through extraction.
                Console.Error.WriteLine("Update failed: " + ex.Message);
                Environment.ExitCode = 1;
                try
                {
                    RestartApplication();
                }
                catch
                {
                }
            }
        }

        static async Task WaitForProcessToClose(string processName)
        {
            // GetProcessesByName expects a name without extension, so "cpidMi.exe" becomes
            // "cpidMi".
            string baseName = Path.GetFileNameWithoutExtension(processName);
            
            // Each attempt takes about one second. Attempts 0–19 only poll, and attempts 20–29
            // also kill any matches, so the loop lasts at most about 30 seconds before extraction
            // proceeds anyway.
            for (int attempts = 0; attempts < 30; attempts++)
            {
                var processes = Process.GetProcessesByName(baseName);
                
                if (processes.Length == 0)
                {
                    await Task.Delay(1000);
                    return;
                }

                if (attempts >= 20)
                {
                    foreach (var process in processes)
                    {
                        try
                        {
                            process.Kill();
                            // Each killed process gets up to 5 seconds to exit. Failures such as a
                            // process that has already exited are ignored.
                            process.WaitForExit(5000);
                        }
                        catch
                        {
                        }
                    }
                }

                await Task.Delay(1000);
            }
        }

        static void ExtractUpdate()
        {
            if (!File.Exists(UPDATE_ZIP))
            {
                throw new FileNotFoundException("Update file update.zip not found!");
            }

            string currentDir = Directory.GetCurrentDirectory();
            string baseDir = Path.GetFullPath(currentDir);
            // The trailing separator keeps the prefix check exact. Without it, a base of "C:\app"
            // would also accept "C:\app2\x".
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar))
            {
                baseDir += Path.DirectorySeparatorChar;
            }

            using (var archive = ZipFile.OpenRead(UPDATE_ZIP))
            {
                foreach (var entry in archive.Entries)
                {
                    // Entries with an empty Name are directory entries. Their folders are created
                    // on demand when files inside them are extracted.
                    if (string.IsNullOrEmpty(entry.Name))
                        continue;

                    // GetFullPath resolves ".." segments, so an entry like "../x.dll" lands
                    // outside baseDir and is rejected. That rejection aborts the whole extraction
                    // and leaves files already written in place.
                    string destinationPath = Path.GetFullPath(Path.Combine(currentDir, entry.FullName));
                    if (!destinationPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new IOException("Archive entry " + entry.FullName + " lies outside the working directory.");
                    }
                    
                    string? directoryPath = Path.GetDirectoryName(destinationPath);
                    if (!string.IsNullOrEmpty(directoryPath) && !Directory.Exists(directoryPath))
                    {
                        Directory.CreateDirectory(directoryPath);
                    }

                    // Existing files are replaced. A file still locked by a running process makes
                    // this throw.
                    entry.ExtractToFile(destinationPath, overwrite: true);
                }
            }
        }

        static void CleanupUpdateFile()
        {
            // A failed delete is ignored. The archive then stays and would be extracted again on a
            // later run.
            try
            {
                if (File.Exists(UPDATE_ZIP))
                {
                    File.Delete(UPDATE_ZIP);
                }
            }
            catch
            {
            }
        }

        static void RestartApplication()
        {
            try
            {
                // If the executable is missing, nothing is started and no error is reported.
                if (File.Exists(TARGET_EXE))
                {
                    ProcessStartInfo startInfo = new ProcessStartInfo
                    {
                        FileName = TARGET_EXE,
                        UseShellExecute = true,
                        WorkingDirectory = Directory.GetCurrentDirectory()
                    };

                    Process.Start(startInfo);
                }
            }
            catch
            {
                
            }
        }
    }
}
