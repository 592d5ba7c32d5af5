/*
 * Starts the service either under the service control manager or as a console process. A first
 * argument starting with -a selects console mode, which calls Start directly and then sleeps in an
 * endless loop that keeps the process alive for the background polling thread.
 */
using System;
using System.ServiceProcess;
using System.Threading;

namespace NortaRio
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            bool fService;
            ServiceBase[] ServicesToRun;
            NortaRio myService;

            // StartsWith is used, so any first argument beginning with -a selects console mode.
            if ((args.Length > 0) && args[0].StartsWith("-a"))
                fService = false;
            else
                fService = true;

            // Constructing the service already sets up the share and logging in both modes.
            ServicesToRun = new ServiceBase[] { new NortaRio() };
            if (fService) 
            {
                ServiceBase.Run(ServicesToRun);
            }
            else 
            {
                myService = ServicesToRun[0] as NortaRio;
                myService.Start(args);
                Console.WriteLine ("Press Q to quit...");
                while (true) Thread.Sleep (3000);
            }
        }
    }
}
