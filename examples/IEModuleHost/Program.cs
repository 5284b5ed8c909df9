using System;

namespace IEModuleHost
{
    // Plays the browser's part for InternetExplorerModule: each line read from standard input is a
    // request handed to Main.Execute, and each event the module fires is printed.
    static class Program
    {
        static void Main()
        {
            var module = new InternetExplorerModule.Main();
            module.PluginEvents.PluginEvent += text => Console.WriteLine("event: " + text);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length > 0)
                {
                    module.Execute(line);
                }
            }
            // Requests run on threads of their own; the process waits for them before it ends.
        }
    }
}
