/*
 * Runs a modal dialog that asks for an authentication code and uses it to fetch certificates.
 * ShowMiniForm copies its arguments into static fields, shows the form, and returns ReturnValue
 * once the dialog has closed. Submitting starts a worker thread that calls
 * Entrypoint.RetrieveDeviceCertificate4UPN, and Invoke runs the UI changes before and after that
 * call on the form's thread. The allowToClose and askToClose flags decide whether a close request
 * is refused, confirmed with the user, or let through.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;

namespace Lorveren.Importer
{
    public partial class FrmInputAuthCode : Form
    {
        /// <summary>
        /// Set by the worker thread. It is non-null only after a successful retrieval, so
        /// ShowMiniForm returns null after a failure or a confirmed quit.
        /// </summary>
        X509Certificate2Collection ReturnValue;
        /// <summary>
        /// These statics carry ShowMiniForm's arguments and the typed code to the worker thread.
        /// They are shared by all instances, so each call overwrites the previous values.
        /// </summary>
        private static String _deviceKey;
        private static IEnumerable<Cookie> _session;
        private static String _action;
        private static String _inputAuthCode;
        private static String _pfxPassword;
        private static String _error;
        private static String _sessionError;
        private static Boolean _isUserContext;

        /// <summary>
        /// Outcome of the last attempt, which ChangeUIPostprocess reads to choose between a retry
        /// and closing the dialog.
        /// </summary>
        private ImportException _iex;
        private Exception _ex;

        /// <summary>
        /// allowToClose is false while a request runs, so every close is cancelled. askToClose is
        /// cleared before the form closes itself, so the quit prompt appears only for closes the
        /// user starts.
        /// </summary>
        private bool allowToClose = true;
        private bool askToClose = true;

        /// <summary>
        /// Initializes a new instance of the <see cref="FrmInputAuthCode"/> class.
        /// </summary>
        public FrmInputAuthCode()
        {
            this.InitializeComponent();
            this.Text = Application.ProductName;
        }

        /// <summary>
        /// Shows the mini form.
        /// </summary>
        /// <param name="deviceKey">The device key.</param>
        /// <param name="session">The session cookies.</param>
        /// <param name="action">The action.</param>
        /// <param name="pfxPassword">The PFX password.</param>
        /// <param name="error">The error page.</param>
        /// <param name="sessionError">The session error page.</param>
        /// <param name="isUserContext">Whether the certificate is installed in the user context.</param>
        /// <returns>The retrieved certificates, or null.</returns>
        public static X509Certificate2Collection ShowMiniForm(string deviceKey, IEnumerable<Cookie> session, string action, string pfxPassword, string error, string sessionError, Boolean isUserContext)
        {
            var form = new FrmInputAuthCode();
            _deviceKey = deviceKey;
            _session = session;
            _action = action;
            _pfxPassword = pfxPassword;
            _error = error;
            _sessionError = sessionError;
            _isUserContext = isUserContext;

            // Blocks until the form closes; ReturnValue is read after that and before Dispose.
            form.ShowDialog();
            X509Certificate2Collection certificates = form.ReturnValue;
            form.Dispose();

            return certificates;
        }

        private void btnSubmit_Click(object sender, EventArgs e)
        {
            // Kept in a static so the worker thread can pass it on.
            _inputAuthCode = this.txtAuthenticationCode.Text;

            // An empty code is rejected before any thread starts, and the dialog stays open.
            if (String.IsNullOrEmpty(_inputAuthCode) == true)
            {
                string msg = CoreMessages.AuthCodeIsNullOrEmpty;
                MessageBox.Show(this, msg, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // The request runs off the UI thread so the dialog stays responsive. The UI culture is
            // copied so culture-dependent work on the worker matches the dialog, and as a
            // background thread it cannot keep the process alive.
            var t = new Thread(this.UserAuthenticateThreadStart)
            {
                CurrentUICulture = Thread.CurrentThread.CurrentUICulture,
                IsBackground = true,
            };
            t.Start();
        }

        private void FrmInputAuthCode_FormClosing(object sender, FormClosingEventArgs e)
        {
            // A request is still running, so refuse every close, including the system close box.
            if (this.allowToClose == false)
            {
                e.Cancel = true;
                return;
            }

            if (this.askToClose == true)
            {
                // Any answer but Yes keeps the dialog open; on Yes the close proceeds with
                // ReturnValue still null.
                if (MessageBox.Show(this, CoreMessages.Quit, Application.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) != DialogResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
            }

        }

        private void UserAuthenticateThreadStart()
        {
            // Invoke waits for the UI thread, so the controls are disabled and closing is blocked
            // before the request begins. Clearing both error fields keeps an earlier attempt's
            // error from being acted on.
            this.Invoke(new Action(this.ChangeUIPreprocess));
            this._iex = null;
            this._ex = null;

            try
            {
                // If this returns null without throwing, no error is recorded and
                // ChangeUIPostprocess leaves the dialog open.
                this.ReturnValue = Entrypoint.RetrieveDeviceCertificate4UPN(_deviceKey, _session, _action, _inputAuthCode, _pfxPassword, _error, _sessionError, _isUserContext);
            }
            catch (ImportException iex)
            {
                this.ReturnValue = null;
                this._iex = iex;
            }
            catch (Exception ex)
            {
                // Any other failure is kept separately so it can be handed to Entrypoint.ep_ex.
                this.ReturnValue = null;
                this._ex = ex;
            }


            // Back on the UI thread to re-enable the controls and act on the outcome.
            this.Invoke(new Action(this.ChangeUIPostprocess));
        }

        private void ChangeUIPreprocess()
        {
            this.allowToClose = false;
            this.ChangeUIState(false);
        }

        /// <summary>
        /// Changes the UI state.
        /// </summary>
        /// <param name="enabled">if set to <c>true</c> [enabled].</param>
        private void ChangeUIState(bool enabled)
        {
            this.txtAuthenticationCode.Enabled = enabled;
            this.btnSubmit.Enabled = enabled;
            this.Cursor = enabled ? Cursors.Default : Cursors.WaitCursor;
        }

        private void ChangeUIPostprocess()
        {
            this.allowToClose = true;
            this.ChangeUIState(true);

            // On success, close without the quit prompt so ShowMiniForm returns the certificates.
            if (this.ReturnValue != null)
            {
                this.askToClose = false;
                this.Close();
                return;
            }

            if (this._iex != null)
            {
                // A rejected code is the only retryable case: the box is cleared for another try
                // and the dialog stays open.
                if (ImportErrorCode.UserAuthenticationFailure.Equals(this._iex.ErrorCode))
                {
                    string msg = CoreMessages.UserAuthenticationFailure;
                    MessageBox.Show(this, msg, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    this.txtAuthenticationCode.Clear();
                    this.txtAuthenticationCode.Focus();
                    return;
                }

                // Other import errors are handed to Entrypoint.ep_iex and the dialog closes, so
                // ShowMiniForm returns null.
                Entrypoint.ep_iex = this._iex;
                this.askToClose = false;
                this.Close();
                return;
            }

            if (this._ex != null)
            {
                // Unexpected exceptions go to Entrypoint.ep_ex in the same way, again with a null
                // result.
                Entrypoint.ep_ex = this._ex;
                this.askToClose = false;
                this.Close();
            }
        }
    }
}
