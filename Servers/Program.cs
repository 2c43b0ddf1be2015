/*
 * Creates the SuperSocket bootstrap from configuration, starts its servers and prints each one's
 * name and port, then blocks until Ctrl+C or SIGTERM and stops them.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using SuperSocket.SocketBase;
using SuperSocket.SocketEngine;

namespace SensorHub.Servers
{
    /// <summary>
    /// Starts every server App.config lists and runs until Ctrl+C or SIGTERM.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            IBootstrap bootstrap = BootstrapFactory.CreateBootstrap();
            // When initialization fails nothing has started, so Main returns without calling Stop.
            if (!bootstrap.Initialize())
            {
                Console.WriteLine("Failed to initialize!");
                return;
            }
            StartResult result = bootstrap.Start();
            Console.WriteLine("Start result: " + result);
            foreach (IWorkItem server in bootstrap.AppServers)
            {
                Console.WriteLine(server.Name + " listening on port " + server.Port);
            }

            ManualResetEvent stopped = new ManualResetEvent(false);
            // Setting Cancel keeps the process alive after Ctrl+C, so the wait ends and Stop runs.
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stopped.Set(); };
            // SIGTERM is handled the same way, and the registration lasts only while Main waits.
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stopped.Set(); }))
            {
                stopped.WaitOne();
            }
            bootstrap.Stop();
        }
    }
}
