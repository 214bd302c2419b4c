// Stand-in for Crestron's SIMPL# SDK: the processor's console, here standard output.
namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        public static void PrintLine(string message)
        {
            System.Console.WriteLine(message);
        }
    }
}
