/*
 * Categories of client log entries: general entries and missing-sample reports.
 */
namespace Jalsatro
{
    public enum ClientLogEntryType
    {
        General,
        MissingSample
    }
}
