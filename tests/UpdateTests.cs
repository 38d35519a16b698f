/*
 * Each test copies the built ComUpdate.dll and its runtimeconfig into its own temporary program
 * folder and fills an "update" subfolder there. It then runs the tool with dotnet and checks the
 * tool's standard output and the files left behind. xUnit creates a new instance for each test, so
 * no two tests share a folder, and Dispose deletes each one. Run requires exit code 0 even when
 * the tool reports an error.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ComUpdate.Tests
{
    /// <summary>
    /// Runs the built ComUpdate.dll from a fresh program folder, as its users do, and checks what it
    /// prints and leaves behind. It is started from another working directory, since its folder is
    /// the one that holds ComUpdate.dll.
    /// </summary>
    public class UpdateTests : IDisposable
    {
        /// <summary>
        /// The field initializer runs before the constructor body, so the folder already exists
        /// when the constructor copies files into it.
        /// </summary>
        readonly string program = Directory.CreateTempSubdirectory("comupdate").FullName;

        public UpdateTests()
        {
            foreach (var name in new[] { "ComUpdate.dll", "ComUpdate.runtimeconfig.json" })
            {
                File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(program, name));
            }
        }

        public void Dispose() => Directory.Delete(program, true);

        string Update => Path.Combine(program, "update");

        string Marker => Path.Combine(program, "started");

        static void Write(string path, string text)
        {
            // Parent folders are created first, so nested paths such as update/sub/inner.dll can
            // be written in one call.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>Writes a shell script that leaves the marker file beside itself when it runs.</summary>
        static void WriteScript(string path)
        {
            // The script touches "started" in its own folder, so the marker lands at Marker only
            // when the script runs from the program folder.
            Write(path, "#!/bin/sh\ntouch \"$(dirname \"$0\")/started\"\n");
            // This adds the user execute bit, which the shell needs before it can start the
            // script; this API is Unix-only.
            File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute);
        }

        string Run(params string[] args)
        {
            // The working directory is the test output folder, not the program folder, so the tool
            // must find the update folder from its own location.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = AppContext.BaseDirectory };
            start.ArgumentList.Add(Path.Combine(program, "ComUpdate.dll"));
            foreach (var arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            using var process = Process.Start(start);
            // Output is read to the end before waiting, so a full pipe cannot stall the child
            // while the test waits.
            string output = process.StandardOutput.ReadToEnd();
            // WaitForExit returns false after 60000 ms, which fails the test instead of hanging
            // it.
            Assert.True(process.WaitForExit(60000));
            Assert.Equal(0, process.ExitCode);
            // The restarted script runs on its own; give it a moment to leave its marker.
            System.Threading.Thread.Sleep(500);
            return output;
        }

        [Fact]
        public void CopiesUpdateOverProgramFolderAndRestarts()
        {
            Write(Path.Combine(program, "app.txt"), "old");
            Write(Path.Combine(Update, "app.txt"), "new");
            Write(Path.Combine(Update, "top.dll"), "dll");
            Write(Path.Combine(Update, "sub", "inner.dll"), "inner");
            Write(Path.Combine(Update, "sub", "data.txt"), "data");
            WriteScript(Path.Combine(Update, "run.sh"));

            // Going by the asserts, top-level .dll files go into "lib", while the nested
            // sub/inner.dll stays under "sub".
            string output = Run("run.sh", "lib");

            Assert.Contains("正在启动" + Path.Combine(program, "run.sh"), output);
            Assert.Equal("new", File.ReadAllText(Path.Combine(program, "app.txt")));
            Assert.True(File.Exists(Path.Combine(program, "lib", "top.dll")));
            Assert.False(File.Exists(Path.Combine(program, "top.dll")));
            Assert.Equal("inner", File.ReadAllText(Path.Combine(program, "sub", "inner.dll")));
            Assert.Equal("data", File.ReadAllText(Path.Combine(program, "sub", "data.txt")));
            // A successful update removes the update folder.
            Assert.False(Directory.Exists(Update));
            Assert.True(File.Exists(Marker));
        }

        [Fact]
        public void DoesNothingWithoutArguments()
        {
            Write(Path.Combine(Update, "app.txt"), "new");

            // With no arguments the tool prints nothing and leaves the update folder untouched.
            Assert.Equal("", Run());
            Assert.True(File.Exists(Path.Combine(Update, "app.txt")));
        }

        [Fact]
        public void ReportsMissingUpdateFolder()
        {
            WriteScript(Path.Combine(program, "run.sh"));

            string output = Run("run.sh");

            Assert.Contains("找不到路径:" + Update, output);
            Assert.False(File.Exists(Marker));
        }

        [Fact]
        public void ReportsFailedCopyAndKeepsUpdateWithoutRestarting()
        {
            WriteScript(Path.Combine(program, "run.sh"));
            Directory.CreateDirectory(Path.Combine(program, "blocked"));
            // A file in the update folder that has the same name as an existing directory in the
            // program folder makes the copy fail.
            Write(Path.Combine(Update, "blocked"), "file");

            string output = Run("run.sh");

            Assert.Contains("文件更新失败", output);
            // After a failed copy the update folder is kept and the script is not started.
            Assert.True(File.Exists(Path.Combine(Update, "blocked")));
            Assert.False(File.Exists(Marker));
        }

        [Fact]
        public void ReportsProgramThatCannotStart()
        {
            Write(Path.Combine(Update, "app.txt"), "new");

            // No file named "missing" exists in the program folder, so the restart step cannot
            // start a program.
            string output = Run("missing");

            Assert.Contains("软件启动失败", output);
        }
    }
}
