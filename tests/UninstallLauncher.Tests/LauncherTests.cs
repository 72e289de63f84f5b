/*
 * Integration tests that copy the built launcher into a fresh installed folder, run it under
 * dotnet with TMPDIR set to a private temp folder, and check what it copied, started and logged.
 * Dispose deletes the whole per-instance root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Installer.InstallTools.Tests
{
    /// <summary>
    /// Runs the built launcher as an installer does: from its own installed folder, with TMPDIR
    /// pointed at a temp folder of the test's own.
    /// </summary>
    public class LauncherTests : IDisposable
    {
        /// <summary>
        /// A new GUID for each test class instance keeps tests from sharing folders.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        readonly string installed;
        readonly string temp;

        public LauncherTests()
        {
            installed = Directory.CreateDirectory(Path.Combine(root, "installed")).FullName;
            temp = Directory.CreateDirectory(Path.Combine(root, "temp")).FullName;
            // Only the dll and its runtimeconfig are copied, which is what dotnet needs to run the
            // launcher from the installed folder.
            foreach (var name in new[] { "UninstallLauncher.dll", "UninstallLauncher.runtimeconfig.json" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(installed, name));
        }

        public void Dispose() => Directory.Delete(root, true);

        string StandInLog => Path.Combine(temp, "Uninstall.log");

        string Run(params string[] args)
        {
            // The working directory is root, so the launcher does not start in its installed
            // folder.
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = root };
            start.ArgumentList.Add(Path.Combine(installed, "UninstallLauncher.dll"));
            foreach (var arg in args) start.ArgumentList.Add(arg);
            start.Environment["TMPDIR"] = temp;
            // Run returns once the launcher exits, and any process it started may still be
            // running.
            using (var launcher = Process.Start(start)) launcher.WaitForExit();
            return File.ReadAllText(Path.Combine(temp, @"\UninstallLauncher.log"));
        }

        void InstallStandIn()
        {
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Uninstall.exe"), Path.Combine(installed, "Uninstall.exe"));
        }

        [Fact]
        public void LaunchRunsTheCopiedUninstallerWithTheFirstArgumentOnly()
        {
            InstallStandIn();
            Directory.CreateDirectory(Path.Combine(installed, "data"));
            File.WriteAllText(Path.Combine(installed, "data", "product.txt"), "product");

            var log = Run("My Product", "extra");

            var copy = Assert.Single(Directory.GetDirectories(temp));
            Assert.True(Guid.TryParse(Path.GetFileName(copy), out _));
            Assert.Equal("product", File.ReadAllText(Path.Combine(copy, "data", "product.txt")));
            // Polls up to 50 times at 100 ms, about five seconds, because the started uninstaller
            // may write its log after the launcher has exited.
            for (int i = 0; i < 50 && !File.Exists(StandInLog); i++) Thread.Sleep(100);
            // An argument count of 1 followed by "My Product" shows that "extra" never reached the
            // uninstaller.
            Assert.Equal(copy + " (1) My Product\n", File.ReadAllText(StandInLog));
            Assert.Contains("Process started.", log);
        }

        [Fact]
        public void NoArgumentLogsTheUsageAndStartsNothing()
        {
            InstallStandIn();

            Run();
            var log = Run();

            // Splitting gives one more piece than there are occurrences, so 2 means both runs
            // wrote the message to the same log.
            Assert.Equal(2, log.Split("Command Line should be UninstallLauncher.exe <ProductName>.").Length - 1);
            Assert.Empty(Directory.GetDirectories(temp));
            Assert.False(File.Exists(StandInLog));
        }

        [Fact]
        public void NoUninstallerInTheInstalledFolderStartsNothing()
        {
            var log = Run("MyProduct");

            Assert.Contains(@"\Uninstall.exe still not existing after copy", log);
            Assert.DoesNotContain("Process started.", log);
            Assert.False(File.Exists(StandInLog));
        }
    }
}
