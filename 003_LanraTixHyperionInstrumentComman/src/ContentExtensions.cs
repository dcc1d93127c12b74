/*
 * Splits request content into arguments. When the input has a single quote, it splits only on
 * spaces, and quoted text keeps its spaces while the quote characters are dropped. For example, "a
 * 'b c',d" gives "a" and "b c,d". Otherwise it splits on spaces, commas and newlines and drops
 * empty pieces, so "a, b" gives "a" and "b". An unclosed quote runs to the end of the input.
 */
using System;
using System.Collections.Generic;
using System.Text;
using LanraTix.Hyperion.Extensions;

namespace LanraTix.Hyperion.Instrument.Commanding
{
    public static class ContentExtensions
    {
        public static string[] AsCommandFields(this byte[] content)
        {
            return AsCommandFields(Encoding.ASCII.GetString(content));
        }

        private static readonly char[] CommandFieldDelimiters = new[] { ' ', ',', '\n' };

        public static string[] AsCommandFields(this string input)
        {
            if (input.Contains("'"))
            {
                var quote = false;
                var buffer = new StringBuilder(20);
                var arguments = new List<string>();
                for (var i = 0; i < input.Length; i++)
                {
                    // Closes a field only at an unquoted space with text already buffered, so runs
                    // of spaces never produce empty fields.
                    if (!quote && input[i] == ' ' && buffer.Length > 0)
                    {
                        arguments.Add(buffer.ToString());
                        buffer.Clear();
                    }
                    else if (input[i] == '\'')
                    {
                        quote = !quote;
                    }
                    else if (quote || input[i] != ' ')
                    {
                        buffer.Append(input[i]);
                    }
                }

                if (buffer.Length > 0)
                {
                    arguments.Add(buffer.ToString());
                }

                return arguments.ToArray();
            }
            else
            {
                return input.Split(CommandFieldDelimiters, StringSplitOptions.RemoveEmptyEntries);
            }
        }
    }
}
