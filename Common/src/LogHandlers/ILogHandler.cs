/*
 * Contract for a sink that takes one text message per call.
 */
namespace Common.LogHandlers
{
    public interface ILogHandler
    {
        void LogMessage(string s);
    }
}
