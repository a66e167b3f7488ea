/*
 * Reads keyboard input from an interactive console in three ways: masked entry, an editable
 * command line with history and tab completion, and a plain line that Escape can end. Each public
 * reader first rejects redirected input, then loops on ReadKey with echo turned off. Each one
 * writes its own output so the screen matches a StringBuilder, using backspaces, overwrites and
 * cursor moves. ReadCommand keeps commandBacklog across calls, and Tab completion asks the root
 * Command for offers based on the words typed so far.
 */
using System;
using System.Collections.Generic;

namespace dranotra
{
    static class ConsoleInput
    {
        /// <summary>
        /// Newest line first. ReadCommand inserts every line it returns at index 0, including empty
        /// and repeated ones, so Up recalls lines from newest to oldest.
        /// </summary>
        static List<string> commandBacklog = new List<string>();

        /// <summary>
        /// Key reading needs a console; redirected input is read by the callers' line fallbacks.
        /// </summary>
        static void ThrowIfRedirected()
        {
            if (Console.IsInputRedirected)
            {
                throw new InvalidOperationException("Console input is redirected");
            }
        }

        /// <summary>
        /// Steps back length columns, overwrites them with spaces, then steps back again, so the
        /// cursor ends where the erased text began.
        /// </summary>
        static void ClearCommandline(int length)
        {
            Console.Write("{0}{1}{0}", new string('\b', length), new string(' ', length));
        }

        /// <summary>
        /// Moves the cursor back to column nullPos, blanks as many columns as the old buffer held,
        /// and returns to nullPos. It then writes newinput and sets the buffer to it, so screen and
        /// buffer agree again.
        /// </summary>
        static void ReplaceCommandline(int nullPos, System.Text.StringBuilder curinput, string newinput)
        {
            Console.Write("{0}{1}{2}", new string('\b', Console.CursorLeft - nullPos), new string(' ', curinput.Length), new string('\b', curinput.Length));
            Console.Write(newinput);
            curinput.Clear();
            curinput.Append(newinput);
        }

        public static string ReadLineMasked(char mask)
        {
            ThrowIfRedirected();
            var pw = new System.Text.StringBuilder();
            // Enter ends input. Keys with no character, such as arrows, are ignored, so each
            // buffered character has exactly one mask character on screen and a Backspace erases
            // exactly one.
            for (var keyInfo = Console.ReadKey(true); keyInfo.Key != ConsoleKey.Enter; keyInfo = Console.ReadKey(true))
            {
                if (keyInfo.Key == ConsoleKey.Backspace)
                {
                    if (pw.Length > 0)
                    {
                        pw.Remove(pw.Length - 1, 1);
                        ClearCommandline(1);
                    }
                }
                else if (keyInfo.KeyChar != '\0')
                {
                    pw.Append(keyInfo.KeyChar);
                    Console.Write(mask);
                }
            }
            Console.WriteLine();
            return pw.ToString();
        }

        public static string ReadCommand(Command rootCmd)
        {
            ThrowIfRedirected();
            var sb = new System.Text.StringBuilder();
            var offerIndex = 0;
            var offerCompletions = false;
            List<string> completionOffers = null;

            var historyIndex = -1;

            var keyInfo = Console.ReadKey(true);
            // Taken after the first key is read, because intercepted keys are not echoed; this
            // column is position 0 of the input.
            var inputstart = Console.CursorLeft;
            while (keyInfo.Key != ConsoleKey.Enter)
            {
                // The edit position is derived from the screen cursor rather than stored, so any
                // branch that moves the cursor also moves the point where edits apply.
                var curpos = Console.CursorLeft - inputstart;
                if (keyInfo.Key == ConsoleKey.Backspace)
                {
                    if (curpos == 0)
                    {
                        keyInfo = Console.ReadKey(true);
                        continue;
                    }
                    offerCompletions = false;
                    curpos--;
                    sb.Remove(curpos, 1);
                    // Shifts the tail left on screen and blanks the freed last column. For
                    // example, "abcd" with the cursor after 'b' becomes "acd" with the cursor
                    // after 'a'.
                    Console.Write("\b" + sb.ToString().Substring(curpos) + " ");
                    Console.CursorLeft = inputstart + curpos;
                }
                else if (keyInfo.Key == ConsoleKey.Tab)
                {
                    // The first Tab splits the trimmed buffer on spaces and fetches offers; with
                    // none, the key is ignored. Later Tabs cycle and wrap around. With 3 offers,
                    // Tab at index 2 goes to 0, and Shift+Tab at index 0 goes to 2.
                    if (offerCompletions == false)
                    {
                        var input = sb.ToString().Trim().Split(' ');
                        completionOffers = rootCmd.GetCompletionOffers(input);
                        if (completionOffers == null || completionOffers.Count == 0)
                        {
                            keyInfo = Console.ReadKey(true);
                            continue;
                        }
                        offerIndex = 0;
                        offerCompletions = true;
                    }
                    else
                    {
                        if (!keyInfo.Modifiers.HasFlag(ConsoleModifiers.Shift))
                        {
                            offerIndex++;
                            if (offerIndex >= completionOffers.Count)
                            {
                                offerIndex = 0;
                            }
                        }
                        else
                        {
                            offerIndex--;
                            if (offerIndex < 0)
                            {
                                offerIndex = completionOffers.Count - 1;
                            }
                        }
                    }
                    // The whole line is replaced by the offer. The offer list stays the one built
                    // from the earlier text until typing, Backspace or history navigation clears
                    // offerCompletions.
                    var newinput = completionOffers[offerIndex];
                    ReplaceCommandline(inputstart, sb, newinput);
                }
                else if (keyInfo.Key == ConsoleKey.UpArrow)
                {
                    // historyIndex -1 means the line is not from history. Up stops at the oldest
                    // entry, and Down stops at index 0, so it never returns to -1.
                    if (historyIndex + 1 >= commandBacklog.Count)
                    {
                        keyInfo = Console.ReadKey(true);
                        continue;
                    }
                    offerCompletions = false;
                    historyIndex++;
                    ReplaceCommandline(inputstart, sb, commandBacklog[historyIndex]);
                }
                else if (keyInfo.Key == ConsoleKey.DownArrow)
                {
                    if (historyIndex <= 0)
                    {
                        keyInfo = Console.ReadKey(true);
                        continue;
                    }
                    offerCompletions = false;
                    historyIndex--;
                    ReplaceCommandline(inputstart, sb, commandBacklog[historyIndex]);
                }
                else if (keyInfo.Key == ConsoleKey.RightArrow)
                {
                    // Arrow movement is limited to the typed text, between column inputstart and
                    // inputstart + sb.Length.
                    if (curpos < sb.Length)
                    {
                        Console.CursorLeft++;
                    }
                }
                else if (keyInfo.Key == ConsoleKey.LeftArrow)
                {
                    if (curpos > 0)
                    {
                        Console.CursorLeft--;
                    }
                }
                else if (keyInfo.Key == ConsoleKey.Home)
                {
                    Console.CursorLeft = inputstart;
                }
                else if (keyInfo.Key == ConsoleKey.End)
                {
                    Console.CursorLeft = inputstart + sb.Length;
                }
                else if (keyInfo.KeyChar != '\0')
                {
                    offerCompletions = false;
                    // Inserts the character, redraws the tail from it, and places the cursor just
                    // after it. For example, "ac" with the cursor at 1 plus 'b' gives "abc" with
                    // the cursor at 2.
                    sb.Insert(curpos, keyInfo.KeyChar);
                    Console.Write(sb.ToString().Substring(curpos));
                    Console.CursorLeft = inputstart + curpos + 1;
                }
                keyInfo = Console.ReadKey(true);
            }
            var line = sb.ToString();
            // Stored before returning so the next ReadCommand can recall it with Up.
            commandBacklog.Insert(0, line);
            Console.WriteLine();
            return line;
        }

        /// <summary>
        /// Returns true if Escape ended input; str still holds whatever was typed before it.
        /// Characters are only appended at the end.
        /// </summary>
        public static bool ReadLineInterruptable(out string str)
        {
            ThrowIfRedirected();
            var strb = new System.Text.StringBuilder();
            var keyInfo = Console.ReadKey(true);
            while (keyInfo.Key != ConsoleKey.Enter && keyInfo.Key != ConsoleKey.Escape)
            {
                if (keyInfo.Key == ConsoleKey.Backspace)
                {
                    if (strb.Length > 0)
                    {
                        strb.Remove(strb.Length - 1, 1);
                        ClearCommandline(1);
                    }
                }
                else if (keyInfo.KeyChar != '\0')
                {
                    strb.Append(keyInfo.KeyChar);
                    Console.Write(keyInfo.KeyChar);
                }
                keyInfo = Console.ReadKey(true);
            }
            Console.WriteLine();
            str = strb.ToString();
            return (keyInfo.Key == ConsoleKey.Escape);
        }
    }
}
