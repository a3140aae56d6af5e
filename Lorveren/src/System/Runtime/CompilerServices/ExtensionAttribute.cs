namespace System.Runtime.CompilerServices {
	/// <summary>
	/// 拡張メソッド用属性
	/// </summary>
	[AttributeUsage( AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Method )]
	public sealed class ExtensionAttribute : Attribute {
		/// <summary>
		/// Declaring this attribute lets extension methods compile against a framework that lacks
		/// it.
		/// </summary>
		public ExtensionAttribute() {
		}
	}
}
