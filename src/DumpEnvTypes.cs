/*
 * Small data types for the dump agent: export target settings, running totals of dumped and
 * on-disk sizes per kind of object, and a BUException subtype.
 */
using System;
using psadumpschema;
using psarepository;
using psabackupcommon;
using System.Security.Cryptography;
using PsaFactory;
using psabackupcommon.Logger;

namespace psadumpagent
{
    public class ExportTarget
    {
        /// <summary>
        /// The explicit byte values 0 to 2 keep each member's number fixed even if members are
        /// reordered.
        /// </summary>
        public enum TargetType : byte
        {
            Local = 0,
            Ftp = 1,
            FtpLegacy = 2
        }

        public TargetType Target { get; set; }

        public string Login { get; set; }
        public string Password { get; set; }
        public string Url { get; set; }
        public long SplitSize { get; set; }
        public bool PassiveMode { get; set; }
        public bool Ftps { get; set; }
    }

    /// <summary>
    /// Each Add method raises one counter by one and adds the dumped size and the on-disk size to
    /// the matching totals. Their setters are private, so only these methods change them. DumpSize
    /// alone has a public setter; BackupDumpSerializer.Serialize stores the total size of the
    /// written XML there.
    /// </summary>
    public class DumpStatistics
    {
        public long VhostDumpsCount { get; private set; }
        public long VhostSizeOnFS { get; private set; }
        public long VhostSizeDumped { get; private set; }

        public long DbDumpsCount { get; private set; }
        public long DbSizeOnFS { get; private set; }
        public long DbSizeDumped { get; private set; }

        public long MailDumpsCount { get; private set; }
        public long MailSizeOnFS { get; private set; }
        public long MailSizeDumped { get; private set; }


        public long DumpSize { get; set; }


        /// <summary>
        /// For example, calls with (10, 40) and then (5, 60) give VhostDumpsCount 2,
        /// VhostSizeDumped 15 and VhostSizeOnFS 100.
        /// </summary>
        public void AddVhostStatistics(long dumpedVhostSize, long vhostSize)
        {
            VhostDumpsCount++;
            VhostSizeDumped += dumpedVhostSize;
            VhostSizeOnFS += vhostSize;
        }

        public void AddDbStatistics(long dumpedDbSize, long dbSize)
        {
            DbDumpsCount++;
            DbSizeDumped += dumpedDbSize;
            DbSizeOnFS += dbSize;
        }

        public void AddMailStatistics(long dumpedMailSize, long mailSize)
        {
            MailDumpsCount++;
            MailSizeDumped += dumpedMailSize;
            MailSizeOnFS += mailSize;
        }
    }


    [Serializable()]
    public class SilentException : BUException
    {
        public SilentException() { }

        public SilentException(string message) : base(message) { }

        public SilentException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Serialization constructor that goes with the Serializable attribute, rebuilding the
        /// exception from SerializationInfo.
        /// </summary>
        protected SilentException(System.Runtime.Serialization.SerializationInfo info,
                                System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
}
