/*
 * Kinds of log entry, each with an explicit numeric code.
 */
namespace RalviVan.Wrapper
{
    public enum LogTypeEnum
    {
        Successful = 10,
        Error = 20,
        Info = 30
    }
}
