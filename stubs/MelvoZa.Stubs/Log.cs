// Stand-in for the maker's logging library (MelvoZa.Package.Log), which can't be had: one console line a call.
using System;

namespace MelvoZa.Package.Log
{
    public static class LogManager
    {
        public static void Info(string title, string message = null, string detail = null)
        {
            Write("INFO", title, message, detail);
        }

        public static void Error(string title, string message = null, string detail = null)
        {
            Write("ERROR", title, message, detail);
        }

        private static void Write(string level, string title, string message, string detail)
        {
            Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} {title} {message} {detail}".TrimEnd());
        }
    }
}
