using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;

namespace ValneTec
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] { new ValneTec()};
            ServiceBase.Run(ServicesToRun );
        }
    }
    /// <summary>
    /// This class is runnnig during the installation process
    /// </summary>
    [RunInstaller(true)]
    public class ValneTecInstaller : Installer
    {
        /// <summary>
        ///  .ctr
        /// </summary>
        public ValneTecInstaller()
        {
            // ServiceName must match the name used with ServiceController in OnBeforeInstall and
            // OnAfterInstall.
            ServiceInstaller serviceInstaller = new ServiceInstaller
            {
                ServiceName="ValneTec",
                DisplayName="SyvonixVista Manager Service",
                Description ="Windows service which manage the SyvonixVista resources",
                StartType = ServiceStartMode.Automatic
            
            };
            this.Installers.Add(serviceInstaller);

            ServiceProcessInstaller processInstaller = new ServiceProcessInstaller
            {
                Account = ServiceAccount.LocalSystem
            };
            Installers.Add(processInstaller);
        }

        /// <summary>
        /// Remove the old instance if the service was already installed
        /// </summary>
        /// <param name="savedState"></param>
        protected override void OnBeforeInstall(IDictionary savedState)
        {
            WriteLine("Entering in RemovePreviousInstance()");
            base.OnBeforeInstall(savedState);

            bool foundPreviousInstallation = false;
            try
            {
                //trying to stop the service and remove it from windows registry
                // The controller is disposed before the old copy is removed, so its handle does not
                // keep the old service marked for deletion.
                using (ServiceController oSc = new ServiceController("ValneTec"))
                {
                    // Reading Status throws when no service named "ValneTec" is registered, so
                    // reaching the next line is what shows a previous installation exists.
                    ServiceControllerStatus currentStatus = oSc.Status;
                    // The flag is set before Stop, so the old copy is still removed when Stop
                    // throws, for example because the service is already stopped.
                    foundPreviousInstallation = true;
                    WriteLine("The service already exist, stop it for reinstallation ...");
                    oSc.Stop();
                }
            }
            catch
            {
                //do nothing...
            }
            // Removal runs before the base installers register the service again under the same
            // name.
            if (foundPreviousInstallation) RemovePreviousInstance();
        }

        /// <summary>
        /// Remove the service which is already running
        /// </summary>
        private void RemovePreviousInstance()
        {
            WriteLine("Entering in RemovePreviousInstance()");

            //Kill the active processes in memory
            KillProcesses();

            string sUtilLocation = GetInstallUtilPath();

            // An empty path skips the uninstall without an error, and installation goes on.
            if (sUtilLocation == string.Empty) return;

             string sAppLocation = GetCurrentApplicationPath();
            if (sAppLocation == string.Empty) return;

            //execute the process for deinstallation
            Process procUninstall = new Process { EnableRaisingEvents = false, StartInfo = { FileName = sUtilLocation, Arguments = string.Format("/u \"{0}\"", sAppLocation) } };
            WriteLine("Start uninstall...");
            procUninstall.Start();
            // This waits at most 10000 ms (10 seconds), then carries on whether or not the
            // uninstall has finished.
            procUninstall.WaitForExit(10000);
            WriteLine("Uninstall process was executed");
        }

        /// <summary>
        /// Kill currently running processes on Syvonix Vista
        /// </summary>
        private void KillProcesses()
        {
            WriteLine("Entering in KillProcesses");

            //get active processes
            Process[] pActiveProcesses = Process.GetProcesses();

            Process pAvServer= null;
            Process pAvTaskManager = null;

            foreach (Process p in pActiveProcesses)
            {
                // Matching is an ordinal, case-sensitive substring test; if several processes
                // match, only the last one enumerated is kept.
                if (p.ProcessName.IndexOf("SyvonixVistaServer", StringComparison.Ordinal) != -1) pAvServer = p;
                if (p.ProcessName.IndexOf("AVTasksManager", StringComparison.Ordinal) != -1) pAvTaskManager = p;
            }

            //kill the main SyvonixVista process (in order to be sure that the taskmanager will close)
            if (pAvServer != null)
            {
                try
                {
                    pAvServer.Kill();
                }
                catch
                {
                    //nothing
                }
            }

            // The task manager is only killed when a server process was found, and always after
            // the server.
            if (pAvServer == null) return;

            //kill the tasks to ensure closing of the processes
            try
            {
                if (pAvTaskManager != null) pAvTaskManager.Kill();
            }
            catch
            {
                //do nothing
            }
        }

        /// <summary>
        /// Get the current application path
        /// </summary>
        /// <returns></returns>
        private string GetCurrentApplicationPath()
        {
            if (Context == null)
            {
                WriteLine("Cannot retrieve the context");
                return string.Empty;
            }

            // This is the path of the assembly being installed, which is passed to InstallUtil
            // with /u.
            return Context.Parameters["assemblypath"];
        }

        /// <summary>
        /// Get the location of the InstallUtil.exe tool
        /// </summary>
        /// <returns></returns>
        private string GetInstallUtilPath()
        {
            //determine the place of the InstallUtil
            DirectoryInfo dWinDir = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.System));
           
            // The system folder's parent is the Windows folder, so C:\Windows\System32 gives
            // C:\Windows\Microsoft.NET\Framework\v2.0.50727\InstallUtil.exe.
            if (dWinDir.Parent == null) return string.Empty;

            //determin the path of the InstallUtil
            string sUtilLocation = dWinDir.Parent.FullName + @"\Microsoft.NET\Framework\v2.0.50727\InstallUtil.exe";

            if (!File.Exists(sUtilLocation))
            {
                WriteLine("Cannot found the path of InstallUtil.exe");
                return string.Empty;
            }

            return sUtilLocation;
        }

        /// <summary>
        /// Runnning after installation
        /// </summary>
        /// <param name="savedState"></param>
        protected override void OnAfterInstall(IDictionary savedState)
        {
            WriteLine("Start the service after installation...");

            base.OnAfterInstall(savedState);

            // A start failure is only logged and not rethrown, so the installation still
            // completes.
            try
            {
                using (ServiceController sc = new ServiceController("ValneTec"))
                {
                    sc.Start();
                }
            }
            catch (Exception ex)
            {
                WriteLine("Error while trying to start the ValneTec after the installation");
                WriteLine(ex.Message);
            }

        }

        private void WriteLine(string message)
        {
            // Context is null outside an installer run, so messages then go to the console.
            if (Context == null)
            {
                Console.WriteLine(message);
                return;
            }

            Context.LogMessage(message);
        }
    }
}
