/*
 * Starts the ILYC interpreter, which either runs a script file or reads code from the console in a
 * loop. ParseArguments turns the command line into an action code and stores the script path in
 * sourceFile, which Main then reads. File mode reads the whole file, gives any extra arguments to
 * the engine and returns 1 if Run fails. Interactive mode gathers lines that end in a backslash
 * into one block and passes each finished block to a single long-lived engine. GetVersionInfo must
 * run first so that ShowHelp can print the version strings.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using ValdeTra.ILYC.Core;

namespace ValdeTra.ILYC.Interpreter {
    class Program {
        /// <summary>
        /// Holds "vMajor.Minor" strings, which GetVersionInfo fills and ShowHelp prints.
        /// </summary>
        static string intrVersionInfo;
        static string coreVersionInfo;
        /// <summary>
        /// Set only when ParseArguments returns 1 or 2, the two cases in which Main reads it.
        /// </summary>
        static string sourceFile;
        static string intrDir;
        static string srcDir;

        static int Main(string[] args) {
            GetVersionInfo();

            Console.Title = "ILYC Interpreter";
            // srcDir starts as the interpreter's own directory, which stays the source directory
            // in interactive mode.
            intrDir = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            srcDir = intrDir;
            IlycEngine Engine;
            string content;
            string[] parsedArgs;

            // The codes are 0 for no arguments, 1 for a file only and 2 for a file plus extra
            // arguments. Code 3 means a missing file and falls to default, which returns 1.
            int action = ParseArguments(args);
            switch (action) {
                case 0: // Interactive mode
                    ShowHelp();
                    Console.WriteLine("Type '.exit' to close the program.\n");
                    break;
                case 1: // Run from file with no args
                    content = File.ReadAllText(sourceFile);
                    srcDir = System.IO.Path.GetDirectoryName(sourceFile);
                    Engine = new IlycEngine(intrDir, srcDir, false);
                    if (!Engine.Run(content, System.IO.Path.GetFileName(sourceFile))) {
                        // Waits for Enter before the process exits with code 1.
                        Console.ReadLine();
                        return 1;
                    }
                    return 0;
                case 2: // Run from file with args
                    content = File.ReadAllText(sourceFile);
                    srcDir = System.IO.Path.GetDirectoryName(sourceFile);

                    Engine = new IlycEngine(intrDir, srcDir, false);
                    // Skips args[0], the script path, so "ilyc a.ily x y" gives MainArguments
                    // {"x", "y"}.
                    parsedArgs = new string[args.Length - 1];
                    for (int i = 0; i < parsedArgs.Length; i++)
                        parsedArgs[i] = args[i + 1];
                    Engine.MainArguments = parsedArgs;

                    if (!Engine.Run(content, System.IO.Path.GetFileName(sourceFile))) {
                        Console.ReadLine();
                        return 1;
                    }
                    return 0;
                default:
                    return 1;
            }

            // Reached only from case 0, because every other case returns.
            Engine = new IlycEngine(intrDir, srcDir, true);
            string input = string.Empty;
            string lastLines = string.Empty;
            bool multi = false;
            int lineCounter = 1;
            Console.Write("ILYC:001> ");
            while (true) {
                input = Console.ReadLine();
                // A null line means the input stream has ended, which also stops the loop.
                if (input == null || input.Equals(".exit"))
                    break;
                if (input.Equals(".help")) {
                    multi = false;
                    lastLines = string.Empty;
                    lineCounter = 1;
                    ShowHelp();
                    Console.Write("ILYC:001> ");
                    continue;
                }
                // An empty line runs any pending multi-line block. Either way it resets the prompt
                // counter and the buffer.
                if (input.Length == 0) {
                    if (multi)
                        Engine.Run(lastLines + "\n");
                    multi = false;
                    lineCounter = 1;
                    // A nonzero CursorLeft means output left the cursor mid-line, so a newline
                    // comes before the prompt.
                    if (Console.CursorLeft > 0)
                        Console.WriteLine();
                    Console.Write("ILYC:001> ");
                    lastLines = string.Empty;
                    continue;
                }
                // A trailing backslash marks a continued line. It is stripped, and the counter
                // shows in the next prompt, for example "     002> ".
                if (input[input.Length - 1] == '\\') {
                    lineCounter++;
                    multi = true;
                    lastLines += input.Substring(0, input.Length - 1) + '\n';
                    Console.Write("     {0}> ", lineCounter.ToString("D3"));
                    continue;
                }
                lineCounter = 1;
                multi = false;
                lastLines += input + '\n';
                // Runs the whole buffered block, including earlier continuation lines, with an
                // extra newline appended.
                Engine.Run(lastLines + "\n");
                if (Console.CursorLeft > 0)
                    Console.WriteLine();
                // lineCounter was reset to 1 above, so this always prints "ILYC:001> ".
                Console.Write("ILYC:{0}> ", lineCounter.ToString("D3"));
                lastLines = string.Empty;
            }

            return 0;
        }

        static int ParseArguments(string[] args) {
            if (args.Length == 0)
                return 0;
            if (args.Length == 1) {
                if (File.Exists(args[0])) {
                    sourceFile = args[0];
                    return 1;
                } else {
                    Console.WriteLine("Invalid argument or file not found.");
                    return 3;
                }
            }
            // Any path with more arguments than one goes here, so ShowHelp and code 4 below are
            // never reached.
            if (args.Length > 1) {
                if (File.Exists(args[0])) {
                    sourceFile = args[0];
                    return 2;
                } else {
                    Console.WriteLine("Invalid argument or file not found.");
                    return 3;
                }
            }
            ShowHelp();
            return 4;
        }

        static void ShowHelp() {
            Console.WriteLine("ILYC Interpreter {0}, core library {1}", intrVersionInfo, coreVersionInfo);
            Console.WriteLine("Copyright (c) 2010-2011 ValdeTra.");
            Console.WriteLine("Usage: ilyc [source file]");
            Console.WriteLine("If source file is not provided, the program will run in Interactive mode.");
        }

        static void GetVersionInfo() {
            AssemblyName name = Assembly.GetExecutingAssembly().GetName();
            // For example, assembly version 1.2.x.x gives "v1.2".
            intrVersionInfo = string.Format("v{0}.{1}", name.Version.Major, name.Version.Minor);
            name = typeof(IlycEngine).Assembly.GetName();
            coreVersionInfo = string.Format("v{0}.{1}", name.Version.Major, name.Version.Minor);
        }
    }
}
