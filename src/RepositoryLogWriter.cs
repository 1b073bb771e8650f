/*
 * Forwards log entries into the repository's own log through RepositoryHelper. It uses the same
 * verbosity thresholds as the console and file writers. physicalWrite calls the Log method that
 * matches the entry's level, and unknown levels go to LogDebug. No timestamp or level prefix is
 * added, and the date is not used.
 */
using System;
using psabackupcommon.Logger;

namespace psadumpagent
{
public class RepositoryLogWriter : AbstractLogWriter
{
    private RepositoryHelper m_repository;
    private int m_verboseLevel;

    public RepositoryLogWriter(string name, RepositoryHelper repositoryHelper, int verboseLevel) : base(name)
    {
        m_repository = repositoryHelper;
        m_verboseLevel = verboseLevel;
    }

    /// <summary>
    /// Details are appended as " ( ... )" only when present, and then newlines in both parts become
    /// spaces. A message without details keeps its newlines. For example, "Copied" with details "3
    /// files" becomes "Copied ( 3 files )".
    /// </summary>
    protected override void physicalWrite(LogLevel level, DateTime date, string message, string details)
    {
        string str = message;
        if (details != null && details != String.Empty)
        {
            str = String.Format("{0} ( {1} )", str.Replace(Environment.NewLine, " "), details.Replace(Environment.NewLine, " "));
        }
        switch (level)
        {
            case LogLevel.WARNING: m_repository.LogWarning(str); break;
            case LogLevel.INFO: m_repository.LogInfo(str); break;
            case LogLevel.DEBUG: m_repository.LogDebug(str); break;
            case LogLevel.TRACE: m_repository.LogTrace(str); break;
            case LogLevel.ERROR: m_repository.LogError(str); break;
            default: m_repository.LogDebug(str); break;
         }
    }

    /// <summary>
    /// For example, a verbosity of 3 lets ERROR, WARNING and INFO through and drops DEBUG and
    /// TRACE.
    /// </summary>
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


}
