namespace System {
	/// <summary>
	/// 例外拡張クラス
	/// </summary>
	public static class ExceptionExtensions {
		/// <summary>
		/// 再帰的に例外メッセージを連結する
		/// </summary>
		/// <param name="exp"></param>
		/// <returns></returns>
		public static string Dump( this Exception exp ) {
			// A null exception ends the recursion, so the innermost message has nothing appended.
			if ( exp == null ) {
				return "";
			}

			// 再帰的に自分自身を呼び出して例外メッセージを取得
			var txt = Dump( exp.InnerException );
			if ( String.IsNullOrEmpty( txt ) ) {
				return exp.Message;
			}

			// Nesting gives "outer (inner (innermost))" for a three-level chain.
			return String.Format( "{0} ({1})", exp.Message, txt );
		}
	}
}
