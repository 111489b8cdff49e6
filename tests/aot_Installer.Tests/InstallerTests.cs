using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace aot_Installer.Tests
{
    public class InstallerTests : IDisposable
    {
        readonly string appdata = Directory.CreateTempSubdirectory().FullName;
        readonly string served = Directory.CreateTempSubdirectory().FullName;
        Process server;

        public void Dispose()
        {
            server?.Kill();
            Directory.Delete(appdata, true);
            Directory.Delete(served, true);
        }

        // serves the given files with a pkg.dir that lists the listed names; returns pkg.dir's address
        string ServePackages(string[] listed, params string[] files)
        {
            (server, var url) = Installer.Serve(served);
            foreach (var name in files)
            {
                File.WriteAllText(Path.Combine(served, name), $"contents of {name}");
            }
            File.WriteAllLines(Path.Combine(served, "pkg.dir"), listed.Select(name => url + name));
            return url + "pkg.dir";
        }

        void AssertInstalled(string folder, params string[] files)
        {
            foreach (var name in files)
            {
                Assert.Equal(File.ReadAllBytes(Path.Combine(served, name)), File.ReadAllBytes(Path.Combine(folder, name)));
            }
        }

        [Fact]
        public void ExitAtWelcomeMenuEndsWithoutInstalling()
        {
            // up from next wraps to exit
            var (exitCode, output) = Installer.Run(appdata, null, ("aot Installation Wizard", "\x1b[A"), (">Exit<", "\r"));

            Assert.Equal(0, exitCode);
            Assert.Empty(Directory.EnumerateFileSystemEntries(appdata));
        }

        [Fact]
        public void InstallToDefaultFolderDownloadsEveryListedFile()
        {
            var files = new[] { "aot.exe", "aot.dll" };
            var pkgDir = ServePackages(files, files);

            var (exitCode, output) = Installer.Run(appdata, pkgDir, ("aot Installation Wizard", "\r"), ("Enter the path to install aot", "\r"),
                ("Add aot to path?", "\x1b[B"), (">No<", "\r"), ("Installation complete.", "x"));

            Assert.Equal(0, exitCode);
            AssertInstalled(Path.Combine(appdata, "aot"), files);
        }

        [Fact]
        public void FailedDownloadIsReportedAndTheRestGoOn()
        {
            var pkgDir = ServePackages(new[] { "missing.dll", "aot.exe" }, "aot.exe");

            var (exitCode, output) = Installer.Run(appdata, pkgDir, ("aot Installation Wizard", "\r"), ("Enter the path to install aot", "\r"),
                ("Add aot to path?", "\x1b[B"), (">No<", "\r"), ("Installation complete.", "x"));

            Assert.Contains("error:", output);
            Assert.True(output.IndexOf("error:") < output.IndexOf("Installation complete."));
            AssertInstalled(Path.Combine(appdata, "aot"), "aot.exe");
        }
    }
}
