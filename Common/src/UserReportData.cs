/*
 * Value type wrapping one user identifier string, which is null in a default instance.
 */
namespace Common
{
    public struct UserReportData
    {
        public string UserIdentifier;
    }
}
