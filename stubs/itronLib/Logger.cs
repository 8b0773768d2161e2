// Stand-in for the maker's itronLib SDK: its own log, to the console and, when asked, to a file.
using System;
using System.IO;

namespace itronLib
{
    public class Logger
    {
        private static readonly Logger instance = new Logger();
        private bool log = true;
        private bool file;

        public static Logger greateInstance() => instance;

        public void setLog(bool on) => log = on;

        public void saveFile(bool on) => file = on;

        public void error(string msg)
        {
            if (!log)
                return;
            Console.Error.WriteLine(msg);
            if (file)
                File.AppendAllText("itronLib.log", msg + Environment.NewLine);
        }
    }
}
