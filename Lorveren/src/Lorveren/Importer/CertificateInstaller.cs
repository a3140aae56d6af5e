/*
 * Installs X.509 certificates into certificate stores at a caller-chosen location.
 * InstallDeviceCertificate sorts a collection into Root, My and CertificateAuthority groups and
 * writes each non-empty group to its own store. InstallRootCertificates writes a whole collection
 * to Root, and RemoveRootCertificates removes one from it. Every add goes through
 * AddOnlyNonExistentCertificates, which skips certificates whose thumbprint the store already
 * holds, so the store must be opened for writing before it is called.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Lorveren.Importer {
	/// <summary>
	/// デバイス証明書インストールクラス
	/// </summary>
	public static class CertificateInstaller {
		/// <summary>
		/// デバイス証明書をインストールする
		/// </summary>
		/// <param name="certs">インストールする証明書</param>
		/// <param name="location">格納場所</param>
		/// <param name="assetManagementTool">資産管理ツール利用フラグ</param>
		/// <param name="installRootCert">ルート証明書インストールフラグ</param>
		public static void InstallDeviceCertificate( X509Certificate2Collection certs, StoreLocation location, string assetManagementTool, string installRootCert ) {
			if ( certs == null ) {
				throw new ArgumentNullException( "certs" );
			}

			// 証明書を分類する
			var rootCerts = new List<X509Certificate2>();
			var myCerts = new List<X509Certificate2>();
			var sequencialCerts = new List<X509Certificate2>();

			// A certificate with a private key goes to My even when it is self-signed. A
			// self-signed certificate without one reaches Root only if the tool and flag strings
			// match; otherwise it is not installed. That test calls Equals on assetManagementTool,
			// so a null value throws there.
			foreach ( var cert in certs ) {
				if ( cert.HasPrivateKey ) {
					myCerts.Add( cert );
				}
				// 自己署名の場合
				else if ( cert.Issuer == cert.Subject ) {
					// 資産管理ツール利用なし、または資産管理で利用ありかつルート証明書をコンピュータストアへインストール する場合
					if ( assetManagementTool.Equals( Entrypoint.IsExecNormal ) ||
						( assetManagementTool.Equals( Entrypoint.IsExecAssetManagementTool ) && installRootCert.Equals( Entrypoint.IsInstallRootCertificate ) ) ) {
						rootCerts.Add( cert );
					}
				}
				// 自己署名でない場合
				else {
					sequencialCerts.Add( cert );
				}
			}

			// Groups run in the order Root, My, CertificateAuthority; an empty group is skipped,
			// so its store is never opened.
			foreach ( var group in new [] {
				new { Store = StoreName.Root, Certificates = rootCerts },
                new { Store = StoreName.My, Certificates = myCerts },
                new { Store = StoreName.CertificateAuthority, Certificates = sequencialCerts }
            } ) {
				var certificatesArray = group.Certificates.ToArray();
				if ( certificatesArray.Length == 0 ) {
					continue;
				}

				var store = new X509Store( group.Store, location );
				var certificates = new X509Certificate2Collection( certificatesArray );

				store.Open( OpenFlags.ReadWrite );
				AddOnlyNonExistentCertificates( store, certificates );
				store.Close();
			}
		}

		/// <summary>
		/// ルート証明書をインストールする
		/// </summary>
		/// <param name="certs">インストールする証明書</param>
		public static void InstallRootCertificates( X509Certificate2Collection certs, StoreLocation location ) {
			if ( certs == null ) {
				throw new ArgumentNullException( "certs" );
			}

			var store = new X509Store( StoreName.Root, location );
			store.Open( OpenFlags.ReadWrite );
			AddOnlyNonExistentCertificates( store, certs );
			store.Close();
		}

		/// <summary>
		/// 存在した証明書分だけ除いてインストールする
		/// </summary>
		/// <param name="store">インストール先ストア</param>
		/// <param name="certificates">インストールする証明書</param>
		public static void AddOnlyNonExistentCertificates( X509Store store, X509Certificate2Collection certificates ) {
			var thumbprints = new List<String>();
			var enu = store.Certificates.GetEnumerator();
			while ( enu.MoveNext() ) {
				var certificate = enu.Current;
				thumbprints.Add( certificate.Thumbprint );
			}

			// BinarySearch needs a sorted list: store thumbprints [B, A] become [A, B], and an
			// incoming B is then found and skipped.
			thumbprints.Sort();
			enu = certificates.GetEnumerator();

			while ( enu.MoveNext() ) {
				var certificate = enu.Current;
				// The thumbprint list is not updated after an add, so a thumbprint repeated within
				// the incoming collection reaches Add each time.
				if ( thumbprints.BinarySearch( certificate.Thumbprint ) < 0 ) {
					store.Add( certificate );
				}
			}
		}

		/// <summary>
		/// ルート証明書を削除する
		/// </summary>
		/// <param name="certs">削除する証明書</param>
		public static void RemoveRootCertificates( X509Certificate2Collection certs, StoreLocation location ) {
			if ( certs == null ) {
				throw new ArgumentNullException( "certs" );
			}

			var store = new X509Store( StoreName.Root, location );
			store.Open( OpenFlags.ReadWrite );
			store.RemoveRange( certs );
			store.Close();
		}
	}
}
