/*
 * Drives an installer window for three MSI packages. Pressing Install first removes any installed
 * connector product found in the machine's MSI records. It then downloads three setups from a
 * configured blob URL into a fixed temp folder, installs them one after another and, if all
 * succeed, launches the installed executable. WebClient completion handlers set three per-package
 * success flags, and a later press downloads only the packages whose flag is still false. Status
 * lines are inserted at the top of the installStatus text block, so the newest message shows
 * first, and updates from background threads go through the Dispatcher.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using VetLogger;

namespace VetSkyInstaller
{
    /// <summary>
    /// Logique d'interaction pour MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region "Private Constent"

        /// <summary>
        /// Base address read from the BLOB_URL app setting. Each package URL is this value, a slash
        /// and the setup file name.
        /// </summary>
        private readonly string DOWNLOAD_URL = ConfigurationManager.AppSettings["BLOB_URL"] + "/sky-connector-installers";

        /// <summary>
        /// These versions become part of the setup file names, so changing one changes which file
        /// is downloaded and installed.
        /// </summary>
        private readonly string SYNCHRONISATION_VERSION = "5.6.0";
        private readonly string MONITORING_VERSION = "5.6.0";
        private readonly string CONNECTOR_VERSION = "5.6.0";

        /// <summary>
        /// msiexec writes these log files inside InstallDirectory, one per package.
        /// </summary>
        private readonly string LogSynchronisation = "logSynchronisation.txt";
        private readonly string LogMonitoring = "logMonitor.txt";
        private readonly string LogConnector = "logConnector.txt";

        /// <summary>
        /// Relative to the Program Files folder. The file is started only after all three installs
        /// return exit code 0.
        /// </summary>
        private readonly string pathInstalledConnector = @"SelvaRel\VeteraSky Connector\VetSkyConnector.exe";

        #endregion "Private Constent"

        #region "private Varialbe"

        /// <summary>
        /// Counts presses of Install and is shown in the message about a failed download.
        /// </summary>
        private int nberOfTry = 0;

        #endregion "private Varialbe"

        public MainWindow()
        {
            InitializeComponent();
        }

        #region "Property"

        /// <summary>
        /// The three download flags start false and only the completion handlers change them. A
        /// flag that is true makes later presses skip that download.
        /// </summary>
        private bool IsDownloadSynchroSucceed { get; set; }

        private bool IsDownloadMonitorSucceed { get; set; }

        private bool IsDownloadConnectorSuceed { get; set; }

        /// <summary>
        /// Set on every press of Install, before the uninstall and the downloads use it.
        /// </summary>
        private string InstallDirectory { get; set; }

        /// <summary>
        /// The version goes between the name prefix and ".msi", so "5.6.0" gives a name ending in
        /// "-5.6.0.msi".
        /// </summary>
        private string SetupNameSynchronisation { get { return string.Format("VetSkySynchronisationSetup-{0}.msi", SYNCHRONISATION_VERSION); } }
        private string SetupNameMonitoring { get { return string.Format("VetSkyMonitoringSetup-{0}.msi", MONITORING_VERSION); } }
        private string SetupNameConnector { get { return string.Format("VetSkyConnectorSetup-{0}.msi", CONNECTOR_VERSION); } }

        #endregion "Property"

        #region "Button's Click Events"

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Only Yes closes the window. No leaves the installer as it was.
            var messageDialogResult = MessageBox.Show("Sind Sie sicher?", "Warning", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (messageDialogResult == MessageBoxResult.Yes)
            {
                this.Close();
            }
            else
            {
                e.Handled = false;
            }
        }

        /// <summary>
        /// Runs the whole flow in order: remove the old connector, download the missing packages,
        /// and then either show a retry prompt or install all three packages and close the window.
        /// </summary>
        private async void btnInstall_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clears the status text left by an earlier attempt before new lines are inserted
                // at the top.
                this.installStatus.Text = " ";
                nberOfTry++;

                syncProgress.Visibility = Visibility.Visible;
                ((Button)sender).IsEnabled = false;
                btnCancel.IsEnabled = false;
                // A fixed folder name lets each retry find, delete and replace the files from the
                // previous attempt.
                InstallDirectory = Path.Combine(Path.GetTempPath(), "VeteraSky{0FE2AFBF-3815-439A-AB4B-7E052A19084A}");

                // Uninstall the connector setup before updating the setup
                await Task.Run(() => this.UninstallConnectorSetup(Path.Combine(this.InstallDirectory, this.SetupNameConnector)));

                if (!Directory.Exists(InstallDirectory))
                    Directory.CreateDirectory(InstallDirectory);

                // The downloads are awaited one after another, so they never overlap. A package
                // whose flag is already true is not fetched again.
                if (!IsDownloadSynchroSucceed)
                    await DowloadSynchronisationFile();
                if (!IsDownloadMonitorSucceed)
                    await DowloadMonitoringFile();
                if (!IsDownloadConnectorSuceed)
                    await DowloadConnectorFile();

                // If any one of the three flags is false, no install runs and the Install button
                // is replaced by the retry button.
                if (!IsDownloadConnectorSuceed || !IsDownloadSynchroSucceed || !IsDownloadMonitorSucceed)
                {
                    installStatus.Inlines.InsertBefore(installStatus.Inlines.FirstInline, new Run("Anzahl Versuch(e): " + nberOfTry + ". Alle Dateien konten nicht runtergeladen werden" + "." + "\n" + "Bitte erneut versuchen" + "\n"));
                    installStatus.Inlines.InsertBefore(installStatus.Inlines.FirstInline, new LineBreak());
                    SettingButtonAfterDownload();
                }
                else if (IsDownloadConnectorSuceed && IsDownloadSynchroSucceed && IsDownloadMonitorSucceed)
                {
                    // Each insert goes before the current first inline, so the order ends up
                    // reversed. From the top the block reads: a line break, "Installation
                    // startet.", a line break, "Alle Dateien wurden runtergeladen.", then the
                    // older text.
                    installStatus.Inlines.InsertBefore(installStatus.Inlines.FirstInline, new Run("Alle Dateien wurden runtergeladen."));
                    installStatus.Inlines.InsertBefore(installStatus.Inlines.FirstInline, new LineBreak());
                    installStatus.Inlines.InsertBefore(installStatus.Inlines.FirstInline, new Run("Installation startet."));
                    installStatus.Inlines.InsertBefore(installStatus.Inlines.FirstInline, new LineBreak());

                    startPanel.Visibility = Visibility.Visible;
                    syncProgress.Visibility = Visibility.Visible;
                    monitorProgress.Visibility = Visibility.Visible;
                    connectorProgress.Visibility = Visibility.Visible;

                    btnCancel.IsEnabled = true;

                    // Start the background task to install the msi file 
                    await Task.Run(() =>
                    {
                        // Paths are built by joining the folder, a backslash and the file name.
                        // The log file sits next to its MSI.
                        var processInstallMonitor = InstallManager.InstallLicService(this.InstallDirectory + @"\" + this.SetupNameMonitoring, this.InstallDirectory + @"\" + this.LogMonitoring);

                        var exitCodeMonitor = processInstallMonitor.ExitCode;
                        if (processInstallMonitor.ExitCode != 0)
                        {
                            this.AddErrorMessage(@"Installation " + this.SetupNameMonitoring + " fehlgeschlagen");
                        }
                        else if (processInstallMonitor.ExitCode == 0)
                        {
                            this.AddMessage(@"Installation " + this.SetupNameMonitoring + " erfolgreich durchgeführt");
                        }

                        var processInstallSynchro = InstallManager.InstallLicService(this.InstallDirectory + @"\" + this.SetupNameSynchronisation, this.InstallDirectory + @"\" + this.LogSynchronisation);

                        var exitCodeSynchro = processInstallSynchro.ExitCode;
                        if (processInstallSynchro.ExitCode != 0)
                        {
                            this.AddErrorMessage(@"Installation " + this.SetupNameSynchronisation + " fehlgeschlagen");
                        }
                        else if (processInstallSynchro.ExitCode == 0)
                        {
                            this.AddMessage(@"Installation " + this.SetupNameSynchronisation + " erfolgreich durchgeführt");
                        }

                        var processInstallConnector = InstallManager.InstallLicService(this.InstallDirectory + @"\" + this.SetupNameConnector, this.InstallDirectory + @"\" + this.LogConnector);

                        var exitCodeConnector = processInstallConnector.ExitCode;
                        if (processInstallConnector.ExitCode != 0)
                        {
                            this.AddErrorMessage(@"Installation " + this.SetupNameConnector + " fehlgeschlagen");
                        }
                        else if (processInstallConnector.ExitCode == 0)
                        {
                            this.AddMessage(@"Installation " + this.SetupNameConnector + " erfolgreich durchgeführt");
                        }

                        // These calls run on a pool thread, so AddMessage posts them to the UI
                        // thread instead of touching the text block directly.
                        this.AddMessage(@"Installationen beendet");

                        // The executable is launched only when all three exit codes are 0, after a
                        // 3-second pause.
                        if (exitCodeConnector == 0 && exitCodeSynchro == 0 && exitCodeMonitor == 0)
                        {
                            this.AddMessage("VetSkyConnector startet gleich");

                            Thread.Sleep(3000);
                            Process.Start(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), pathInstalledConnector));
                        }
                    });

                    // Swaps to the Close button, waits 2 seconds so the results stay visible, then
                    // closes the window.
                    SettingButtonAfterInstall();

                    await Task.Delay(2000);

                    installerClosed();
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the uninstall lookup, folder creation or installs end up here.
                // They are logged and shown in red with a request to try again.
                VetLogger.Log.Error(ex);
                this.AddErrorMessage("Fehler: " + ex.Message + ". Bitte erneut versuchen");
            }
            finally
            {
                ((Button)sender).IsEnabled = true;
                btnCancel.IsEnabled = true;
            }
        }

        #endregion "Button's Click Events"

        #region "Install"

        /// <summary>
        /// Runs msiexec with the arguments built by GetUninstallString. If no installed product
        /// matches, it returns without starting any process. It waits until msiexec exits, so the
        /// caller's next step starts only after removal has finished.
        /// </summary>
        private void UninstallConnectorSetup(string setupPath)
        {
            var uninstallArguments = GetUninstallString("VeteraSky Connector");
            if (string.IsNullOrEmpty(uninstallArguments))
                return;

            Process uninstallProcess = new Process()
            {
                StartInfo = new ProcessStartInfo
                {
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    FileName = "msiexec.exe",
                    Arguments = uninstallArguments
                }
            };
            uninstallProcess.Start();
            uninstallProcess.WaitForExit();
        }

        /// <summary>
        /// Searches the machine-wide MSI product records, under the LocalSystem SID S-1-5-18. For
        /// each product it opens the InstallProperties subkey, and the first one whose DisplayName
        /// matches msiName (ignoring case) gives the result. It returns an empty string when
        /// nothing matches.
        /// </summary>
        private string GetUninstallString(string msiName)
        {
            string result = string.Empty;

            try
            {
                string uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products";

                RegistryKey rk = Registry.LocalMachine.OpenSubKey(uninstall);

                // If the default registry view returns no key, the lookup is tried again in the
                // 64-bit view. If that also returns null, the loop below throws, and the exception
                // is rethrown as an ApplicationException.
                if (rk == null)
                {
                    rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).
                            OpenSubKey(uninstall);
                }

                foreach (string skName in rk.GetSubKeyNames())
                {
                    RegistryKey skRk = rk.OpenSubKey(skName + @"\InstallProperties");

                    if (skRk != null && string.Equals(Convert.ToString(skRk.GetValue("DisplayName")), msiName, StringComparison.CurrentCultureIgnoreCase))
                    {
                        result = Convert.ToString(skRk.GetValue("UninstallString"));

                        // Turns the stored install command into quiet uninstall arguments. For
                        // example, "MsiExec.exe /I{product-code}" becomes "/X{product-code} /quiet
                        // /qn". Both Replace calls are case-sensitive.
                        result = result.Replace("/I", "/X");
                        result = result.Replace("MsiExec.exe", "").Trim();
                        result += " /quiet /qn";

                        break;
                    }
                }

                return result;
            }
            catch (Exception e)
            {
                // Only the message of the original exception is kept. In btnInstall_Click it
                // reaches the outer catch through the awaited Task.Run.
                throw new ApplicationException(e.Message);
            }
        }

        /// <summary>
        /// Can be called from any thread. It posts the insert at ContextIdle priority and returns
        /// at once, so the line appears later, on top of the status block.
        /// </summary>
        private void AddMessage(string message)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.installStatus.Inlines.InsertBefore(this.installStatus.Inlines.FirstInline, new Run(message));
                this.installStatus.Inlines.InsertBefore(this.installStatus.Inlines.FirstInline, new LineBreak());
            }), DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Same as AddMessage, but the line is shown in red.
        /// </summary>
        private void AddErrorMessage(string message)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                var runErrorMessage = new Run(message);
                runErrorMessage.Foreground = Brushes.Red;
                this.installStatus.Inlines.InsertBefore(this.installStatus.Inlines.FirstInline, runErrorMessage);
                this.installStatus.Inlines.InsertBefore(this.installStatus.Inlines.FirstInline, new LineBreak());
            }), DispatcherPriority.ContextIdle);
        }

        #endregion "Install"

        #region "Download Monitoring"

        /// <summary>
        /// Deletes any old copy, attaches the progress and completion handlers, then awaits the
        /// download. A failure surfaces at the await and is only logged. The success flag becomes
        /// true only through the completion handler.
        /// </summary>
        private async Task DowloadMonitoringFile()
        {
            try
            {
                using (WebClient wcmonitoring = new WebClient())
                {
                    var filePath = Path.Combine(InstallDirectory, SetupNameMonitoring);

                    if (File.Exists(filePath))
                        File.Delete(filePath);

                    Uri urlMonitor = new Uri(DOWNLOAD_URL + "/" + SetupNameMonitoring);
                    wcmonitoring.DownloadFileCompleted += new AsyncCompletedEventHandler(wc_DownloadMonitoringcomplet);
                    wcmonitoring.DownloadProgressChanged += new DownloadProgressChangedEventHandler(wc_DownloadMonitoringProgressChanged);
                    downloadingMonitorFile.Text = SetupNameMonitoring + " wird runtergeladen";
                    // ConfigureAwait(false) means the rest of this method, including disposal of
                    // the client, does not resume on the UI thread.
                    await wcmonitoring.DownloadFileTaskAsync(urlMonitor, filePath).ConfigureAwait(false);

                }
            }
            catch (Exception ex)
            {
                VetLogger.Log.Error(ex);
            }
        }

        /// <summary>
        /// Copies the percentage (0 to 100) to this package's progress bar through
        /// Dispatcher.Invoke.
        /// </summary>
        private void wc_DownloadMonitoringProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            monitorProgress.Visibility = Visibility.Visible;
            this.Dispatcher.Invoke(new Action(() =>
            {
                downloadMonitorStatus.Value = e.ProgressPercentage;
            }));
        }

        /// <summary>
        /// On error, clears the flag so the next press downloads the file again, and writes the
        /// failure to the status, the label and the log. Otherwise it sets the flag and marks the
        /// label as done.
        /// </summary>
        private void wc_DownloadMonitoringcomplet(object sender, AsyncCompletedEventArgs e)
        {

            if (e.Error != null)
            {
                IsDownloadMonitorSucceed = false;
                installStatus.Text += SetupNameMonitoring + ": Download failed due to error" + "\n";
                downloadingMonitorFile.Text = downloadingMonitorFile.Text + "..... fehlgeschlagen";
                VetLogger.Log.Error(SetupNameMonitoring + ": Download failed due to error");
                return;
            }
            else
                IsDownloadMonitorSucceed = true;

            downloadingMonitorFile.Text = downloadingMonitorFile.Text + ".... fertig";
        }

        #endregion "Download Monitoring"

        #region "Download Synchronisation"

        /// <summary>
        /// Same as the monitoring download, but it also sends the default network credentials.
        /// Before the download, OpenRead opens and closes the URL, so an unreachable file throws
        /// here, before any handler is attached. The exception text is then added to the label.
        /// </summary>
        private async Task DowloadSynchronisationFile()
        {
            try
            {
                using (WebClient wc = new WebClient())
                {
                    var filePath = Path.Combine(InstallDirectory, SetupNameSynchronisation);

                    if (File.Exists(filePath))
                        File.Delete(filePath);

                    wc.Credentials = CredentialCache.DefaultNetworkCredentials;
                    Uri url = new Uri(DOWNLOAD_URL + "/" + SetupNameSynchronisation);
                    var data = wc.OpenRead(url);
                    data.Close();
                    wc.DownloadFileCompleted += new AsyncCompletedEventHandler(wc_DownloadSynchronisationcomplet);
                    wc.DownloadProgressChanged += new DownloadProgressChangedEventHandler(wc_DownloadSynchronisationProgressChanged);
                    downloadingSynchroFile.Text = SetupNameSynchronisation + " wird runtergeladen";
                    await wc.DownloadFileTaskAsync(url, filePath).ConfigureAwait(false);

                }
            }
            catch (Exception ex)
            {
                VetLogger.Log.Error(ex);
                downloadingSynchroFile.Text += ex.ToString();
            }
        }

        private void wc_DownloadSynchronisationProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            syncProgress.Visibility = Visibility.Visible;
            this.Dispatcher.Invoke(new Action(() =>
            {
                downloadSynchroStatus.Value = e.ProgressPercentage;
            }));
        }

        /// <summary>
        /// On error, clears the flag and writes the failure to the label and the status. Otherwise
        /// it sets the flag and marks the label as done.
        /// </summary>
        private void wc_DownloadSynchronisationcomplet(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                IsDownloadSynchroSucceed = false;
                downloadingSynchroFile.Text = downloadingSynchroFile.Text + "..... fehlgeschlagen";
                installStatus.Text += SetupNameSynchronisation + ": Download failed due to error" + "\n";
                return;
            }
            else
                IsDownloadSynchroSucceed = true;

            downloadingSynchroFile.Text = downloadingSynchroFile.Text + "..... fertig";
        }

        #endregion "Download Synchronisation"

        #region "Download Connector"

        /// <summary>
        /// Uses the default network credentials. Any exception is logged and its text is added to
        /// the connector label, and the flag stays as the completion handler left it.
        /// </summary>
        private async Task DowloadConnectorFile()
        {
            try
            {
                using (WebClient wc = new WebClient())
                {
                    var filePath = Path.Combine(InstallDirectory, SetupNameConnector);

                    if (File.Exists(filePath))
                        File.Delete(filePath);

                    wc.Credentials = CredentialCache.DefaultNetworkCredentials;
                    Uri url = new Uri(DOWNLOAD_URL + "/" + SetupNameConnector);
                    wc.DownloadFileCompleted += new AsyncCompletedEventHandler(wc_DownloadConnectorcomplet);
                    wc.DownloadProgressChanged += new DownloadProgressChangedEventHandler(wc_DownloadConnectorProgressChanged);
                    downloadingConnectorFile.Text = SetupNameConnector + " wird runtergeladen";
                    await wc.DownloadFileTaskAsync(url, filePath).ConfigureAwait(false);

                }
            }
            catch (Exception ex)
            {
                VetLogger.Log.Error(ex);
                downloadingConnectorFile.Text += ex.ToString();
            }
        }

        /// <summary>
        /// Copies the percentage to the connector progress bar through Dispatcher.Invoke.
        /// </summary>
        private void wc_DownloadConnectorProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            connectorProgress.Visibility = Visibility.Visible;
            this.Dispatcher.Invoke(new Action(() =>
            {
                downloadConnectorStatus.Value = e.ProgressPercentage;
            }));
        }

        /// <summary>
        /// On error, clears the flag so a retry downloads the file again, and writes the failure to
        /// the status, the label and the log. Otherwise it sets the flag and marks the label as
        /// done.
        /// </summary>
        private void wc_DownloadConnectorcomplet(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                IsDownloadConnectorSuceed = false;
                installStatus.Text += SetupNameConnector + ": Download failed due to error" + "\n";
                downloadingConnectorFile.Text = downloadingConnectorFile.Text + "..... fehlgeschlagen";
                VetLogger.Log.Error(SetupNameConnector + ": Download failed due to error");
                return;
            }
            else
                IsDownloadConnectorSuceed = true;

            downloadingConnectorFile.Text = downloadingConnectorFile.Text + "..... fertig";
        }

        #endregion "Download Connector"

        #region "Button State Before Install"

        /// <summary>
        /// Shown after an incomplete download: hides Install and shows the retry button in its
        /// place.
        /// </summary>
        private void SettingButtonAfterDownload()
        {
            btnInstall.Visibility = Visibility.Hidden;
            btnInstallRetry.Visibility = Visibility.Visible;
        }

        #endregion "Button State Before Install"

        #region "Button State After Install"

        /// <summary>
        /// Shown after the installs: hides Install and Cancel so only Close is left.
        /// </summary>
        private void SettingButtonAfterInstall()
        {
            btnInstall.Visibility = Visibility.Hidden;
            btnCancel.Visibility = Visibility.Hidden;
            btnClose.Visibility = Visibility.Visible;
        }

        #endregion "Button State After Install"

        #region "CloseApp"

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            installerClosed();
        }

        /// <summary>
        /// Shared by the Close button and the automatic close after installing. Both paths end by
        /// closing this window.
        /// </summary>
        private void installerClosed()
        {

            Close();
        }
        #endregion "CloseApp"
    }
}
