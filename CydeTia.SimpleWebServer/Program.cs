/*
 * Builds an HttpServer from command-line arguments (a root path, a port and a logging flag), but
 * only after checking that no active TCP connection or listener already uses that port. All status
 * and error messages go to the console, and the process waits for a key press before it exits.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using SeltaRix;

namespace CydeTia.SimpleWebServer
{
    class Program
    {
        private static bool CheckPortAvailability(int port)
        {
            bool isAvailable = true;

            // Active TCP connections and listeners are scanned; a false result means some
            // connection or listening socket has this as its local port.
            foreach (TcpConnectionInformation tcpi in IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections())
            {
                if (tcpi.LocalEndPoint.Port == port)
                {
                    isAvailable = false;
                    break;
                }
            }
            if (IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(endPoint => endPoint.Port == port))
                isAvailable = false;
            return isAvailable;
        }

        static void Main(string[] args)
        {
            log4net.Config.XmlConfigurator.Configure();
            try
            {
                // args[0] gives the root path, args[1] the port and args[2] the logging flag, and
                // each falls back to a built-in default when it is absent.
                var path = args.Length > 0 ? args[0] : @"g:\proj\CydeTia\CydeTia.Web\OfflineInspection\";
                // int.Parse throws on non-numeric text such as "abc", and the catch below reports
                // that exception.
                var port = args.Length > 1 ? int.Parse(args[1]) : 8889;

                if(CheckPortAvailability(port))
                {
                    // Convert.ToBoolean accepts "true" or "false" in any letter case; other text
                    // throws a FormatException.
                    var useLogging = args.Length > 2 ? Convert.ToBoolean(args[2]) : false;
                    Console.WriteLine(string.Format("Запускаю файл вэб сервер для пути {0} на порту {1}", path, port));
                    var httpServer = new HttpServer(path, port, useLogging);
                    Console.WriteLine(string.Format("Сервер запущен успешно."));
                    Console.WriteLine(string.Format("{0}Для завершения работы нажмите любую клавишу", Environment.NewLine));
                }
                else
                {
                    Console.WriteLine(string.Format("Порт {0} занят друим приложением. Попробуйте выполнить запуск на другом порту", port));
                }
               
            }
            catch (Exception ex)
            {
                // Only the outer message and one level of inner message are printed, joined with
                // no separator.
                Console.WriteLine(ex.Message + (ex.InnerException != null && ex.InnerException.Message != null ? ex.InnerException.Message : string.Empty));
            }
            // This runs after success, a busy port or an exception, so the process stays alive
            // until a key is pressed.
            Console.ReadKey();
        }
    }
}
