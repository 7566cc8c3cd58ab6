/*
 * Runs an ODataServerService under the Windows service manager, which calls its OnStart and
 * OnStop.
 */
using System.ServiceProcess;

namespace ODataServer.WindowsService
{
    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new ODataServerService());
        }
    }
}
