/*
 * Formats a PhysicalAddress as uppercase two-digit hex bytes joined by a caller-given separator.
 */
using System.Text;

namespace System.Net.NetworkInformation {
	/// <summary>
	/// PhysicalAddress Extension
	/// </summary>
	public static class PhysicalAddressExtension {
		/// <summary>
		/// 指定した区切り文字列を使用して、PhysicalAddress を表す区切り文字で区切られた 16 進文字列を返すメソッド
		/// </summary>
		/// <param name="address"></param>
		/// <param name="separator"></param>
		/// <returns></returns>
		public static string ToString(this PhysicalAddress address, char separator) {
			if ( address == null ) {
				throw new ArgumentNullException("address");
			}

			var bytes = address.GetAddressBytes();
			var sb = new StringBuilder(17);

			// The separator goes only between bytes: bytes 00, 1A, FF with '-' give 00-1A-FF, and
			// an empty address gives an empty string.
			for ( var i = 0; i < bytes.Length; i++ ) {
				sb.Append(bytes[i].ToString("X2"));
				if ( i != (bytes.Length - 1) ) {
					sb.Append(separator);
				}
			}

			return sb.ToString();
		}
	}
}
