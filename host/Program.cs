using System;
using System.Linq;

namespace Host
{
    /// <summary>Loads the scene named on the command line (the core login when none is) and
    /// runs frames as standard input asks: wait, hold, down, up, press, mouse, scroll, click, type, keys, call, screen, quit.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Contains("--list"))
            {
                foreach (var name in Scenes.Names) Console.WriteLine(name);
                return 0;
            }
            var driver = new Driver();
            driver.Start(args.FirstOrDefault(a => !a.StartsWith("--")) ?? Scenes.Login);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var output = driver.Execute(line);
                if (output == null) break;
                if (output.Length > 0) Console.WriteLine(output);
            }
            driver.Quit();
            return 0;
        }
    }
}
