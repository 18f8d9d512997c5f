/*
 * Interprets a small line-based language. Run splits the text into lines, and RunLine parses each
 * line as an optional assignment or print/write/import keyword followed by one expression.
 * Expressions are parsed by recursive descent: Sum calls Product, which calls Unary, and all three
 * read the shared line and pos fields through Match, which consumes regex matches left to right.
 * Values are either double or string; Number and Text convert them or throw IlycException, which
 * Run catches to report the first failing line. Imported files run through Run on the same
 * instance, so they share its one variables dictionary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace ValdeTra.ILYC.Core {
    public class IlycEngine {
        /// <summary>
        /// Both keywords and variable names use this pattern, so a longer name wins: "printx" is
        /// read as one name, not the keyword print.
        /// </summary>
        const string NamePattern = @"[\p{L}_]\w*";
        string intrDir;
        string srcDir;
        bool interactive;
        Dictionary<string, object> variables = new Dictionary<string, object>();
        /// <summary>
        /// The source line being parsed and the parse position in it; RunLine resets them, and only
        /// Match advances pos.
        /// </summary>
        string line;
        int pos;

        public IlycEngine(string intrDir, string srcDir, bool interactive) {
            this.intrDir = intrDir;
            this.srcDir = srcDir;
            this.interactive = interactive;
        }

        /// <summary>
        /// Read by args[i]; if it is never set, every args access fails with the index error.
        /// </summary>
        public string[] MainArguments { private get; set; }

        /// <summary>
        /// Runs the code; on the first error writes "file(line): message" and returns false.
        /// </summary>
        public bool Run(string content, string fileName = "input") {
            // The Trim in RunLine also drops a trailing '\r', so CRLF text works. Lines before a
            // failing one have already run and printed.
            string[] lines = content.Split('\n');
            for (int i = 0; i < lines.Length; i++) {
                try {
                    RunLine(lines[i].Trim());
                } catch (IlycException e) {
                    Console.WriteLine("{0}({1}): {2}", fileName, i + 1, e.Message);
                    return false;
                }
            }
            return true;
        }

        void RunLine(string text) {
            line = text;
            pos = 0;
            if (line.Length == 0 || line[0] == '#')
                return;
            string word = Match(NamePattern);
            // Only a name followed by '=' assigns, so "print = 1" sets a variable named print. For
            // any other name that is not a keyword, pos rewinds to 0 and the whole line is parsed
            // as an expression.
            bool assign = word != null && Match("=") != null;
            if (!assign && word != "print" && word != "write" && word != "import") {
                word = null;
                pos = 0;
            }
            object value = Sum();
            // Sum stops at the first token it cannot use, so leftover text such as the 2 in "print
            // 1 2" is an error.
            if (pos < line.Length)
                throw new IlycException("Unexpected text: " + line.Substring(pos).Trim());

            // The effect applies only after the whole line has parsed, so a bad line changes
            // nothing. A bare expression is echoed only in interactive mode.
            if (assign)
                variables[word] = value;
            else if (word == "print")
                Console.WriteLine(Text(value));
            else if (word == "write")
                Console.Write(Text(value));
            else if (word == "import")
                Import(Text(value));
            else if (interactive)
                Console.WriteLine(Text(value));
        }

        /// <summary>
        /// The nested Run overwrites line and pos. This is harmless because RunLine calls Import
        /// only after parsing is done. The source directory is searched before the interpreter's
        /// directory.
        /// </summary>
        void Import(string file) {
            string path = Path.Combine(srcDir, file);
            if (!File.Exists(path))
                path = Path.Combine(intrDir, file);
            if (!File.Exists(path))
                throw new IlycException("Import file not found: " + file);
            // The imported file reports its own error first.
            if (!Run(File.ReadAllText(path), Path.GetFileName(path)))
                throw new IlycException("Import failed: " + file);
        }

        object Sum() {
            object value = Product();
            while (true) {
                if (Match(@"\+") != null) {
                    object right = Product();
                    // Evaluation runs left to right: 1 + 2 + "a" gives 3 and then "3a". If either
                    // side is a string, both become text, while "-" always needs numbers.
                    value = value is double && right is double ? (double)value + (double)right : Text(value) + Text(right);
                } else if (Match("-") != null)
                    value = Number(value) - Number(Product());
                else
                    return value;
            }
        }

        /// <summary>
        /// Binds tighter than Sum, so 1 + x * 3 with x = 2 gives 7. Division is double division:
        /// 7/2 gives 3.5.
        /// </summary>
        object Product() {
            object value = Unary();
            while (true) {
                if (Match(@"\*") != null)
                    value = Number(value) * Number(Unary());
                else if (Match("/") != null)
                    value = Number(value) / Number(Unary());
                else
                    return value;
            }
        }

        object Unary() {
            // Minus recurses into Unary, so -(1 + 2) * 2 negates 3 before multiplying and gives
            // -6.
            if (Match("-") != null)
                return -Number(Unary());
            if (Match(@"\(") != null) {
                object inner = Sum();
                Expect(")");
                return inner;
            }
            string token = Match(@"[0-9]+(\.[0-9]+)?");
            if (token != null)
                return double.Parse(token, CultureInfo.InvariantCulture);
            // Strings have no escapes and lose their quotes. A quote left over after this means
            // the literal never closed.
            token = Match("\"[^\"]*\"");
            if (token != null)
                return token.Substring(1, token.Length - 2);
            if (Match("\"") != null)
                throw new IlycException("Unclosed string.");
            token = Match(NamePattern);
            if (token == null)
                throw new IlycException("A value is expected.");
            // args is indexed only when '[' follows; otherwise it is an ordinary variable name.
            if (token == "args" && Match(@"\[") != null) {
                double index = Number(Sum());
                Expect("]");
                int i = (int)index;
                // The index must be a whole number in range: 1.5 casts to 1, which differs from
                // 1.5, so it is rejected.
                if (MainArguments == null || i != index || i < 0 || i >= MainArguments.Length)
                    throw new IlycException("No argument at index " + Text(index) + ".");
                return MainArguments[i];
            }
            object value;
            if (!variables.TryGetValue(token, out value))
                throw new IlycException("Unknown variable '" + token + "'.");
            return value;
        }

        // Takes what the pattern matches at pos, after white space, or returns null.
        string Match(string pattern) {
            // Anchoring at the start of the remaining text keeps parsing sequential. pos also
            // moves past the leading white space, but only group 1 is returned.
            Match m = Regex.Match(line.Substring(pos), @"^\s*(" + pattern + ")");
            if (!m.Success)
                return null;
            pos += m.Length;
            return m.Groups[1].Value;
        }

        void Expect(string c) {
            // Escaping lets callers pass literal characters such as ")" or "]".
            if (Match(Regex.Escape(c)) == null)
                throw new IlycException("'" + c + "' expected.");
        }

        static double Number(object value) {
            if (value is double)
                return (double)value;
            throw new IlycException("A number is expected, not \"" + value + "\".");
        }

        static string Text(object value) {
            // Invariant culture keeps the decimal point a dot. Any value that is not a double is
            // cast to string.
            return value is double ? ((double)value).ToString(CultureInfo.InvariantCulture) : (string)value;
        }
    }

    class IlycException : Exception {
        public IlycException(string message) : base(message) { }
    }
}
