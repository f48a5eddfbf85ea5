/*
 * Runs the built UI as a separate process and gives tests an HTTP client bound to the address the
 * program prints, plus a polling helper. The constructor copies the build output to a fresh
 * temporary folder and starts dotnet there with standard output redirected. It reads lines until
 * the static file server line gives the base address, then polls /backend/isMasterConnected until
 * the answer contains true. Dispose kills the process tree, waits until no process named
 * FluxPose_Master remains, and then deletes the folder. The assembly attribute turns off parallel
 * test runs, so two fixtures never run side by side.
 */
using System.Diagnostics;
using System.Text;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace FluxPose_UI.Tests
{
    //starts the built program, as a user does, from a copy of its output folder, with a fake xdg-open on its PATH
    public class ProgramFixture : IDisposable
    {
        /// <summary>
        /// The UI's output folder is found by replacing the tests/FluxPose_UI.Tests segment of this
        /// test's output path with src/software/FluxPose_UI; a base directory without that segment
        /// stays unchanged.
        /// </summary>
        public static readonly string BuiltProgramFolder = AppContext.BaseDirectory.Replace(Path.Combine("tests", "FluxPose_UI.Tests"), Path.Combine("src", "software", "FluxPose_UI"));
        public readonly string folder = Directory.CreateTempSubdirectory("fluxpose_ui_").FullName;
        public readonly HttpClient http = new();
        readonly Process program;

        public ProgramFixture()
        {
            //without the settings that a user's run left there
            foreach (var file in Directory.GetFiles(BuiltProgramFolder, "*", SearchOption.AllDirectories).Where(file => !file.EndsWith("UI_settings.json")))
            {
                string copy = Path.Combine(folder, Path.GetRelativePath(BuiltProgramFolder, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                File.Copy(file, copy);
            }
            // The script appends its arguments to opened.txt in its working directory, so whatever
            // the program asks to open is recorded instead of opened.
            File.WriteAllText(Path.Combine(folder, "xdg-open"), "#!/bin/sh\necho \"$@\" >> opened.txt\n");
            // 0b111_101_101 is octal 755: read, write and execute for the owner, read and execute
            // for group and others.
            File.SetUnixFileMode(Path.Combine(folder, "xdg-open"), (UnixFileMode)0b111_101_101);

            var startInfo = new ProcessStartInfo("dotnet", "FluxPose_UI.dll") { WorkingDirectory = folder, RedirectStandardOutput = true };
            // The folder goes first on PATH, so the fake xdg-open is found before any system one.
            startInfo.Environment["PATH"] = folder + ":" + Environment.GetEnvironmentVariable("PATH");
            program = Process.Start(startInfo)!;
            string? line;
            // Every line before the one naming the server is skipped; if the output ends first,
            // line is null and the Substring call below throws, failing the fixture.
            while ((line = program.StandardOutput.ReadLine()) != null && !line.StartsWith("Starting static file server at "))
            {
            }
            http.BaseAddress = new Uri(line!.Substring("Starting static file server at ".Length));
            // The rest of the output is drained in the background, so the program cannot block on
            // a full pipe; the task is not awaited.
            program.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
            //the server may not listen yet
            WaitUntil(() => http.GetAsync("/backend/isMasterConnected").ContinueWith(answer => answer.IsCompletedSuccessfully && answer.Result.Content.ReadAsStringAsync().Result.Contains("true")).Result);
        }

        public string Get(string path)
        {
            // Blocks on the task, and GetStringAsync throws on a non-success status.
            return http.GetStringAsync(path).Result;
        }

        public string Post(string path, string body)
        {
            // Unlike Get, this returns the response body whatever the status code.
            return http.PostAsync(path, new StringContent(body, Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// Checks the condition first, so one that is already true returns at once; otherwise it
        /// re-checks every 200 ms and fails through Assert once more than seconds have passed.
        /// </summary>
        public static void WaitUntil(Func<bool> condition, int seconds = 20)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(stopwatch.Elapsed.TotalSeconds < seconds, "Timed out waiting");
                Thread.Sleep(200);
            }
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree, not only the dotnet process.
            program.Kill(true);
            //the Master ends with the program that it was started for
            WaitUntil(() => Process.GetProcessesByName("FluxPose_Master").Length == 0);
            // The folder is removed only after the wait, once the processes started from it have
            // ended.
            Directory.Delete(folder, true);
        }
    }
}
