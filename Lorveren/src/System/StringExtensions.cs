using System.Security.Cryptography;
using System.Text;

namespace System {
	/// <summary>
	/// 文字列型拡張クラス
	/// </summary>
	public static class StringExtensions {
		/// <summary>
		/// ハッシュ値を算出する
		/// </summary>
		/// <param name="value"></param>
		/// <param name="algorithm"></param>
		/// <param name="encoding"></param>
		/// <returns></returns>
		public static byte[] Hash( this string value, HashAlgorithm algorithm = null, Encoding encoding = null ) {
			if ( value == null ) {
				throw new ArgumentNullException();
			}

			var isAlgorithmDisposable = false;

			// Only an algorithm created here is disposed; a caller-supplied one stays open for
			// reuse.
			if ( algorithm == null ) {
				isAlgorithmDisposable = true;
				algorithm = new SHA1Managed();
			}

			if ( encoding == null ) {
				// UTF-8 keeps every character, and gives ASCII text the same bytes as ASCII.
				encoding = Encoding.UTF8;
			}

			var bytes = encoding.GetBytes( value );
			var hash = algorithm.ComputeHash( bytes );

			if ( isAlgorithmDisposable ) {
				algorithm.Dispose();
				algorithm = null;
			}

			return hash;
		}
	}
}
