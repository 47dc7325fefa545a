/*
 * Value type pairing an integer product identifier with a preset name; its default instance has a
 * null name.
 */
namespace Common
{
    public struct PresetTransferReportData
    {
        public int ProductID;
        public string PresetName;
    }
}
