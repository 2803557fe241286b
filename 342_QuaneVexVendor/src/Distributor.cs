/*
 * Holds fixed, read-only distributor identity strings as static fields shared program-wide.
 */
namespace QuaneVex.Vendor
{
	public static class Distributor
	{
		public static readonly string NAME   = string.Empty;
		public static readonly string NUMBER = string.Empty;

		public static readonly string SOLD_BY = "NORTHWIND";
	}
}
