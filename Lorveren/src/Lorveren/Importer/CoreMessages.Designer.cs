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
	internal class CoreMessages {
        private static global::System.Resources.ResourceManager resourceMan;
		
		private static global::System.Globalization.CultureInfo resourceCulture;
		
		[global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
		internal CoreMessages() {
		}
		
		/// <summary>
		///   このクラスが使用するキャッシュされた ResourceManager インスタンスを返します。
		/// </summary>
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static global::System.Resources.ResourceManager ResourceManager {
			get {
				if (object.ReferenceEquals(resourceMan, null)) {
					global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Lorveren.Importer.CoreMessages", typeof(CoreMessages).Assembly);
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
		///   認証コードを入力してください。
		/// </summary>
		internal static string AuthCodeIsNullOrEmpty {
			get {
				return ResourceManager.GetString("AuthCodeIsNullOrEmpty", resourceCulture);
			}
		}
		
		/// <summary>
		///   パスワードを入力してください。
		/// </summary>
		internal static string PasswordIsNullOrEmpty {
			get {
				return ResourceManager.GetString("PasswordIsNullOrEmpty", resourceCulture);
			}
		}
		
		/// <summary>
		///   プロキシの認証に失敗しました。
		/// </summary>
		internal static string ProxyAuthenticateError {
			get {
				return ResourceManager.GetString("ProxyAuthenticateError", resourceCulture);
			}
		}
		
		/// <summary>
		///   プロキシサーバー
		/// </summary>
		internal static string ProxyServer {
			get {
				return ResourceManager.GetString("ProxyServer", resourceCulture);
			}
		}
		
		/// <summary>
		///   終了
		/// </summary>
		internal static string Quit {
			get {
				return ResourceManager.GetString("Quit", resourceCulture);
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
		
		/// <summary>
		///   ユーザ名を入力してください。
		/// </summary>
		internal static string UserNameIsNullOrEmpty {
			get {
				return ResourceManager.GetString("UserNameIsNullOrEmpty", resourceCulture);
			}
		}
	}
}
