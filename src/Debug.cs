using Crestron.SimplSharp;

namespace Janus.Debug
{
    /// <summary>
    /// Named log that prints through the processor's console. Info, warning and error always
    /// print; the console command "debug" (or "debug on") adds debug, and "debug verbose" adds
    /// debug and verbose. "debug off" goes back to the start-up state.
    /// </summary>
    public class Debug
    {
        private static bool _debug = false;
        private static bool _verbose = false;

        private readonly string _name;

        public Debug(string name)
        {
            _name = name;
        }

        // words[0] is "debug"; words[1], when there is one, picks the level.
        public static void ConsoleCommand(string[] words)
        {
            string level = (words.Length > 1) ? words[1].ToLower() : "on";
            _debug = (level != "off");
            _verbose = (level == "verbose");
        }

        public void d(string text)
        {
            if (_debug)
                Print("DEBUG", text);
        }

        public void v(string text)
        {
            if (_verbose)
                Print("VERBOSE", text);
        }

        public void i(string text)
        {
            Print("INFO", text);
        }

        public void w(string text)
        {
            Print("WARNING", text);
        }

        public void e(string text)
        {
            Print("ERROR", text);
        }

        private void Print(string level, string text)
        {
            CrestronConsole.PrintLine(_name + " " + level + ": " + text);
        }
    }
}
