/*
 * Lists the failure kinds an ImportException carries, numbered 0 through 17; AppConfigUnavailable
 * is raised for missing or invalid settings, and RetryLimitError once repeated 503 answers use up
 * the retries.
 */
namespace Lorveren.Importer
{
    public enum ImportErrorCode
    {
        AppConfigUnavailable = 0,
        InvalidCertificateIdentifier = 1,
        DeviceAuthenticationFailure = 2,
        SystemMaintenance = 3,
        NetworkError = 4,
        DownloadFailure = 5,
        InvalidCertificateData = 6,
        CertificateBlocked = 7,
        CertificateStoreAccessDenied = 8,
        UserAuthenticationFailure = 9,
        FrmInputAuthCodeClose = 10,
        ProxyAuthenticateError = 11,
        InvalidClient = 12,
        InvalidClientVersion = 13,
        RetryPossibleError = 14,
        SendImportResultError = 15,
        RetryLimitError = 16,
        UnknownError = 17
    }
}
