/*
 * Value type pairing an integer product identifier with a version string; its default instance has
 * a null string.
 */
namespace Common
{
    public struct FirmwareUpdateReportData
    {
        public int ProductID;
        public string VersionString;
    }
}
