/*
 * Runs a modal dialog that collects proxy credentials and then sends the greeting request that
 * yields session cookies. ShowMiniForm stores its arguments in static fields before constructing
 * the form, because the constructor formats _proxyHost into the proxy label. Submitting writes the
 * user name, domain and password into ProxyCredentials. A worker thread then calls
 * Entrypoint.Greeting, and Invoke hands the UI updates back to the form's thread. The cookies end
 * up in Ret, which ShowMiniForm returns; errors other than proxy authentication failures are
 * passed to Entrypoint and the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;

namespace Lorveren.Importer
{
    public partial class FrmInputCredentials : Form
    {
        /// <summary>
        /// Written by the worker thread; it stays null after any failure or a confirmed quit.
        /// </summary>
        private IEnumerable<Cookie> Ret;
        /// <summary>
        /// These statics let the constructor and the worker thread reach ShowMiniForm's arguments.
        /// Every call overwrites them.
        /// </summary>
        private static string _greeting;
        private static string _userAgent;
        private static CertificateIdentifier _input;
        private static string _proxyHost;

        private ImportException _iex;
        private Exception _ex;

        /// <summary>
        /// While a request runs, allowToClose is false and every close is cancelled. askToClose is
        /// cleared before the form closes itself, so only closes the user starts get the quit
        /// prompt.
        /// </summary>
        private bool allowToClose = true;
        private bool askToClose = true;

        /// <summary>
        /// Initializes a new instance of the <see cref="FrmInputCredentials"/> class.
        /// </summary>
        public FrmInputCredentials()
        {
            this.InitializeComponent();
            this.Text = Application.ProductName;
            // Reads _proxyHost, so the label shows whatever ShowMiniForm stored last; a null host
            // formats as an empty string.
            string proxyServer = String.Format(CoreMessages.ProxyServer, _proxyHost);
            this.lblProxyServer.Text = proxyServer;
        }

        /// <summary>
        /// Shows the mini form.
        /// </summary>
        /// <param name="greeting">The greeting.</param>
        /// <param name="input">The certificate identifier.</param>
        /// <param name="proxyHost">The proxy host.</param>
        /// <param name="userAgent">The user agent.</param>
        /// <returns></returns>
        public static IEnumerable<Cookie> ShowMiniForm(string greeting, CertificateIdentifier input, string proxyHost, string userAgent)
        {
            // Order matters: these must be assigned before new FrmInputCredentials() below reads
            // _proxyHost.
            _greeting = greeting;
            _userAgent = userAgent;
            _input = input;
            _proxyHost = proxyHost;

            var form = new FrmInputCredentials();
            // Blocks until the form closes; Ret is read after that and before Dispose.
            form.ShowDialog();
            IEnumerable<Cookie> cookies = form.Ret;
            form.Dispose();

            return cookies;
        }

        private void btnSubmit_Click(object sender, EventArgs e)
        {
            // Both fields are required. The first empty one gets focus, and nothing is sent.
            if (String.IsNullOrEmpty(this.txtUserName.Text) == true)
            {
                string msg = CoreMessages.UserNameIsNullOrEmpty;
                MessageBox.Show(this, msg, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                this.txtUserName.Focus();
                return;
            }

            if (String.IsNullOrEmpty(this.txtPassword.Text) == true)
            {
                string msg = CoreMessages.PasswordIsNullOrEmpty;
                MessageBox.Show(this, msg, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                this.txtPassword.Focus();
                return;
            }

            // Splits on the last '@', so "user@corp@domain" gives the user name "user@corp" and
            // the domain "domain". Without an '@', the domain of an earlier attempt is cleared.
            int idx = this.txtUserName.Text.LastIndexOf("@");
            if (idx < 0)
            {
                ProxyCredentials.UserName = this.txtUserName.Text;
                ProxyCredentials.Domain = string.Empty;
            }
            else
            {
                ProxyCredentials.UserName = this.txtUserName.Text.Substring(0, idx);
                ProxyCredentials.Domain = this.txtUserName.Text.Substring(idx + 1, this.txtUserName.Text.Length - (idx + 1));
            }

            // All three values are in the shared ProxyCredentials statics before the worker thread
            // starts.
            ProxyCredentials.Password = this.txtPassword.Text;

            // The request runs off the UI thread, with the UI culture copied. As a background
            // thread it cannot keep the process alive.
            var t = new Thread(this.UserAuthenticateThreadStart)
            {
                CurrentUICulture = Thread.CurrentThread.CurrentUICulture,
                IsBackground = true,
            };
            t.Start();
        }

        private void UserAuthenticateThreadStart()
        {
            // Invoke is synchronous, so the controls are disabled and closing is blocked before
            // Greeting runs. Errors left from the last attempt are cleared.
            this.Invoke(new Action(this.ChangeUIPreprocess));
            this._iex = null;
            this._ex = null;

            try
            {
                this.Ret = Entrypoint.Greeting(_greeting, _input, _userAgent);
            }
            catch (WebException)
            {
                // Every WebException is recorded as a proxy authentication failure, which keeps
                // the dialog open for another try. This catch must stay ahead of the general
                // Exception catch to be reached.
                this.Ret = null;
                this._iex = new ImportException(ImportErrorCode.ProxyAuthenticateError);
            }
            catch (ImportException iex)
            {
                this.Ret = null;
                this._iex = iex;
            }
            catch (Exception ex)
            {
                // Unexpected failures are kept apart so they can be handed to Entrypoint.ep_ex.
                this.Ret = null;
                this._ex = ex;
            }


            this.Invoke(new Action(this.ChangeUIPostprocess));
        }


        private void ChangeUIPreprocess()
        {
            this.allowToClose = false;
            this.ChangeUIState(false);
        }

        private void ChangeUIState(bool enabled)
        {
            this.txtUserName.Enabled = enabled;
            this.txtPassword.Enabled = enabled;
            this.btnSubmit.Enabled = enabled;
            this.Cursor = enabled ? Cursors.Default : Cursors.WaitCursor;
        }

        private void ChangeUIPostprocess()
        {
            // The controls are re-enabled first, so the dialog is usable again whatever the
            // outcome.
            this.allowToClose = true;
            this.ChangeUIState(true);

            // On success, close without the quit prompt so ShowMiniForm returns the cookies. If
            // Greeting returned null without throwing, no branch below matches and the dialog
            // stays open.
            if (this.Ret != null)
            {
                this.askToClose = false;
                this.Close();
                return;
            }

            if (this._iex != null)
            {
                // A proxy authentication failure is the retryable case: the entered text is kept
                // and the user name box gets focus.
                if (ImportErrorCode.ProxyAuthenticateError.Equals(this._iex.ErrorCode))
                {
                    string msg = CoreMessages.ProxyAuthenticateError;
                    MessageBox.Show(this, msg, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    this.txtUserName.Focus();
                    return;
                }
                // Other import errors go to Entrypoint.ep_iex and the dialog closes with Ret null.
                Entrypoint.ep_iex = this._iex;
                this.askToClose = false;
                this.Close();
                return;
            }

            if (this._ex != null)
            {
                // Unexpected exceptions go to Entrypoint.ep_ex, and the dialog closes with Ret
                // null.
                Entrypoint.ep_ex = this._ex;
                this.askToClose = false;
                this.Close();
            }
        }

        private void FrmInputCredentials_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Refuse any close while a request is in flight.
            if (this.allowToClose == false)
            {
                e.Cancel = true;
                return;
            }

            if (this.askToClose == true)
            {
                // Only Yes lets the close through, and Ret stays null.
                if (MessageBox.Show(this, CoreMessages.Quit, Application.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) != DialogResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
            }
        }
    }
}
