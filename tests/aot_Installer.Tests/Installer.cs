using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace aot_Installer.Tests
{
    // runs the built installer in a terminal under util-linux script, as a user does
    static class Installer
    {
        // serves a folder with python's http.server on a free loopback port; returns it and its address
        public static (Process Server, string Url) Serve(string folder)
        {
            var server = Process.Start(new ProcessStartInfo("python3", new[] { "-u", "-m", "http.server", "0", "--bind", "127.0.0.1", "--directory", folder })
            {
                RedirectStandardOutput = true
            });
            var port = Regex.Match(server.StandardOutput.ReadLine(), @"port (\d+)").Groups[1].Value;
            return (server, $"http://127.0.0.1:{port}/");
        }

        public static (int ExitCode, string Output) Run(string appdata, string pkgDir, params (string Prompt, string Keys)[] steps)
        {
            var dll = Path.Combine(AppContext.BaseDirectory, "aot_Installer.dll");
            var start = new ProcessStartInfo("script", new[] { "-qec", $"dotnet \"{dll}\"", "/dev/null" })
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            start.Environment["appdata"] = appdata;
            start.Environment["AOT_PKG_DIR"] = pkgDir;
            var output = new StringBuilder();
            using var process = Process.Start(start);
            process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            var seen = 0;
            foreach (var (prompt, keys) in steps)
            {
                // wait for the prompt's text after the last one before pressing its keys
                var deadline = DateTime.Now.AddSeconds(60);
                while (true)
                {
                    lock (output)
                    {
                        var at = output.ToString().IndexOf(prompt, seen, StringComparison.Ordinal);
                        if (at >= 0)
                        {
                            seen = at + prompt.Length;
                            break;
                        }
                    }
                    if (DateTime.Now > deadline || process.HasExited)
                    {
                        process.Kill(true);
                        throw new TimeoutException($"no \"{prompt}\" in:\n{output}");
                    }
                    Thread.Sleep(50);
                }
                process.StandardInput.Write(keys);
                process.StandardInput.Flush();
            }
            if (!process.WaitForExit(60000))
            {
                process.Kill(true);
            }
            process.WaitForExit();
            return (process.ExitCode, output.ToString());
        }
    }
}
