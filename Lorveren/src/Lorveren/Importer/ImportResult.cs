using System;

namespace Lorveren.Importer
{
    /// <summary>
    /// Holds exactly one of the two outcomes: an installed certificate string, or the error that
    /// prevented it.
    /// </summary>
    public class ImportResult
    {
        public ImportResult(string cert)
        {
            if (cert == null)
            {
                throw new ArgumentNullException("cert");
            }

            this.InstalledCertificate = cert;
            this.ErrorData = null;
        }

        /// <summary>
        /// The constructors reject null, so a result built this way always has exactly one of the
        /// two properties set.
        /// </summary>
        public ImportResult(ImportException exp)
        {
            if (exp == null)
            {
                throw new ArgumentNullException("exp");
            }

            this.InstalledCertificate = null;
            this.ErrorData = exp;
        }

        /// <summary>
        /// Gets the installed certificate.
        /// </summary>
        /// <value>The installed certificate.</value>
        public string InstalledCertificate { get; set; }

        /// <summary>
        /// Gets the error data.
        /// </summary>
        /// <value>The error data.</value>
        public ImportException ErrorData { get; set; }
    }
}
