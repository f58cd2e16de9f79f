using System.Globalization;

namespace Cursors
{
	/// <summary>
	/// The program's hidden strings are not restored: each look-up gives its id as decimal text.
	/// </summary>
	internal static class StringResolver
	{
		public static string bk(int id)
		{
			return id.ToString(CultureInfo.InvariantCulture);
		}
	}
}
