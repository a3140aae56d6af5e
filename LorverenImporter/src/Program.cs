/*
 * Entry point that allows one running instance per module name and either shows the import dialog
 * or runs the import without a window. The static constructor takes a named mutex before Main
 * runs, and only the instance that created it sets up the file log and does any work. A later
 * instance just brings the earlier one's window to the front and exits. Main loads the app
 * settings into static retry and timeout values, picks the mode from the first argument or the
 * config, and may restart itself elevated.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using System.Configuration;
using System.Collections.Specialized;
using System.Web;


namespace Lorveren.Importer
{
    static class Program
    {
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);

        /// <summary>
        /// Show command for ShowWindowAsync that restores a minimised window to its former size and
        /// position.
        /// </summary>
        const int SW_RESTORE = 9;

        private static Mutex mutex;
        private static bool createdNew;

        static Program()
        {
            // Initially owned and named after the executable's manifest module name, so every
            // process of this program shares it; createdNew is true only for the first.
            mutex = new Mutex(true, Assembly.GetExecutingAssembly().ManifestModule.Name, out createdNew);

            if (createdNew)
            {
                string roamingLogFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                roamingLogFolder = Path.Combine(roamingLogFolder, "CydeTec");

                string localLogFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                localLogFolder = Path.Combine(localLogFolder, "CydeTec");

                // The roaming folder is deleted with its contents unless it resolves to the same
                // path as the local one that holds the log. Any failure, such as the folder not
                // existing, is ignored.
                if (roamingLogFolder != localLogFolder)
                {
                    try
                    {
                        Directory.Delete(roamingLogFolder, true);
                    }
                    catch
                    {
                        // do nothing
                    }
                }

                // Only the first instance writes to the log; AutoFlush makes each trace line reach
                // the file at once.
                CustomTraceListener tl = new CustomTraceListener(Path.Combine(localLogFolder, "CydeTec.log"));
                Trace.AutoFlush = true;
                Trace.Listeners.Add(tl);
            }
        }

        [STAThread]
        static void Main(string[] args)
        {
            try
            {

                CertificateIdentifier certIdentifier = new CertificateIdentifier();

                if (createdNew)
                {
                    Trace.TraceInformation("Starting application.");
                    Trace.TraceInformation("Product version: {0}", Application.ProductVersion);
                    if (args.Length != 0)
                    {
                        for (int index = 0; index < args.Length; index++)
                        {
                            Trace.TraceInformation("Runtime argument args[" + index + "]:{0}", args[index]);
                        }
                    }

                    string value = "";

                    Trace.TraceInformation("IsUserAdministrator():" + IsUserAdministrator());

                    NameValueCollection appSettings = ConfigurationManager.AppSettings;

                    SettingProperties settings = new SettingProperties();
                    try
                    {
                        settings = SettingProperties.CheckSettingProperties(appSettings);
                        RetryableRequest.maxRetryCount = int.Parse(settings.MaxRetryCount);
                        RetryableRequest.initialWaitTimeSecond = int.Parse(settings.InitialWaitTimeSecond);
                        // The setting is in seconds and is stored in milliseconds, so 30 becomes
                        // 30000.
                        WebRequestExtensions.httpWebRequestTimeout = int.Parse(settings.HttpWebRequestTimeout) * 1000;
                    }
                    catch (ImportException e)
                    {
                        Trace.TraceError("100: Failed to read preference file. Confirm that preference file exists and it is readable and writable."); 
                        // Without readable settings the process ends without a window; the finally
                        // block still releases the mutex.
                        return;
                    }

                    certIdentifier = CertificateIdentifier.SetAssetManagementToolParamater(appSettings);
                    // A first argument equal to either mode constant overrides the mode taken from
                    // the config, and only the asset management mode reads further arguments into
                    // the identifier.
                    if ((args.Length >= 1) && (args[0].Equals(Entrypoint.IsExecAssetManagementTool) || args[0].Equals(Entrypoint.IsExecNormal)))
                    {
                        certIdentifier.AssetManagementTool = args[0];

                        if (args[0].Equals(Entrypoint.IsExecAssetManagementTool))
                        {
                            certIdentifier = CertificateIdentifier.updateConfigFromArgs(args, certIdentifier);
                        }
                    }
                    else
                    {
                        // Without a mode argument, any config value other than the asset
                        // management constant, including none, means the interactive mode.
                        if (string.IsNullOrEmpty(certIdentifier.AssetManagementTool) || !certIdentifier.AssetManagementTool.Equals(Entrypoint.IsExecAssetManagementTool))
                        {
                            certIdentifier.AssetManagementTool = Entrypoint.IsExecNormal;
                        }
                    }

                    // The root certificate flag falls back in the same way to the not-install
                    // constant for any other value.
                    if (string.IsNullOrEmpty(certIdentifier.InstallRootCertificate) || !certIdentifier.InstallRootCertificate.Equals(Entrypoint.IsInstallRootCertificate))
                    {
                        certIdentifier.InstallRootCertificate = Entrypoint.IsNotInstallRootCertificate;
                    }

                    if (certIdentifier.AssetManagementTool.Equals(Entrypoint.IsExecNormal))
                    {
                        // Exactly one argument is taken as a URL-encoded link: it is decoded, the
                        // configured custom URL text is removed, and the rest is parsed. A link
                        // made of the custom URL followed by an identifier leaves just the
                        // identifier.
                        if (args.Length == 1)
                        {
                            value = HttpUtility.UrlDecode(args[0]);
                            string customUrl = appSettings["CustomURL"];
                            value = value.Replace(customUrl, "");
                            try
                            {
                                CertificateIdentifier parsed = CertificateIdentifier.Parse(value);
                                // Policies whose id contains this text need administrator rights;
                                // without them the process relaunches itself through the runas
                                // verb with the same argument, and this instance ends.
                                if (parsed.PolicyId.Contains("CCS"))
                                {
                                    if (!IsUserAdministrator())
                                    {
                                        Trace.TraceInformation("Restart as administrator.");
                                        ProcessStartInfo startInfo = new ProcessStartInfo
                                        {
                                            FileName = Process.GetCurrentProcess().MainModule.FileName,
                                            Verb = "runas",
                                            Arguments = args[0]
                                        };

                                        try
                                        {
                                            Process.Start(startInfo);
                                            Trace.TraceInformation("Restart as administrator is finish.");
                                            return;
                                        }
                                        catch (Exception e)
                                        {
                                            // A refused elevation prompt or a failed start also
                                            // ends this instance, with the error only logged.
                                            Trace.TraceError("Failed to restart as administrator.");
                                            Trace.TraceError(e.ToString());
                                            return;
                                        }
                                    }
                                }
                            }
                            catch (System.FormatException e)
                            {
                                // An argument that does not parse still opens the dialog, with an
                                // empty box.
                                Trace.TraceWarning("The runtime argument is not in the CertificateIdentifier format.");
                                value = "";
                            }
                        }

                        Application.EnableVisualStyles();
                        Application.SetCompatibleTextRenderingDefault(false);
                        MainWin mainForm = new MainWin(value ?? "", certIdentifier, settings);

                        Application.Run(mainForm);
                    }
                    else
                    {
                        // The value passed here is still empty, because only the interactive
                        // branch fills it; everything else comes from the config and arguments
                        // held in certIdentifier.
                        ImportResult importResult = Entrypoint.Execute(value, certIdentifier, settings);

                        EndProcessBackGround(importResult);
                    }
                }
                else
                {
                    // A second instance does no import; it only brings the first one's window
                    // forward.
                    Process previousProcess = GetPreviousProcess();
                    if (previousProcess != null)
                    {
                        IntPtr handle = previousProcess.MainWindowHandle;
                        // A zero handle means the earlier process has no main window, so nothing
                        // is shown.
                        if (handle != IntPtr.Zero)
                        {
                            if (IsIconic(handle))
                            {
                                ShowWindowAsync(handle, SW_RESTORE);
                            }

                            SetForegroundWindow(handle);
                        }
                    }
                }
            }
            finally
            {
                // Only the owner releases the mutex, since ReleaseMutex throws for a thread that
                // does not own it.
                if (createdNew)
                    mutex.ReleaseMutex();

            }
        }
        /// <summary>
        /// Under UAC, a process of an administrator account that is not elevated gets false here,
        /// which is what leads to the elevated restart.
        /// </summary>
        private static bool IsUserAdministrator()
        {
            //bool value to hold our return value
            bool isAdmin;
            using (WindowsIdentity user = WindowsIdentity.GetCurrent())
            {
                WindowsPrincipal principal = new WindowsPrincipal(user);
                isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            return isAdmin;
        }


        /// <summary>
        /// Looks for another process with the same process name whose executable path matches this
        /// one's, ignoring case, so a program of the same name elsewhere is not chosen. A process
        /// whose main module cannot be read throws Win32Exception and is skipped.
        /// </summary>
        private static Process GetPreviousProcess()
        {
            Process currentProcess = Process.GetCurrentProcess();
            string currentFilename = currentProcess.MainModule.FileName;
            foreach (Process p in Process.GetProcessesByName(currentProcess.ProcessName))
            {
                if (p.Id == currentProcess.Id)
                    continue;
                string filename;
                try
                {
                    filename = p.MainModule.FileName;
                }
                catch (System.ComponentModel.Win32Exception e)
                {
                    continue;
                }

                if (String.Compare(filename, currentFilename, true) == 0)
                {
                    return p;
                }
            }
            return null;
        }

        /// <summary>
        /// Logs the outcome of a run without a window. On failure the message is the Messages
        /// resource named after the error code, read in the invariant culture so the log text does
        /// not depend on the user's language.
        /// </summary>
        private static void EndProcessBackGround(ImportResult result)
        {
            if (result.InstalledCertificate != null)
            {
                Trace.TraceInformation("Execution end from asset management tool.");
            }
            else
            {
                ImportException ex = result.ErrorData;

                Trace.TraceError(Messages.ResourceManager.GetString(ex.ErrorCode.ToString(), System.Globalization.CultureInfo.InvariantCulture));
            }
        }

    }
}
