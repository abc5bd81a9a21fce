using System;
using System.Diagnostics;

namespace wshortcut
{
    class Program
    {
        static void Main(string[] args)
        {
            // Without arguments, usage is printed and the process exits with code 1.
            if (args.Length < 1)
            {
                Console.WriteLine("Required arguments: <program path> <optional arguments>");
                Environment.Exit(1);
            }

            try
            {
                var URL = args[0];

                string arguments = "";
                for (int i = 1; i < args.Length; i++)
                {
                    // Each argument is wrapped in quotes so spaces survive, with trailing
                    // backslashes doubled so that they do not escape the closing quote; embedded
                    // quotes are not escaped.
                    string backslashes = new string('\\', args[i].Length - args[i].TrimEnd('\\').Length);
                    arguments += " \"" + args[i] + backslashes + "\"";
                }

                // With UseShellExecute at its .NET Framework default of true, FileName may be a
                // document or URL opened by its associated handler. The call returns without
                // waiting, so the exit code never reflects the started program; it is 1 only when
                // the start fails.
                Process.Start(new ProcessStartInfo
                {
                    FileName = URL,
                    Arguments = arguments
                });
            }
            catch (Exception ex)
            {
                PrintException(ex);
                Environment.Exit(1);
            }
        }

        static void PrintException(Exception ex)
        {
            // Walks the InnerException chain, printing each level outermost first.
            while(ex != null)
            {
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.Source);
                Console.WriteLine(ex.StackTrace);
                ex = ex.InnerException;
            }
        }
    }
}
