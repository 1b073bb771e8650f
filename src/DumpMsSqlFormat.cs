/*
 * Numeric codes that select how an MS SQL database dump is made.
 */
namespace psadumpagent
{
    public enum DumpMsSqlFormat
    {
        Native = 0,
        SqlScript = 1,
        NativeOnlyLocal = 2,
        NativeIfPossible = 3
    };
}
