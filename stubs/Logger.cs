// Stand-in for the host framework's logger (DataIO.Logger), which cannot be had here:
// every call writes one line to the console.
using System;

namespace DataIO.Logger
{
    public class DAIOLogger
    {
        public void Info(string format, params object[] args)
        {
            Write("INFO ", format, args);
        }

        public void Error(string format, params object[] args)
        {
            Write("ERROR", format, args);
        }

        private static void Write(string level, string format, object[] args)
        {
            // Without arguments the text is written as it is, since it may hold braces (JSON).
            Console.WriteLine(level + " " + (args.Length == 0 ? format : string.Format(format, args)));
        }
    }

    public static class DAIOLogManager
    {
        public static DAIOLogger GetCurrentClassLogger()
        {
            return new DAIOLogger();
        }
    }
}
