/*
 * Shared string constants for service request handling; the draft and cart values are lowercase,
 * while RECEIVED and FAILED are uppercase, so case-sensitive comparisons must keep that casing.
 */
namespace SaaS.WebUI.RestAPI.Helpers
{
    public static class ServiceReqConstants
    {
        public const string DRAFTITEMS = "draftitems";
        public const string CARTITEMS = "cartitems";
        public const string SUBMITCART = "submitcart";
        public const string DRAFTITEM = "draftitem";
        public const string REMOVEITEM = "removeitem";
        public const string ADDTOCART = "addtocart";
        public const string DRAFT = "draft";
        public const string RECEIVED = "RECEIVED";
        public const string FAILED = "FAILED";
    }
}
