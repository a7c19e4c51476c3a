/*
 * Sends every log message straight to the console's standard output.
 */
using System;

namespace TAG_Tool
{
    static class Log
    {
        public static void Write(string s)
        {
            Console.Write(s);
        }
        public static void WriteLine(string s)
        {
            Console.WriteLine(s);
        }
    }
}
