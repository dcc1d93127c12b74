// Stand-in for Mono's console line editor (Mono.Terminal.LineEditor), which ships in no package.
// Written from its callers (011 ConsoleCommandServer) only: it reads a line at a prompt, completes
// the line on Tab through AutoCompleteEvent, and reads plain lines when the input or the output
// is not a terminal. It catches nothing, so a thread abort passes through it.
using System;
using System.Linq;
using System.Text;

namespace Mono.Terminal
{
    public class LineEditor
    {
        /// <summary>
        /// The line becomes Prefix followed by a result; several results are listed and the line
        /// grows to what they have in common.
        /// </summary>
        public class Completion
        {
            public string Prefix;
            public string[] Result;

            public Completion(string prefix, string[] result)
            {
                Prefix = prefix;
                Result = result;
            }
        }

        public delegate Completion AutoCompleteHandler(string text, int pos);

        public AutoCompleteHandler AutoCompleteEvent;

        public LineEditor(string name)
        {
        }

        /// <summary>
        /// Returns the line without its end, or null at the end of the input (Ctrl-D on an empty line).
        /// </summary>
        public string Edit(string prompt, string initial)
        {
            Console.Write(prompt);
            if (Console.IsInputRedirected || Console.IsOutputRedirected)
                return Console.In.ReadLine();

            var text = new StringBuilder(initial);
            Console.Write(initial);
            while (true)
            {
                var key = Console.ReadKey(true);
                if (key.Key == ConsoleKey.Enter)
                {
                    Console.WriteLine();
                    return text.ToString();
                }
                if (key.Key == ConsoleKey.Backspace)
                {
                    if (text.Length > 0)
                    {
                        text.Length--;
                        Console.Write("\b \b");
                    }
                }
                else if (key.Key == ConsoleKey.Tab)
                {
                    Complete(prompt, text);
                }
                else if (key.KeyChar == '\u0004' && text.Length == 0)
                {
                    Console.WriteLine();
                    return null;
                }
                else if (!char.IsControl(key.KeyChar))
                {
                    text.Append(key.KeyChar);
                    Console.Write(key.KeyChar);
                }
            }
        }

        private void Complete(string prompt, StringBuilder text)
        {
            var completion = AutoCompleteEvent == null ? null : AutoCompleteEvent(text.ToString(), text.Length);
            if (completion == null || completion.Result == null || completion.Result.Length == 0)
                return;

            var old = text.ToString();
            var line = completion.Prefix + completion.Result.Aggregate(CommonPrefix);
            if (completion.Result.Length > 1)
            {
                Console.WriteLine();
                Console.WriteLine(string.Join("  ", completion.Result));
                if (line.Length < old.Length)
                    line = old;
                old = string.Empty;
            }
            text.Clear().Append(line);
            Console.Write("\r" + prompt + line + new string(' ', Math.Max(0, old.Length - line.Length)) + "\r" + prompt + line);
        }

        private static string CommonPrefix(string a, string b)
        {
            int i = 0;
            while (i < a.Length && i < b.Length && char.ToUpperInvariant(a[i]) == char.ToUpperInvariant(b[i]))
                i++;
            return a.Substring(0, i);
        }
    }
}
