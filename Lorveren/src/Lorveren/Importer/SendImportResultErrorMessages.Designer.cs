namespace Lorveren.Importer {
	/// <summary>
	///   ローカライズされた文字列などを検索するための、厳密に型指定されたリソース クラスです。
	/// </summary>
	// このクラスは StronglyTypedResourceBuilder が ResGen
	// または Visual Studio のようなツールを使用して生成されました。
	// メンバーを追加または削除するには、.ResX ファイルを編集して、/str オプションと共に
	// ResGen を実行し直すか、または VS プロジェクトをビルドし直します。
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
	[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
	[global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
	internal class SendImportResultErrorMessages {
        private static global::System.Resources.ResourceManager resourceMan;
		
		private static global::System.Globalization.CultureInfo resourceCulture;
		
		[global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
		internal SendImportResultErrorMessages() {
		}
		
		/// <summary>
		///   このクラスが使用するキャッシュされた ResourceManager インスタンスを返します。
		/// </summary>
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static global::System.Resources.ResourceManager ResourceManager {
			get {
				if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Lorveren.Importer.SendImportResultErrorMessages", typeof(SendImportResultErrorMessages).Assembly);
					resourceMan = temp;
				}
				return resourceMan;
			}
		}
		
		/// <summary>
		///   厳密に型指定されたこのリソース クラスを使用して、
		///   すべての検索リソースの現在のスレッドの CurrentUICulture
		///   プロパティをオーバーライドします。
		/// </summary>
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static global::System.Globalization.CultureInfo Culture {
			get {
				return resourceCulture;
			}
			set {
				resourceCulture = value;
			}
		}
		
		/// <summary>
		///   Lorveren.Importer.SendImportResultErrorMessages.xml.appconfig が不正なため処理を終了します。
		/// </summary>
		internal static string AppConfigUnavailable {
			get {
				return ResourceManager.GetString("AppConfigUnavailable", resourceCulture);
			}
		}
		
		/// <summary>
		///   証明書ファイルが登録できません。
		/// </summary>
		internal static string CertificateBlocked {
			get {
				return ResourceManager.GetString("CertificateBlocked", resourceCulture);
			}
		}
		
		/// <summary>
		///   証明書ストアへのアクセス権限がありません。
		/// </summary>
		internal static string CertificateStoreAccessDenied {
			get {
				return ResourceManager.GetString("CertificateStoreAccessDenied", resourceCulture);
			}
		}
		
		/// <summary>
		///   認証コードが正しくありません。
		/// </summary>
		internal static string DeviceAuthenticationFailure {
			get {
				return ResourceManager.GetString("DeviceAuthenticationFailure", resourceCulture);
			}
		}
		
		/// <summary>
		///   ダウンロードに失敗しました。
		/// </summary>
		internal static string DownloadFailure {
			get {
				return ResourceManager.GetString("DownloadFailure", resourceCulture);
			}
		}
		
		/// <summary>
		///   認証コードを入力してください。
		/// </summary>
		internal static string FrmInputAuthCodeClose {
			get {
				return ResourceManager.GetString("FrmInputAuthCodeClose", resourceCulture);
			}
		}
		
		/// <summary>
		///   証明書情報ファイルが壊れているかまたはフォーマットが異常です。
		/// </summary>
		internal static string InvalidCertificateData {
			get {
				return ResourceManager.GetString("InvalidCertificateData", resourceCulture);
			}
		}
		
		/// <summary>
		///   オブジェクト識別子が正しくありません。正しいファイルを指定してください。
		/// </summary>
		internal static string InvalidCertificateIdentifier {
			get {
				return ResourceManager.GetString("InvalidCertificateIdentifier", resourceCulture);
			}
		}
		
		/// <summary>
		///   処理に失敗しました。
		/// </summary>
		internal static string InvalidClient {
			get {
				return ResourceManager.GetString("InvalidClient", resourceCulture);
			}
		}
		
		/// <summary>
		///   証明書インポートクライアントのバージョンが古いため処理を終了します。
		/// </summary>
		internal static string InvalidClientVersion {
			get {
				return ResourceManager.GetString("InvalidClientVersion", resourceCulture);
			}
		}
		
		/// <summary>
		///   ネットワークの設定に失敗しました。
		/// </summary>
		internal static string NetworkError {
			get {
				return ResourceManager.GetString("NetworkError", resourceCulture);
			}
		}
		
		/// <summary>
		///   プロキシサーバーの認証に失敗しました。
		/// </summary>
		internal static string ProxyAuthenticateError {
			get {
				return ResourceManager.GetString("ProxyAuthenticateError", resourceCulture);
			}
		}
		
		/// <summary>
		///   ダウンロードの再試行を規定回数以上行いました。
		/// </summary>
		internal static string RetryLimitError {
			get {
				return ResourceManager.GetString("RetryLimitError", resourceCulture);
			}
		}
		
		/// <summary>
		///   ダウンロードに失敗しました。リトライを行います。
		/// </summary>
		internal static string RetryPossibleError {
			get {
				return ResourceManager.GetString("RetryPossibleError", resourceCulture);
			}
		}
		
		/// <summary>
		///   Lorveren.Importer.SendImportResultErrorMessages.xml.appconfig でエラーが発生しました
		/// </summary>
		internal static string SendImportResultError {
			get {
				return ResourceManager.GetString("SendImportResultError", resourceCulture);
			}
		}
		
		/// <summary>
		///   証明書インポートサーバーの停止中
		/// </summary>
		internal static string SystemMaintenance {
			get {
				return ResourceManager.GetString("SystemMaintenance", resourceCulture);
			}
		}
		
		/// <summary>
		///   エラーが発生しました。管理者に問い合わせてください。
		/// </summary>
		internal static string UnknownError {
			get {
				return ResourceManager.GetString("UnknownError", resourceCulture);
			}
		}
		
		/// <summary>
		///   ユーザ認証に失敗しました。
		/// </summary>
		internal static string UserAuthenticationFailure {
			get {
				return ResourceManager.GetString("UserAuthenticationFailure", resourceCulture);
			}
		}
	}
}
