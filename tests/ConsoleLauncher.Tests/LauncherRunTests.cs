using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace ConsoleLauncher.Tests
{
    // Runs the built ConsoleLauncher.exe under Mono against the stand-in servers of stubs/ (bash stubs/start).
    // Under Mono the Windows-only writability check throws after the version decision and ends the run;
    // a run that goes on is killed once the awaited line is in its debugLog.
    public class LauncherRunTests
    {
        static readonly string BuildDir = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
            "..", "..", "..", "..", "..", "src", "ConsoleLauncher", "bin", "Debug", "net48"));

        // Copies the exe alone into a new folder with a DEBUG file and the given launcher\ver and TEST file,
        // runs it with standard input closed until the log holds `awaited` (or, if null, until it exits),
        // and returns the log and whether the program ended by itself.
        static (string Log, bool Exited) Run(string? awaited, string? launcherVersion = null, bool test = false)
        {
            string dir = Directory.CreateTempSubdirectory("launcher-").FullName;
            try
            {
                File.Copy(Path.Combine(BuildDir, "ConsoleLauncher.exe"), Path.Combine(dir, "ConsoleLauncher.exe"));
                File.Copy(Path.Combine(BuildDir, "ConsoleLauncher.exe.config"), Path.Combine(dir, "ConsoleLauncher.exe.config"));
                File.WriteAllText(Path.Combine(dir, "DEBUG"), "");
                if (test)
                    File.WriteAllText(Path.Combine(dir, "TEST"), "");
                if (launcherVersion != null)
                {
                    Directory.CreateDirectory(Path.Combine(dir, "launcher"));
                    File.WriteAllText(Path.Combine(dir, "launcher", "ver"), launcherVersion);
                }

                var info = new ProcessStartInfo("mono", "ConsoleLauncher.exe")
                {
                    WorkingDirectory = dir,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                };
                info.Environment["MONO_IOMAP"] = "all";
                string logPath = Path.Combine(dir, "debugLog");
                using var process = Process.Start(info)!;
                process.StandardInput.Close();
                process.BeginOutputReadLine();

                var clock = Stopwatch.StartNew();
                while (!process.HasExited && clock.Elapsed < TimeSpan.FromSeconds(30)
                       && !(awaited != null && File.Exists(logPath) && File.ReadAllText(logPath).Contains(awaited)))
                    Thread.Sleep(100);
                bool exited = process.HasExited;
                if (!exited)
                    process.Kill(true);
                process.WaitForExit();
                return (File.Exists(logPath) ? File.ReadAllText(logPath) : "", exited);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void WithoutLauncherItAsksTheNextLoginServerAndDownloadsTheLauncher()
        {
            var (log, _) = Run("Downloading Launcher!");

            int failed = log.IndexOf("Can't connect to: https://login.gameportal.example/func/download_url.php");
            int domain = log.IndexOf("Download domain: https://download.gameportal.example/");
            int version = log.IndexOf("Newest launcher version is: 2.3");
            int download = log.IndexOf("Downloading Launcher!");
            Assert.True(failed >= 0 && failed < domain && domain < version && version < download, log);
        }

        [Fact]
        public void LauncherVersionDecidesBetweenReadyAndUpdate()
        {
            var (same, _) = Run("Launcher is ready.", launcherVersion: "2.3");
            Assert.Contains("Launcher is ready.", same);
            Assert.DoesNotContain("Updating Launcher!", same);
            Assert.DoesNotContain("Downloading Launcher!", same);

            var (sameMajor, _) = Run("Updating Launcher!", launcherVersion: "2.0");
            Assert.Contains("Updating Launcher!", sameMajor);
            Assert.DoesNotContain("Downloading Launcher!", sameMajor);
        }

        [Fact]
        public void TestFileUsesTheTestAddressAndExitsWhenItsVersionIsMissing()
        {
            var (log, exited) = Run(null, test: true);

            Assert.Contains("Download domain: https://download.gameportal.example/test/", log);
            Assert.Contains("Can't connect to: https://download.gameportal.example/test/pc/launcher/ver", log);
            Assert.True(exited, log);
        }
    }
}
