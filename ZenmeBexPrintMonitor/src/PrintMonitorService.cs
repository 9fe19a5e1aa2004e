/*
 * Runs as a Windows service: on start it makes the Data folder beside the program and creates a
 * PrintQueueWatcher, on stop it calls that watcher's Stop, and Main hands one instance to the
 * service controller.
 */
using System;
using System.IO;
using System.ServiceProcess;

namespace ZenmeBex.Print.Monitor
{
    public class PrintMonitorService : ServiceBase
    {
        private PrintQueueWatcher watcher;

        public PrintMonitorService()
        {
            ServiceName = "ZenmeBexPrintMonitor";
        }

        protected override void OnStart(string[] args)
        {
            Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "\\Data");
            watcher = new PrintQueueWatcher();
        }

        protected override void OnStop()
        {
            watcher.Stop();
        }

        static void Main()
        {
            ServiceBase.Run(new PrintMonitorService());
        }
    }
}
