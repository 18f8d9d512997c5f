/*
 * Runs the built interpreter as a separate dotnet process and checks its exit code and standard
 * output for scripts, arguments, the prompt, errors and imports. Each test instance writes its
 * scripts into its own temporary folder, and Dispose deletes that folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ValdeTra.ILYC.Tests {
    public class ProgramTests : IDisposable {
        string dir = Directory.CreateTempSubdirectory("ilyc").FullName;

        public void Dispose() {
            Directory.Delete(dir, true);
        }

        string Script(string name, string code) {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, code);
            return path;
        }

        // Runs "dotnet ilyc.dll args" from the test's folder, as users run it.
        static (int, string) Ilyc(string input, params string[] args) {
            // Input is written and closed first, so the interpreter reaches end of input. Output
            // is read to the end before WaitForExit, so a full pipe cannot block the child.
            ProcessStartInfo info = new ProcessStartInfo("dotnet");
            info.ArgumentList.Add("ilyc.dll");
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            info.WorkingDirectory = AppContext.BaseDirectory;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            using (Process process = Process.Start(info)) {
                process.StandardInput.Write(input);
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        [Fact]
        public void RunsScript() {
            // The bare "x * 5" prints nothing because a script run is not interactive, so 10 is
            // absent from the expected output.
            string path = Script("s.ilyc", "# a comment\nwrite \"a\"\nprint \"b\"\n\nx = 2\nx * 5\nprint 1 + x * 3\n"
                + "print \"n=\" + x\nprint 1 + 2 + \"a\"\nprint 8 - 2 - 1\nprint -(1 + 2) * 2\nprint 7/2\n");
            Assert.Equal((0, "ab\n7\nn=2\n3a\n5\n-6\n3.5\n"), Ilyc("", path));
        }

        [Fact]
        public void PassesArguments() {
            // args[0] is the first argument after the script path, "p".
            Assert.Equal((0, "q,p\n"), Ilyc("", Script("a.ilyc", "print args[1] + \",\" + args[0]"), "p", "q"));
        }

        [Fact]
        public void RunsPrompt() {
            (int code, string output) = Ilyc("x = 4\nx * 2\nwrite x\\\nprint 1\ny\nprint x\n.exit\n");
            Assert.Equal(0, code);
            Assert.EndsWith("program.\n\nILYC:001> ILYC:001> 8\nILYC:001>      002> 41\n"
                + "ILYC:001> input(1): Unknown variable 'y'.\nILYC:001> 4\nILYC:001> ", output);
        }

        [Fact]
        public void ReportsErrors() {
            // The lines before the error run, the line after it does not, and the exit code is 1.
            Assert.Equal((1, "1\n2\ne.ilyc(3): Unknown variable 'z'.\n"), Ilyc("", Script("e.ilyc", "print 1\nprint 2\nprint z\nprint 3\n")));
            Assert.Equal((1, "Invalid argument or file not found.\n"), Ilyc("", Path.Combine(dir, "none.ilyc")));
        }

        [Theory]
        [InlineData("print \"a", "Unclosed string.")]
        [InlineData("print (1", "')' expected.")]
        [InlineData("print args[1]", "No argument at index 1.")]
        [InlineData("print 2 * \"s\"", "A number is expected, not \"s\".")]
        [InlineData("x =", "A value is expected.")]
        [InlineData("print 1 2", "Unexpected text: 2")]
        [InlineData("import \"none\"", "Import file not found: none")]
        public void ReportsEachError(string code, string message) {
            // The single argument "a" makes args[0] exist, so args[1] is out of range.
            Assert.Equal((1, "x.ilyc(1): " + message + "\n"), Ilyc("", Script("x.ilyc", code), "a"));
        }

        [Fact]
        public void ImportsBesideScript() {
            Script("lib.ilyc", "v = \"lib\"\n");
            Assert.Equal((0, "lib\n"), Ilyc("", Script("m.ilyc", "import \"lib.ilyc\"\nprint v\n")));
            Script("bad.ilyc", "\nw\n");
            Assert.Equal((1, "bad.ilyc(2): Unknown variable 'w'.\nm.ilyc(1): Import failed: bad.ilyc\n"),
                Ilyc("", Script("m.ilyc", "import \"bad.ilyc\"")));
        }
    }
}
