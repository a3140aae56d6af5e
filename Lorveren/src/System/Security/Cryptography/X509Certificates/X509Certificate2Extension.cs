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
			// Splitting on every comma breaks a CN whose value contains an escaped comma.
			var items = certificate.Subject.Split( ',' );
			foreach ( var item in items ) {
				var items2 = item.Trim().Split( new[] { '=' }, 2 );
				if ( items2.Length == 2 && items2[0] == "CN" ) {
					return items2[1];
				}
			}
			// Null when the subject has no CN component.
			return null;
		}
	}
}
