/*
 * Holds the proxy authentication type, user name, password and domain as process-wide statics.
 * FrmInputCredentials overwrites the user name, domain and password on each submit.
 */
namespace Lorveren.Importer
{
    public class ProxyCredentials
    {
        public static string ProxyAuthType { get; set; }

        public static string UserName { get; set; }

        public static string Password { get; set; }

        public static string Domain { get; set; }

        /// <summary>
        /// Resets all four values to empty strings rather than null.
        /// </summary>
        public static void Init()
        {
            ProxyCredentials.ProxyAuthType = string.Empty;
            ProxyCredentials.UserName = string.Empty;
            ProxyCredentials.Password = string.Empty;
            ProxyCredentials.Domain = string.Empty;
        }
    }
}
