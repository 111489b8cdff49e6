/*
 * xunit tests that drive the installer end to end in a pseudo-terminal and type keys at each
 * prompt it prints. Serve publishes files and a pkg.dir listing their urls from a local python
 * server, and must run before Run, which hands that list to the installer through AOT_PKG_DIR.
 * Each test then compares the installed files' bytes with the served ones, and Dispose kills both
 * processes and deletes the temp folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace aot_Installer.Tests
{
    // runs the built installer in a terminal under util-linux script, as a user does
    public class InstallerTests : IDisposable
    {
        /// <summary>
        /// xunit builds a new instance for each test, so every test starts with its own empty
        /// appdata and served folders.
        /// </summary>
        readonly string appdata = Directory.CreateTempSubdirectory().FullName;
        readonly string served = Directory.CreateTempSubdirectory().FullName;
        string pkgDir;
        Process server, installer;

        public void Dispose()
        {
            server?.Kill();
            // Kill(true) takes the whole tree, which reaches the dotnet process started under
            // script.
            installer?.Kill(true);
            Directory.Delete(appdata, true);
            Directory.Delete(served, true);
        }

        // serves the files with python's http.server on a free loopback port, with a pkg.dir of the listed names
        void Serve(string[] listed, params string[] files)
        {
            // port 0 lets the os pick a free port, and -u makes python print its serving line at
            // once instead of buffering it.
            server = Process.Start(new ProcessStartInfo("python3", new[] { "-u", "-m", "http.server", "0", "--bind", "127.0.0.1", "--directory", served }) { RedirectStandardOutput = true });
            var url = $"http://127.0.0.1:{Regex.Match(server.StandardOutput.ReadLine(), @"port (\d+)").Groups[1].Value}/";
            foreach (var name in files) File.WriteAllText(Path.Combine(served, name), $"contents of {name}");
            // a listed name with no served file gets a 404, which is how a failed download is set
            // up.
            File.WriteAllLines(Path.Combine(served, "pkg.dir"), listed.Select(name => url + name));
            pkgDir = url + "pkg.dir";
        }

        // writes each step's keys once its prompt shows after the last one
        (int ExitCode, string Output) Run(params (string Prompt, string Keys)[] steps)
        {
            // script gives the installer a terminal; -q keeps its banner out of the output, -e
            // passes the installer's exit code through, and /dev/null discards the typescript.
            var start = new ProcessStartInfo("script", new[] { "-qec", "dotnet aot_Installer.dll", "/dev/null" })
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            // the installer's default folder lives under appdata, so pointing it at the temp
            // folder keeps installs inside the test.
            start.Environment["appdata"] = appdata;
            start.Environment["AOT_PKG_DIR"] = pkgDir;
            var output = new StringBuilder();
            string Text() { lock (output) return output.ToString(); }
            installer = Process.Start(start);
            // output events arrive on another thread than the one polling Text, hence the lock on
            // both sides.
            installer.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            installer.BeginOutputReadLine();
            var seen = 0;
            foreach (var (prompt, keys) in steps)
            {
                Assert.True(SpinWait.SpinUntil(() => Text().IndexOf(prompt, seen) >= 0, 60000), $"no \"{prompt}\" in:\n{Text()}");
                // the search resumes after the prompt just answered, so text already matched can't
                // satisfy a later step.
                seen = Text().IndexOf(prompt, seen) + prompt.Length;
                installer.StandardInput.Write(keys);
                installer.StandardInput.Flush();
            }
            Assert.True(installer.WaitForExit(60000), $"still running:\n{Text()}");
            // the untimed wait also waits for the async output reader to finish, so Text holds
            // everything.
            installer.WaitForExit();
            return (installer.ExitCode, Text());
        }

        // through every step, typing the folder at its prompt and answering No to the path
        (int ExitCode, string Output) Install(string folder = "") => Run(("aot Installation Wizard", "\r"), ("Enter the path to install aot", folder + "\r"),
            ("Add aot to path?", "\x1b[B"), (">No<", "\r"), ("Installation complete.", "x"));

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
            var (exitCode, _) = Run(("aot Installation Wizard", "\x1b[A"), (">Exit<", "\r"));

            Assert.Equal(0, exitCode);
            // nothing written under appdata shows no install started.
            Assert.Empty(Directory.EnumerateFileSystemEntries(appdata));
        }

        [Fact]
        public void InstallToDefaultFolderDownloadsEveryListedFile()
        {
            var files = new[] { "aot.exe", "aot.dll" };
            Serve(files, files);

            var (exitCode, _) = Install();

            Assert.Equal(0, exitCode);
            AssertInstalled(Path.Combine(appdata, "aot"), files);
        }

        [Fact]
        public void FailedDownloadIsReportedAndTheRestGoOn()
        {
            Serve(new[] { "missing.dll", "aot.exe" }, "aot.exe");

            var (_, output) = Install();

            Assert.Contains("error:", output);
            // the error must come before completion, showing the install carried on past the
            // missing file.
            Assert.True(output.IndexOf("error:") < output.IndexOf("Installation complete."));
            AssertInstalled(Path.Combine(appdata, "aot"), "aot.exe");
        }

        [Fact]
        public void TypedFolderIsCreatedAndInstalledTo()
        {
            var folder = Path.Combine(appdata, "new", "aot");
            Serve(new[] { "aot.exe" }, "aot.exe");

            Install(folder);

            AssertInstalled(folder, "aot.exe");
        }

        [Fact]
        public void FolderThatCannotBeCreatedEndsTheInstall()
        {
            // a folder under a file can't be created
            File.WriteAllText(Path.Combine(appdata, "taken"), "");

            // only two steps, since the install must stop at the bad folder and never ask about
            // the path.
            var (exitCode, output) = Run(("aot Installation Wizard", "\r"), ("Enter the path to install aot", Path.Combine(appdata, "taken", "aot") + "\r"));

            Assert.NotEqual(0, exitCode);
            Assert.Contains("error:", output);
            Assert.DoesNotContain("Add aot to path?", output);
        }
    }
}
