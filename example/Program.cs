using System;
using System.Collections.Generic;
using Utility;

namespace Example
{
    // Dials the number in the selected text (the last argument), as the dialer does;
    // each argument before it is a setting, key=value, written first.
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: Example.exe [key=value ...] \"selected text\"");
                return;
            }

            if (Goodies.AppFirstStart())
            {
                Goodies.WriteConfig(new List<string>(Goodies.DefaultOpt));
            }

            for (int i = 0; i < args.Length - 1; ++i)
            {
                var keyVal = args[i].Split(new[] { '=' }, 2);
                Goodies.WriteVal(keyVal[0], keyVal.Length > 1 ? keyVal[1] : "");
            }

            string selection = args[args.Length - 1];
            Console.WriteLine(Goodies.RetrNumber(selection));
            Goodies.MainTryCall(selection);
        }
    }
}
