/*
 * Runs a console installer in which the arrow-key menu in NextPrev gates each choice. The user
 * picks an install folder, which replaces the default under the roaming appdata folder and is
 * created if absent, and can append that folder to the user PATH. It then fetches a text list of
 * URLs and downloads each file into the folder with the shared WebClient while LoadingAnimation
 * spins on the same console line. The static aotPath is shared state and must be final before the
 * PATH and download steps read it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace aot_Installer
{
    class Program
    {
        /// <summary>
        /// Shared client for the file downloads; each download is awaited before the next starts,
        /// so it never handles two at once.
        /// </summary>
        public static WebClient dl = new WebClient();
        /// <summary>
        /// Default install folder, which Main overwrites with any non-blank path the user types.
        /// </summary>
        public static string aotPath = Path.Combine(Environment.GetEnvironmentVariable("appdata"), "aot");
        public static string arg1;

        static async Task Main(string[] args)
        {
            // show prompt
            var result = NextPrev("aot Installation Wizard", "Next", "Exit");

            if (result == true)
            {

            }
            else
            {
                // Reached when Enter was pressed on the second option, so NextPrev returned false.
                Environment.Exit(0);
            }

            Console.Clear();
            Console.WriteLine("Enter the path to install aot (leave blank for appdata\\aot)");
            Console.Write("> ");
            string instalpath = Console.ReadLine();

            if (!String.IsNullOrWhiteSpace(instalpath))
            {
                aotPath = instalpath;
            }

            if (!Directory.Exists(aotPath))
            {
                try
                {
                    // If the folder cannot be created, the exception is printed and the program
                    // ends with exit code 1.
                    Directory.CreateDirectory(aotPath);
                }
                catch (Exception ex)
                {
                    ErrorException(ex);
                    Environment.Exit(1);
                }
            }

            Console.Clear();

            var result2 = NextPrev("Add aot to path?", "Yes", "No");
            if (result2)
            {
                // The check is a substring test on the user-scope PATH, and the new entry is
                // appended after a ';' separator; the process's own environment is not changed.
                if (!Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.User).Contains(aotPath))
                {
                    string newPathVar =
    Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.User) + ";" + aotPath;
                    Environment.SetEnvironmentVariable("PATH",
                                                       newPathVar,
                                                       EnvironmentVariableTarget.User);
                }
                else
                {
                    Console.WriteLine("aot is already in path. continuing without adding it...");
                    Thread.Sleep(1000);
                }
            }

            Console.Clear();

            // When AOT_PKG_DIR is set, it replaces the default list URL; the response is read as
            // one absolute URL per line.
            var request = await http.GetStringAsync(Environment.GetEnvironmentVariable("AOT_PKG_DIR") ?? "https://downloads.example/install/pkg.dir");

            // Splitting on both "\r\n" and "\n" accepts either line ending, and RemoveEmptyEntries
            // drops blank lines, including a trailing one.
            var files = request.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var file in files)
            {
                var fileName = Path.GetFileName(new Uri(file).LocalPath);
                Console.WriteLine($"Downloading {file}...");
                // let's do a spinning frame of a loading animation
                using (var cts = new CancellationTokenSource())
                {
                    var animationTask = LoadingAnimation(cts.Token);

                    try
                    {
                        await dl.DownloadFileTaskAsync(new Uri(file), Path.Combine(aotPath, fileName));
                    }
                    catch (Exception ex)
                    {
                        // A failed download is printed, and the loop goes on to the next URL.
                        ErrorException(ex);
                    }

                    // Signal cancellation to the animation
                    cts.Cancel();

                    // Wait for the animation to finish cleanly
                    await animationTask;
                }
                // Returns to the line start so the "Downloaded" message overwrites the spinner's
                // cleared cell.
                Console.Write("\r");
                Console.WriteLine($"Downloaded {file}.");
            }

            Console.WriteLine($"Installation complete.");
            // wait for a key press
            Console.WriteLine("Press any key to exit . . .");
            Console.ReadKey();
        }

        private static void ErrorException(Exception ex)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine($"error: {ex}");
            Console.ResetColor();
        }

        private static async Task LoadingAnimation(CancellationToken token)
        {
            char[] spinner = { '-', '\\', '|', '/' };
            int counter = 0;

            // Each pass overwrites one frame at column zero, cycling - \ | /, and Task.Delay gets
            // no token, so the loop notices cancellation up to 200 ms late, which is how long
            // Main's await can wait.
            while (!token.IsCancellationRequested)
            {
                Console.Write($"\r{spinner[counter++ % spinner.Length]}");

                // This gives control back to the method so it can stop when the token is cancelled
                await Task.Delay(200);
            }

            // Clean up the animation line
            Console.Write("\r ");
        }

        /// <summary>
        /// Used only once, to fetch the URL list.
        /// </summary>
        public static HttpClient http = new HttpClient();

        /// <summary>
        /// Returns true when Enter is pressed on the first option and false on the second, while
        /// other keys only redraw the menu.
        /// </summary>
        public static bool NextPrev(string prompt, string Next = "Next", string Prev = "Previous")
        {
            int selectedOption = 0; // 0 = Next, 1 = Previous
            string leftArrow = " ", rightArrow = " ", leftArrow2 = " ", rightArrow2 = " ";

            while (true)
            {
                Console.Clear();
                Console.WriteLine($"{prompt}");

                Console.WriteLine();

                // Make selection cycle properly
                if (selectedOption < 0) selectedOption = 1;
                else if (selectedOption > 1) selectedOption = 0;

                // Up from 0 gives -1, which wraps to 1, and Down from 1 gives 2, which wraps to 0,
                // so the index stays in 0..1 before the markers are set.
                if (selectedOption == 1)
                {
                    leftArrow = " ";
                    rightArrow = " ";
                    leftArrow2 = ">";
                    rightArrow2 = "<";
                }
                else if (selectedOption == 0)
                {
                    leftArrow = ">";
                    rightArrow = "<";
                    leftArrow2 = " ";
                    rightArrow2 = " ";
                }

                Console.WriteLine($"{leftArrow}{Next}{rightArrow}");
                Console.WriteLine($"{leftArrow2}{Prev}{rightArrow2}");

                ConsoleKeyInfo key = Console.ReadKey();

                if (key.Key == ConsoleKey.UpArrow)
                {
                    selectedOption--;
                }
                else if (key.Key == ConsoleKey.DownArrow)
                {
                    selectedOption++;
                }
                else if (key.Key == ConsoleKey.Enter)
                {
                    if (selectedOption == 0)
                    {
                        return true; // Next
                    }
                    else
                    {
                        return false; // Previous
                    }
                }
            }
        }
    }
}
