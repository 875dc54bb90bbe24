/*
 * Tests InstallManager.InstallLicService against a fake msiexec in a stubs folder. The constructor
 * finds that folder by walking up from the test binary directory and puts it first on PATH. Each
 * test instance gets its own temp folder named by a new GUID, and Dispose deletes it with its
 * contents.
 */
using System;
using System.IO;
using Xunit;

namespace VetSkyInstaller.Tests
{
    public class InstallManagerTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public InstallManagerTests()
        {
            // stubs/msiexec steht für Windows Installer: er kommt als erster auf PATH
            var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Climbs parent directories until one contains stubs/msiexec.
            while (!File.Exists(Path.Combine(directory.FullName, "stubs", "msiexec")))
                directory = directory.Parent;

            var path = Environment.GetEnvironmentVariable("PATH");
            var stubs = Path.Combine(directory.FullName, "stubs");
            // The prefix check stops PATH from gaining another stubs entry each time xUnit creates
            // an instance for a test.
            if (!path.StartsWith(stubs + Path.PathSeparator))
                Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);

            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void InstallLicService_InstallsPackageQuietlyForAllUsers()
        {
            var msiPath = Path.Combine(folder, "VetSkyMonitoringSetup-5.6.0.msi");
            var logPath = Path.Combine(folder, "logMonitor.txt");
            File.WriteAllText(msiPath, "msi");

            var process = InstallManager.InstallLicService(msiPath, logPath);

            Assert.True(process.HasExited);
            Assert.Equal(0, process.ExitCode);
            // Expects the exact arguments: quiet, no restart, quoted package and log paths, and
            // ALLUSERS=1.
            Assert.Contains("/quiet /norestart /i \"" + msiPath + "\" /log \"" + logPath + "\" ALLUSERS=1", File.ReadAllText(logPath));
        }

        [Fact]
        public void InstallLicService_FailsForMissingPackage()
        {
            var process = InstallManager.InstallLicService(Path.Combine(folder, "fehlt.msi"), Path.Combine(folder, "log.txt"));

            // The package file is never created here, so only a nonzero exit code is required.
            Assert.NotEqual(0, process.ExitCode);
        }
    }
}
