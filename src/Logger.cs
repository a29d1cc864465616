/*
 * Sends log lines and status text to the console and, once Initialize has been given a form, to
 * that form as well. Errors and warnings are prefixed and routed through WriteLine.
 */
using System;

namespace EagleInstaller
{
    public static class Logger
    {
        /// <summary>
        /// Stays null until Initialize is called, and until then output goes only to the console.
        /// </summary>
        private static MainForm _mainForm;

        public static void Initialize(MainForm mainForm)
        {
            _mainForm = mainForm;
        }

        public static void WriteLine(string message)
        {
            Console.WriteLine(message);
            _mainForm?.AppendProgress(message);
        }

        public static void UpdateStatus(string status)
        {
            Console.WriteLine($"STATUS: {status}");
            _mainForm?.UpdateStatus(status);
        }

        public static void WriteError(string message)
        {
            WriteLine($"ERROR: {message}");
        }

        public static void WriteWarning(string message)
        {
            WriteLine($"WARNING: {message}");
        }
    }
}
