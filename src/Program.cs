/*
 * When run from a console, the service starts in-process and runs until ENTER is pressed, then
 * stops and waits for a key. Otherwise it is handed to the Windows service controller.
 */
using System.ServiceProcess;

#pragma warning disable S1118

namespace WindowsService
{
    static class Program
    {
        static void Main()
        {
            // UserInteractive is false when the service control manager launches the process,
            // which selects the second branch.
            if (System.Environment.UserInteractive)
            {
                Service service = new Service();
                service.StartupForDebugging(null);

                // Konsole offen halten
                System.Console.WriteLine("Service läuft im Debug-Modus...");
                System.Console.WriteLine("Drücke ENTER, um den Service zu beenden.");
                System.Console.ReadLine();

                service.ShutdownForDebugging();
                System.Console.WriteLine("Service gestoppt. Beliebige Taste drücken...");
                System.Console.ReadKey();
            }
            else
            {
                ServiceBase.Run(new Service());
            }
        }

        private static void RunTests()
        {
            Version versionConnected_1062 = new Version("10.6.0.0");
            Version version1062 = new Version("10.6");
            bool b1 = versionConnected_1062 < version1062;
            bool b2 = versionConnected_1062 == version1062;
            bool b3 = versionConnected_1062 > version1062;
        }
    }
}

#pragma warning restore S1118
