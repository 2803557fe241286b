/*
 * Supplies fixed mail addresses: a round-trip target paired with its return sender, and a support
 * contact.
 */
namespace QuaneVex.Vendor
{
	public static class EMail
	{
		public static readonly string ROUNDTRIP = "roundtrip@roundtrip.sentinelhub.example";
		public static readonly string ROUNDTRIP_RETURN = "mailagent@sentinelhub.example";
		public static readonly string SUPPORT = "support@sentinelhub.example";
	}
}
