/*
 * Holds the support phone number as one static read-only string.
 */
namespace QuaneVex.Vendor
{
	public static class Phone
	{
		public static readonly string SUPPORT = "01234 / 56 789 00";
	}
}
