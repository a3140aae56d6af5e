namespace Lorveren.Importer
{
    partial class FrmInputAuthCode
    {
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Releases the resources used by the form.
        /// </summary>
        /// <param name="disposing">true to release managed resources.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FrmInputAuthCode));
            this.txtAuthenticationCode = new System.Windows.Forms.TextBox();
            this.btnSubmit = new System.Windows.Forms.Button();
            this.lblAuthenticationCode = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // txtAuthenticationCode
            // 
            resources.ApplyResources(this.txtAuthenticationCode, "txtAuthenticationCode");
            this.txtAuthenticationCode.Name = "txtAuthenticationCode";
            // 
            // btnSubmit
            // 
            resources.ApplyResources(this.btnSubmit, "btnSubmit");
            this.btnSubmit.Name = "btnSubmit";
            this.btnSubmit.UseVisualStyleBackColor = true;
            this.btnSubmit.Click += new System.EventHandler(this.btnSubmit_Click);
            // 
            // lblAuthenticationCode
            // 
            resources.ApplyResources(this.lblAuthenticationCode, "lblAuthenticationCode");
            this.lblAuthenticationCode.Name = "lblAuthenticationCode";
            // 
            // FrmInputAuthCode
            // 
            this.AcceptButton = this.btnSubmit;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.lblAuthenticationCode);
            this.Controls.Add(this.btnSubmit);
            this.Controls.Add(this.txtAuthenticationCode);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmInputAuthCode";
            this.TopMost = true;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FrmInputAuthCode_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.TextBox txtAuthenticationCode;
        private System.Windows.Forms.Button btnSubmit;
        private System.Windows.Forms.Label lblAuthenticationCode;
    }
}
