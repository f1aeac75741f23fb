/*
 * Runs a self-update window for the product. On load it reads or creates a JSON settings file and
 * quits if another instance is running. It starts the update at once when launched with /i, or
 * when the client settings allow automatic self-update. An update kills the product's processes,
 * stops its Windows service and polls until it is Stopped, then downloads the setup file with
 * WebClient on a separate thread. Progress and completion events are sent back to the UI thread
 * with BeginInvoke, and completion installs only when the downloaded file's version equals the
 * latest version reported by the API. The shared download field lets the awaiting method resume
 * and restart the service once the download has failed or its check has run.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using ArkLicense.Model.Enums.ArkLicense;
using ArkLicense.Model.Items.Abstract.ArkLicense;

using Common.Common.Enumerations;
using Common.Common.Generics;
using Common.Common.Helpers;

using VeldeNor.Common;
using VeldeNor.Common.Base;
using VeldeNor.Common.Helpers;
using VeldeNor.Client.SelfUpdate.Base;

namespace VeldeNor.Client.SelfUpdate
{
    public partial class frmSelfUpdate : Form
    {
        /// <summary>
        /// Set in the Load handler, either from the JSON file or from defaults, and read by every
        /// other method, so nothing else works before Load has run.
        /// </summary>
        private SelfUpdateSettings settings;
        private SelfUpdateBusiness bus;
        /// <summary>
        /// Full local path of the downloaded setup; it is set on the download thread and read later
        /// by the completion handler for the version check and install.
        /// </summary>
        private string? setupFile;
        /// <summary>
        /// Replaced on each StartDownload call. DownloadFailed completes it with false, and the
        /// completion handler completes it with true; TrySetResult keeps whichever result came
        /// first.
        /// </summary>
        private TaskCompletionSource<bool>? download;

        public frmSelfUpdate()
        {
            InitializeComponent();
        }

        private void frmSelfUpdate_Load(object? sender, EventArgs e)
        {
            settings = new SelfUpdateSettings();
            Singleton<ClientSettingsHelper>.Instance.InitFiles();
            // When the settings file is missing, it is written from the defaults of a new
            // SelfUpdateSettings, so later runs read the same values.
            var _SettingFile = "SelfUpdateSettings.json".ToAttachPath(Singleton<ClientSettingsHelper>.Instance.SettingsPath);
            if (!_SettingFile.IsExists())
            {
                Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Run, "SelfUpdateSetting.json file created", @"SelfUpdate", null, LogSeverityEnum.Warning);
                Singleton<ClientSettingsHelper>.Instance.SettingsPath.ToCreateDirectory();
                var s = Singleton<JsonHelper>.Instance.SerializeObject(settings);
                Singleton<FileHelper>.Instance.WriteToFile(_SettingFile, s);
            }
            else
            {
                var s = Singleton<FileHelper>.Instance.ReadAllText(_SettingFile);
                // Values read from the file replace the defaults created above.
                settings = Singleton<JsonHelper>.Instance.DeserizalizeObject<SelfUpdateSettings>(s)!;
            }
            bus = new SelfUpdateBusiness(settings);

            // When IsRunning reports another instance, this one closes before any update step
            // starts.
            if (bus.IsRunning())
            {
                Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Run, "Duplicate instance running, current was closed", @"SelfUpdate", null, LogSeverityEnum.Warning);
                Close();
                return;
            }
            string[] args = Environment.GetCommandLineArgs();
            // A /i argument starts the update at once, without reading the auto-update flag below.
            if (!args.FirstOrDefault(x => x.ToLowerEng().Equals("/i")).IsNullOrEmpty())
            {
                DownloadAndInstallSetupFile();
                return;
            }
            Singleton<ClientSettingsHelper>.Instance.InitFiles();
            var _settingsConfig = Singleton<ClientSettingsHelper>.Instance.GetClientSettings();
            // Without /i, the update runs by itself only when isAutoSelfUpdate is on; otherwise it
            // waits for the button.
            if (_settingsConfig.Item1.GeneralSettings.UpdateSettings.isAutoSelfUpdate)
            {
                DownloadAndInstallSetupFile();
            }
        }

        private void btnDownload_Click(object? sender, EventArgs e)
        {
            DownloadAndInstallSetupFile();
        }

        /// <summary>
        /// Declared async void so the Load and Click handlers can start it without awaiting. The
        /// button stays disabled for the whole run.
        /// </summary>
        private async void DownloadAndInstallSetupFile()
        {
            btnDownload.Enabled = false;
            Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Run, settings.ProductServiceName + " is stopping", @"SelfUpdate", null, LogSeverityEnum.Info);
            // Every process matching ProductProcessByName is killed before the service is stopped.
            foreach (var p in Process.GetProcessesByName(settings.ProductProcessByName))
            {
                p.Kill();
            }
            try
            {
                Application.DoEvents();
                var _e2pservice = bus.GetServiceByName(settings.ProductServiceName, true);
                if (_e2pservice == null)
                {
                    Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Run, settings.ProductServiceName + " not found", @"SelfUpdate", null, LogSeverityEnum.Info);
                }
                else if (_e2pservice.Status == ServiceControllerStatus.Stopped)
                {
                    Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Run, settings.ProductServiceName + " has been already stopped", @"SelfUpdate", null, LogSeverityEnum.Info);
                }
                else
                {
                    // Stop only sends the request. ServiceController caches Status, so the service
                    // is fetched again after each 500 ms sleep, and messages are pumped in between
                    // so the window keeps repainting until Stopped.
                    _e2pservice.Stop();
                    _e2pservice = bus.GetServiceByName(settings.ProductServiceName, true);
                    Thread.Sleep(500);
                    while (_e2pservice.Status != ServiceControllerStatus.Stopped)
                    {
                        Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Run, settings.ProductServiceName + " wait for stopped", @"SelfUpdate", null, LogSeverityEnum.Info);
                        Application.DoEvents();
                        Thread.Sleep(500);
                        _e2pservice = bus.GetServiceByName(settings.ProductServiceName, true);

                    };
                }
            }
            catch (Exception ex)
            {
                // A failure while stopping is only logged, and the download still goes ahead.
                Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Run, "Error occured " + ex.Message + " while " + settings.ProductServiceName + " is stopping", @"SelfUpdate", null, LogSeverityEnum.Error);
            }
            try
            {
                // The service stays stopped and the button disabled until the download and its install are done.
                await StartDownload(settings.ClientDownloadUrl);
                // After a version mismatch the application exits and the form is gone; pumping messages
                // then would take the exit's own message (under Mono).
                if (!IsDisposed)
                    Application.DoEvents();
                // The service is started again only if it exists and is Stopped, after the
                // download has failed or its check has run.
                var _e2pservice = bus.GetServiceByName(settings.ProductServiceName, true);
                if (_e2pservice != null && _e2pservice.Status == ServiceControllerStatus.Stopped)
                {
                    _e2pservice.Start();
                }
            }
            catch (Exception)
            {
                Application.DoEvents();
                // Same restart as above, used when awaiting the download throws.
                var _e2pservice = bus.GetServiceByName(settings.ProductServiceName, true);
                if (_e2pservice != null && _e2pservice.Status == ServiceControllerStatus.Stopped)
                {
                    _e2pservice.Start();
                }
            }
            btnDownload.Enabled = true;
        }

        /// <summary>
        /// Downloads the setup on a thread of its own; the task ends when the download has failed, or
        /// when it is done and its version check and install have run.
        /// </summary>
        private Task StartDownload(string? url)
        {
            // Turns off the WinForms check that throws on control access from a non-UI thread; the
            // event handlers below still marshal through BeginInvoke.
            CheckForIllegalCrossThreadCalls = false;
            // The Task returned below completes only through DownloadFailed or the completion
            // handler.
            download = new TaskCompletionSource<bool>();
            try
            {
                Thread thread = new Thread(() =>
                {
                    try
                    {
                        // Item2 of the helper's result becomes the WebClient proxy.
                        var _proxy = Singleton<ClientSettingsHelper>.Instance.GetWebProxyFromSettings().Item2;
                        WebClient client = new WebClient()
                        {
                            Proxy = _proxy
                        };
                        client.DownloadProgressChanged += client_DownloadProgressChanged;
                        client.DownloadFileCompleted += client_DownloadFileCompleted;
                        var _clientSettings = Singleton<ClientSettingsHelper>.Instance.GetClientSettings();
                        // Setup path is SetupLocalFileName joined to the client's DownloadPath. It
                        // is kept in a field because the completion handler runs later.
                        setupFile = settings.SetupLocalFileName.ToAttachPath(_clientSettings.Item1?.GeneralSettings.PathSettings.DownloadPath!);
                        // The returned task is not awaited, so the thread ends right away and the
                        // result arrives through DownloadFileCompleted. A null or malformed url
                        // makes new Uri throw into the catch below.
                        client.DownloadFileTaskAsync(new Uri(url), setupFile);
                    }
                    catch (Exception ex)
                    {
                        DownloadFailed(ex);
                    }
                });
                thread.Start();
            }
            catch (Exception ex)
            {
                DownloadFailed(ex);
            }
            return download.Task;
        }

        /// <summary>
        /// Logs the error and completes the pending task with false. The ?. skips completion when
        /// no download has begun.
        /// </summary>
        private void DownloadFailed(Exception ex)
        {
            Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Run, "Error occured while setup file downloading " + settings.ProductServiceName + " " + ex.Message, @"SelfUpdate", null, LogSeverityEnum.Error);
            download?.TrySetResult(false);
        }

        private void client_DownloadProgressChanged(object? sender, DownloadProgressChangedEventArgs e)
        {
            this.BeginInvoke(new MethodInvoker(() =>
            {
                btnDownload.Enabled = false;
                double bytesIn = e.BytesReceived;

                double totalBytes = e.TotalBytesToReceive;
                // Without a content length the total is -1: no percentage can be told.
                double percentage = totalBytes > 0 ? bytesIn / totalBytes * 100 : 0;

                // Clamped to the bar's Minimum..Maximum, since setting Value outside that range
                // throws.
                gauge1.Value = Math.Max(gauge1.Minimum, Math.Min(gauge1.Maximum, (int)percentage));
                gauge1.Refresh();
                lblInfo.Text = Math.Round(percentage, 2).ToString("###.00") + "% completed";
            }));
        }

        private void client_DownloadFileCompleted(object? sender, AsyncCompletedEventArgs e)
        {
            this.BeginInvoke(new MethodInvoker(async () =>
            {
                btnDownload.Enabled = false;
                try
                {
                    // An error or cancellation counts as a failed download. Otherwise the version
                    // check runs, and the button is re-enabled only when it passes and Install has
                    // been called.
                    if (e.Error != null || e.Cancelled)
                        DownloadFailed(e.Error ?? new OperationCanceledException());
                    else if (await VersionCheck(setupFile)) btnDownload.Enabled = true;
                }
                finally
                {
                    ((WebClient)sender!).Dispose();
                    // The finally block always completes the task, with true unless DownloadFailed
                    // set false first, so the awaiting update method resumes even if VersionCheck
                    // throws.
                    download?.TrySetResult(true);
                }
            }));
        }

        public async Task<bool> VersionCheck(string? setupFilePath)
        {

            var _e2Psettings = Singleton<ClientSettingsHelper>.Instance.GetClientSettings().Item1;
            string? _downloadFileVersion = Singleton<VersionHelper>.Instance.GetVersion(setupFilePath);

            string? _latestFileVersion = await GetLatestVersion(_e2Psettings);

            // Compared as strings, so an empty latest version, returned when offline or on a
            // failed request, counts as a mismatch against any non-empty file version.
            if (_downloadFileVersion != _latestFileVersion)
            {
                // On a mismatch, automatic self-update is switched off in the saved client
                // settings so the next start does not retry by itself. The user is told, and the
                // application exits without installing.
                _e2Psettings.GeneralSettings.UpdateSettings.isAutoSelfUpdate = false;
                Singleton<ClientSettingsHelper>.Instance.SetClientSettings(_e2Psettings);
                Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Run, $"There is a version mismatch between the downloaded file and the expected file. Download File Version : {_downloadFileVersion} Latest File Version : {_latestFileVersion}", @"SelfUpdate", null, LogSeverityEnum.Error);
                MessageBox.Show("The update process failed. Then try again.");
                Application.Exit();
                return false;
            }
            // Install runs only when both versions are equal.
            bus.Install(setupFilePath);
            return true;
        }

        public async Task<string> GetLatestVersion(ClientSettings? e2Psettings)
        {
            // The request starts from the product constants. Customer details come from the
            // license package when it has a customer; otherwise the request uses one client of
            // type Business.
            CustomersRequestItem customersRequestItem = new()
            {
                ProductGuid = VeldeNorCommonConstants.E2PProductGuid,
                ProductVersion = VeldeNorCommonConstants.E2PProductVersion,
            };
            string customerEmail = string.Empty;
            string customerPassword = string.Empty;
            if (settings != null)
            {
                // Email and password are decrypted from the client's register settings.
                customerEmail = e2Psettings!.RegisterSettings.CustomerEmail.ToDecrypt()!;
                customerPassword = e2Psettings!.RegisterSettings.CustomerPassword.ToDecrypt()!;
            }
            var licensePackage = await Singleton<CommonShared>.Instance.GetLicensePackage();
            if (licensePackage != null && licensePackage.Customer != null)
            {
                customersRequestItem.ClientCount = licensePackage.Customer.ClientCount;
                customersRequestItem.CustomerName = licensePackage.Customer.CustomerName;
                customersRequestItem.CustomerDescription = licensePackage.Customer.CustomerDescription;
                customersRequestItem.CustomerType = EnumExtenstions.ToEnum<CustomerTypeEnum>(licensePackage.Customer.CustomerType);
                customersRequestItem.CustomerPhone = licensePackage.Customer.CustomerPhone;

                #region Update Registers

                // The Data directory is created if needed, but register.json is only rewritten
                // when it already exists, taking the license package's customer details.
                var dataPath = "Data".ToAttachPath(VeldeNorCommonConstants.InstallDir);
                dataPath.ToCreateDirectory();
                var RegisterPath = "register.json".ToAttachPath(dataPath);
                if (RegisterPath.IsExists())
                {
                    var json = System.IO.File.ReadAllText(RegisterPath, System.Text.Encoding.UTF8);
                    var request = Singleton<JsonHelper>.Instance.DeserizalizeObject<CustomersRequestItem>(json)!;
                    request.ClientCount = customersRequestItem.ClientCount;
                    request.CustomerName = customersRequestItem.CustomerName;
                    request.CustomerDescription = customersRequestItem.CustomerDescription;
                    request.CustomerPhone = customersRequestItem.CustomerPhone;
                    request.CustomerType = EnumExtenstions.ToEnum<CustomerTypeEnum>(customersRequestItem.CustomerType);
                    System.IO.File.WriteAllText(RegisterPath, Singleton<JsonHelper>.Instance.SerializeObject(request));
                }

                #endregion
            }
            else
            {
                customersRequestItem.ClientCount = 1;
                customersRequestItem.CustomerType = CustomerTypeEnum.Business;
            }
            customersRequestItem.CustomerEmail = customerEmail;
            customersRequestItem.CustomerPassword = customerPassword;

            // An empty email or password is replaced with a fixed value before sending.
            if (customersRequestItem.CustomerEmail.IsNullOrEmpty())
            {
                customersRequestItem.CustomerEmail = "info@updates.example";
            }
            if (customersRequestItem.CustomerPassword.IsNullOrEmpty())
            {
                customersRequestItem.CustomerPassword = "DEFAULT_PASSWORD_PLACEHOLDER";
            }
            // The request returned by ToAttachEnvironments replaces the one built so far.
            customersRequestItem = customersRequestItem.ToAttachEnvironments(VeldeNorCommonConstants.E2PProductGuid);

            // Without internet, or on any response other than 200 with data, the result is
            // string.Empty.
            if (Singleton<DNSHelper>.Instance.IsConnectedInternet)
            {
                var response = await Singleton<APIHelper>.Instance.GetLatestClientVersion(customersRequestItem);
                if (response.StatusCode == HttpStatusCode.OK && response.Data != null)
                {
                    return $"{response.Data}";
                }
            }
            return string.Empty;
        }
    }
}
