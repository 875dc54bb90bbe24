/*
 * Runs MSI packages silently through msiexec and registers a Windows boot task for a service.
 * AddWinBootTaskWithCheck only goes on to the scheduler when ServiceHelper reports that the named
 * service exists.
 */
using System;
using System.Diagnostics;
using VetUtil;

namespace VetSkyInstaller
{
    public class InstallManager
    {
        const String COMPANY = "SelvaRel";
        const String PRODUCTCONNECTOR = "VetSkyConnector";
        const String SERVICESYNCHRO = "VetSkySynchrosisation";
        const String SERVICEMONITOR = "VetSkyDBMonitoring";

        /// <summary>
        /// Starts msiexec to install the package quietly, for all users, with no reboot, writing
        /// its log to logPath. It blocks until msiexec exits, so the caller can read ExitCode from
        /// the returned process right away.
        /// </summary>
        public static Process InstallLicService(string msiPath, string logPath)
        {
            var process = Process.Start("msiexec",
                "/quiet /norestart /i \"" + msiPath + "\" " + "/log \"" + logPath + "\" " + "ALLUSERS=1");
            process.WaitForExit();
            return process;
        }



        private static void AddWinBootTask(String taskName, string serviceName, string appDir)
        {
            var scheduler = new ServiceScheduler(taskName, serviceName, appDir);

            // The existing task is removed before the new one is added.
            scheduler.RemoveTask();

            scheduler.AddTask();
        }

        private static void AddWinBootTaskWithCheck(String taskName, string serviceName, string appDir)
        {
            if (ServiceHelper.ExistsService(serviceName))
            {
                AddWinBootTask(taskName, serviceName, appDir);
            }

        }
    }
}
