/*
 * Extracts the CN value from a certificate's Subject distinguished name, or null when there is
 * none.
 */
namespace System.Security.Cryptography.X509Certificates {
	/// <summary>
	/// X509CertificateクラスのExtensionクラス
	/// </summary>
	public static class X509Certificate2Extension {
		/// <summary>
		/// 自身のDNのCNを出力する
		/// </summary>
		/// <param name="certificate"></param>
		public static String GetCertificateCN( this X509Certificate2 certificate ) {
			var items = certificate.Subject.Split( ',' );
			foreach ( var item in items ) {
				var keyValue = item.Trim().Split( new[] { '=' }, 2 );
				// Keys must match exactly after trimming: "O=Org, CN=host" yields host.
				if ( keyValue.Length == 2 && keyValue[0] == "CN" ) {
					return keyValue[1];
				}
			}
			return null;
		}
	}
}
