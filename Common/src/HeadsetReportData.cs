/*
 * Value type pairing a user identifier string with an integer product identifier; its default
 * instance has a null identifier.
 */
namespace Common
{
    public struct HeadsetReportData
    {
        public string UserIdentifier;
        public int ProductID;
    }
}
