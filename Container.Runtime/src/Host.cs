using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using Infrastructure.Services.Interfaces;

namespace Container.Runtime.Hosting
{
    public class Host
    {
        // ReSharper disable InconsistentNaming
        private enum CtrlType
        {
            CTRL_C_EVENT = 0,
            CTRL_BREAK_EVENT = 1,
            CTRL_CLOSE_EVENT = 2,
            CTRL_LOGOFF_EVENT = 5,
            CTRL_SHUTDOWN_EVENT = 6
        }
        // ReSharper restore InconsistentNaming

        private delegate bool EventHandler(CtrlType sig);

        private bool Handler(CtrlType sig)
        {
            switch (sig)
            {
                case CtrlType.CTRL_C_EVENT:
                case CtrlType.CTRL_BREAK_EVENT:
                case CtrlType.CTRL_CLOSE_EVENT:
                    Stop();
                    break;
            }

            // Returning false lets the next handler, and the default process termination, run
            // after Stop.
            return false;
        }

        private static EventHandler _handler;

        [DllImport("kernel32.dll",
            CharSet = CharSet.Auto,
            SetLastError = true,
            CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool AllocConsole();

        [DllImport("Kernel32")]
        private static extern bool SetConsoleCtrlHandler(EventHandler handler, bool add);

        private static IDefineEnvironment Environment { get; set; }

        public void Initialise(string[] args)
        {
            try
            {
                var hostName = args[0];
                // Argument order is fixed: host name, console flag, the three message encryption
                // keys, parent process id; fewer than six throws and ends the process below.
                var showConsoleWindow = bool.Parse(args[1]);
                var k1 = args[2];
                var k2 = args[3];
                var k3 = args[4];
                var parentProcessId = int.Parse(args[5]);
                WatchForParentDeath(parentProcessId);

                if (showConsoleWindow)
                    if (AllocConsole())
                    {
                        Console.Title = hostName;
                        // The handler is kept in a static field so the delegate handed to native
                        // code is not collected while the console exists.
                        _handler += Handler;
                        SetConsoleCtrlHandler(_handler, true);
                    }

                // Builds an assembly-qualified name from the host name with "Evrania." removed;
                // for "Evrania.Sales" the type is Sales.Services.Environment.SalesEnvironment in
                // assembly Sales.Services.
                var type =
                    hostName.Replace("Evrania.", "") + ".Services.Environment." +
                    hostName.Replace(
                        "Evrania.", "") + "Environment, " + hostName.Replace("Evrania.", "") + ".Services, Version = 1.0.0.0, Culture = neutral, PublicKeyToken = null";

                // Clears SSL3, TLS 1.0 and TLS 1.1 and adds TLS 1.2, keeping any other protocol
                // bits already set.
                ServicePointManager.SecurityProtocol = (ServicePointManager.SecurityProtocol & ~(SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11)) | SecurityProtocolType.Tls12;

                Environment =
                    (IDefineEnvironment)
                    Activator.CreateInstance(Type.GetType(type, true), hostName, k1, k2, k3);

                Environment.Initialise();
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine($"Initialise - The environment could not be started: {exception.Message}");
                // Without an environment nothing could ever stop this process, so it ends with an
                // error and the one that started it learns of the failure. An environment that
                // exists but failed to initialise still stops with its parent.
                if (Environment == null)
                {
                    System.Environment.Exit(1);
                }
            }
        }

        private void WatchForParentDeath(int parentPid)
        {
            var thread = new Thread(() =>
            {
                var running = true;
                while (running)
                {
                    try
                    {
                        Process.GetProcessById(parentPid);
                        Thread.Sleep(1000);
                    }
                    catch (Exception)
                    {
                        // Any failure, including the parent id no longer existing, ends polling
                        // and stops the environment once.
                        running = false;
                        Stop();
                    }
                }
            });

            // Prefers the Exited event; polling once a second is used only when the parent cannot
            // be opened.
            try
            {
                var parent = Process.GetProcessById(parentPid);
                parent.EnableRaisingEvents = true;
                parent.Exited += (sender, e) =>
                {
                    Stop();
                };
                // Mono raises Exited only for its own child processes, so the parent is polled there.
                if (Type.GetType("Mono.Runtime") != null)
                    thread.Start();
            }
            catch (Exception)
            {
                thread.Start();
            }
        }

        public void Stop()
        {
            // Before Initialise has created the environment there is nothing to stop but the process.
            if (Environment == null)
            {
                System.Environment.Exit(0);
            }

            Environment.Stop();
        }
    }
}
