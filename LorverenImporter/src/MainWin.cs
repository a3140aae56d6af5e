/*
 * Dialog that takes a certificate identifier and runs the import for it on a background thread,
 * with the controls disabled meanwhile. The click handler disables input, and the worker calls
 * Entrypoint.Execute with the typed text plus the settings and identifier object given to the
 * constructor. The result is marshalled back to the UI thread and either closes the form or
 * reports the error and re-enables input. Two flags steer closing: allowToClose blocks every close
 * while an import runs, and askToClose decides whether the user must confirm.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Web;

namespace Lorveren.Importer
{
    public class MainWin : Form
    {
        private Label Instruction;
        private Label CertificateIdentifierLabel;
        private TextBox CertificateIdentifier;
        private Button Import;

        SettingProperties _settings = new SettingProperties();
        CertificateIdentifier _certIdentifier = new CertificateIdentifier();

        /// <summary>
        /// False only between ChangeUIPreprocess and ChangeUIPostprocess; while it is false,
        /// FormClosing cancels every close, including Escape and the title bar button.
        /// </summary>
        private bool allowToClose = true;
        /// <summary>
        /// Cleared just before the form closes itself, so the quit prompt appears only for closes
        /// the user starts.
        /// </summary>
        private bool askToClose = true;

        public MainWin(string certificateIdentifier, CertificateIdentifier certIdentifier, SettingProperties settings)
        {
            InitializeComponent();
            // A null identifier shows as an empty box.
            CertificateIdentifier.Text = (certificateIdentifier == null) ? "" : certificateIdentifier;
            _settings = settings;
            _certIdentifier = certIdentifier;
        }

        private void Import_Click(object sender, EventArgs e)
        {
            // Disabled here, on the UI thread before the worker starts, so a second click or Enter
            // starts no second import.
            ChangeUIPreprocess();
            Thread thread = new Thread(ImportThreadStart);
            thread.IsBackground = true;
            thread.Start(CertificateIdentifier.Text);
        }

        private void ImportThreadStart(object identifier)
        {
            // Controls may only be touched on the UI thread, so the result is handed back through
            // Invoke.
            ImportResult result = Entrypoint.Execute((string)identifier, _certIdentifier, _settings);
            this.Invoke(new Action<ImportResult>(ChangeUIPostprocess), result);
        }

        private void ChangeUIPreprocess()
        {
            allowToClose = false;
            ChangeUIState(false);
        }

        private void ChangeUIPostprocess(ImportResult result)
        {
            allowToClose = true;
            // A non-null installed certificate marks success; otherwise ErrorData is read, so a
            // failed result has to carry it.
            if (result.InstalledCertificate != null)
            {
                string message = string.Format(Messages.SuccessMessage, result.InstalledCertificate);
                MessageBox.Show(this, message, Messages.SuccessTitle, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                askToClose = false;
                this.Close();
            }
            else
            {
                ImportException ex = result.ErrorData;
                // When the authorisation code input was closed, the dialog closes too, without a
                // message or a quit prompt.
                if (ImportErrorCode.FrmInputAuthCodeClose.Equals(ex.ErrorCode))
                {
                    askToClose = false;
                    this.Close();
                }
                else
                {
                    // The error code's name selects a static non-public property of Messages by
                    // reflection, so each code that reaches this line needs a property of exactly
                    // that name; code X reads Messages.X.
                    string message = (string)typeof(Messages).GetProperty(ex.ErrorCode.ToString(), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null, null);
                    MessageBox.Show(this, message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // Re-enables input and selects the old text so the user can correct it and try
                    // again.
                    ChangeUIState(true);
                    CertificateIdentifier.Focus();
                    CertificateIdentifier.SelectAll();
                }
            }
        }

        private void ChangeUIState(bool enabled)
        {
            CertificateIdentifier.Enabled = enabled;
            Import.Enabled = enabled;
            Cursor = enabled ? Cursors.Default : Cursors.WaitCursor;
        }

        protected override bool ProcessDialogKey(Keys keyData)
        {
            // Only a bare Escape closes the form; with any modifier, or for any other key, the
            // default handling runs. The close still passes through FormClosing, so the same
            // guards apply.
            if (Control.ModifierKeys != 0 || keyData != Keys.Escape)
                return base.ProcessDialogKey(keyData);
            Close();
            return true;
        }

        private void MainWin_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!allowToClose)
            {
                e.Cancel = true;
            }
            else
            {
                if (askToClose)
                {
                    if (MessageBox.Show(this, Messages.Quit, Application.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) != DialogResult.Yes)
                        e.Cancel = true;
                }
            }
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainWin));
            this.Instruction = new Label();
            this.CertificateIdentifierLabel = new Label();
            this.CertificateIdentifier = new TextBox();
            this.Import = new Button();
            this.SuspendLayout();
            // 
            // Instruction
            // 
            resources.ApplyResources(this.Instruction, "Instruction");
            this.Instruction.Name = "Instruction";
            // 
            // CertificateIdentifierLabel
            // 
            resources.ApplyResources(this.CertificateIdentifierLabel, "CertificateIdentifierLabel");
            this.CertificateIdentifierLabel.Name = "CertificateIdentifierLabel";
            // 
            // CertificateIdentifier
            // 
            resources.ApplyResources(this.CertificateIdentifier, "CertificateIdentifier");
            this.CertificateIdentifier.Name = "CertificateIdentifier";
            // 
            // Import
            // 
            resources.ApplyResources(this.Import, "Import");
            this.Import.Name = "Import";
            this.Import.UseVisualStyleBackColor = true;
            this.Import.Click += new EventHandler(this.Import_Click);
            // 
            // MainWin
            // 
            this.AcceptButton = this.Import;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.Import);
            this.Controls.Add(this.CertificateIdentifierLabel);
            this.Controls.Add(this.CertificateIdentifier);
            this.Controls.Add(this.Instruction);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MainWin";
            this.FormClosing += new FormClosingEventHandler(this.MainWin_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
