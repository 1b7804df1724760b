using System;
using System.IO;

namespace Acoustics.Tests
{
    /// <summary>Catches what the stand-in shows the user, which it writes to standard output.</summary>
    public static class ConsoleOutput
    {
        public static string Of(Action action)
        {
            var output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }
    }
}
