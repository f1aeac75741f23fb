/*
 * Runs the service under the Windows service control manager, or, when started interactively, in a
 * console by calling its protected OnStart and OnStop through reflection.
 */
using System;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;

namespace VeldeNor.Client.Service
{
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        private static void Main()
        {
            ServiceBase[] servicesToRun = new ServiceBase[] { new VeldeNorService() };

            // Used for service debugging from code.
            if (Environment.UserInteractive)
            {
                RunService(servicesToRun);
            }
            else
            {
                ServiceBase.Run(servicesToRun);
            }
        }

        private static void RunService(ServiceBase[] arr)
        {
            // OnStart is protected, so it needs NonPublic lookup; being virtual, invoking the base
            // method runs each service's override.
            MethodInfo OnStartMethod = typeof(ServiceBase).GetMethod("OnStart", BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (ServiceBase service in arr)
            {
                // OnStart takes one string array, so an empty arguments array is wrapped as the
                // single parameter.
                OnStartMethod.Invoke(service, new object[] { new string[] { } });
            }

            // The services run until the user asks them to stop.
            Console.WriteLine("Press Enter to stop the services.");
            Console.ReadLine();

            MethodInfo OnStopMethod = typeof(ServiceBase).GetMethod("OnStop", BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (ServiceBase service in arr)
            {
                // OnStop takes no parameters, hence null.
                OnStopMethod.Invoke(service, null);
            }

            // Waits one second after stopping before Main returns.
            Thread.Sleep(1000);
        }
    }
}
