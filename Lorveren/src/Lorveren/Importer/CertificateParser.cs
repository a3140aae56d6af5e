using System;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;

namespace Lorveren.Importer {
	/// <summary>
	/// 証明書情報のパーサー
	/// </summary>
	public static class CertificateParser {
		/// <summary>
		/// 証明書情報。JSON-RESTの定義書を参照
		/// </summary>
		private class cert {
			/// <summary>
			/// PEM
			/// </summary>
			public string pem;
			/// <summary>
			/// 証明書名
			/// </summary>
			public string name;
		}

		/// <summary>
		/// 証明書情報JSONをパースする
		/// </summary>
		/// <param name="certificatesJson">証明書情報JSON</param>
		/// <returns></returns>
		public static X509Certificate2Collection Parse( string certificatesJson ) {
			// An empty string is rejected with the same exception as null.
			if ( string.IsNullOrEmpty( certificatesJson ) ) {
				throw new ArgumentNullException( "certificatesJson" );
			}

			// 証明書情報JSONをパースしてセット
			cert[] entries;
			try {
				entries = JsonConvert.DeserializeObject<cert[]>( certificatesJson );
			} catch {
				// Any deserialization error is reported as a FormatException, hiding the original
				// cause.
				throw new FormatException( "Could not parse certificates JSON." );
			}

			var certificates = new X509Certificate2Collection();
			// Input of the JSON literal "null" leaves entries null and throws here.
			for ( var i = 0; i < entries.Length; i++ ) {
				var cert = entries[i];

				try {
					// A missing pem field is forced into the catch below so it reports the same
					// message as bad base64.
					if (String.IsNullOrEmpty(cert.pem)) {
						throw new ApplicationException();
					}

					// The pem field holds bare base64 DER; PEM header lines would fail decoding.
					var der = Convert.FromBase64String( cert.pem );
					certificates.Add( new X509Certificate2( der ) );
				} catch {
					// The first bad entry aborts the whole parse; no partial collection is
					// returned.
					throw new FormatException( "Could not parse base64-encoded certificate." );
				}
			}

			return certificates;
		}
	}
}
