/*
 * Applies the agent's numeric verbosity to the shared file log writer. It uses the same thresholds
 * as the console writer: ERROR above 0, WARNING above 1, INFO above 2, DEBUG above 3, TRACE above
 * 4. Unknown levels always pass. CustomFileLogWriter adds no behaviour and only gives the
 * CUSTOM_LOG file its own writer type.
 */
using System;
using psabackupcommon.Logger;

namespace psadumpagent
{
public class FileLogWriter : psabackupcommon.Logger.FileLogWriter
{
    private int m_verboseLevel;

    public FileLogWriter(string name, string fileName, int verboseLevel) : base(name, fileName)
    {
        m_verboseLevel = verboseLevel;
    }

    protected override bool enableWrite(LogLevel level, DateTime date, string message, string details)
    {
        switch (level)
        {
            case LogLevel.WARNING: return m_verboseLevel > 1;
            case LogLevel.INFO: return m_verboseLevel > 2;
            case LogLevel.DEBUG: return m_verboseLevel > 3;
            case LogLevel.TRACE: return m_verboseLevel > 4;
            case LogLevel.ERROR: return m_verboseLevel > 0;
            default:
                return true;
        }
    }
}


public class CustomFileLogWriter : FileLogWriter
{
    public CustomFileLogWriter(string name, string fileName, int verboseLevel)
        : base(name, fileName, verboseLevel)
    {
    }
}


}
