using System;
using System.IO;
using System.Collections.Generic;

using psadumpschema;
using psadump;
using psarepository;
using PsaFactory;
using BackupStorage;

namespace psadumpagent
{
    public class RepositoryHelper
    {
        private Repository m_repository;
        private readonly IntPtr m_loggerPointer;
        /// <summary>
        /// A value of -1 means no split size has been set.
        /// </summary>
        public long SplitSize { get; set; } = -1;
        public RepositoryHelper(DumpEnv dumpEnv)
        {
            Env = dumpEnv;
            // This constructor has no external logger, so the repository uses its own logging.
            m_loggerPointer = IntPtr.Zero;
            m_repository = new Repository(Env.CommonParameters.m_verboseLevel > 0);
        }

        public RepositoryHelper(CommonEnv dumpEnv, IntPtr loggerPointer)
        {
            Env = dumpEnv;
            m_loggerPointer = loggerPointer;
            m_repository = new Repository(loggerPointer, Env.CommonParameters.m_verboseLevel > 0);
        }

        private readonly CommonEnv Env;

        public bool DoNotCompress { get; set; }

        internal void ConnectToExist(IntPtr repositoryPointer)
        {
            m_repository.ConnectToExists(repositoryPointer);
        }

        public void Connect(string url, string login, string pwd)
        {
            // The stored password is decrypted just before connecting. The repository never
            // receives the stored form.
            m_repository.ConnectToStd(url, login, PsaFactory.Psafactory.psa.DecryptPassword(pwd));
        }

        public void Connect(string url, string login, string pwd, bool passiveMode)
        {
            m_repository.Connect(url, login, PsaFactory.Psafactory.psa.DecryptPassword(pwd), passiveMode);
        }

        public void UnpackCid(Cid cid, string toDir, List<string> extractedFiles)
        {
            string[] includes = null;
            // Only a referrer cid with an offset limits extraction to that single include.
            // Otherwise includes stays null and the whole content is unpacked.
            if (cid.referrer != null && cid.referrer.Value && !String.IsNullOrEmpty(cid.offset))
            {
                includes = new string[] {cid.offset};
            }

            List<string> files = new List<string>();
            foreach (ContentFile file in cid.ContentFile)
            {
                // Content file names are relative to cid.path.
                files.Add(Path.Combine(cid.path, file.Value));
            }

            Env.addDebug(String.Format("RepositoryHelper:unpackcid '{0}' to '{1}'", cid.str(), toDir));
            if (includes != null)
                Env.addDebug("Includes", String.Join(",", includes));
            m_repository.Unpack(files.ToArray(), toDir, includes, extractedFiles);
        }



        public static String DefaultDumpDirectory
        {
            get
            {
                return Repository.getDumpDirectory();
            }
        }

        public void LogError(string msg)
        {
            m_repository.LogError(msg);
        }
        public void LogWarning(string msg)
        {
            m_repository.LogWarning(msg);
        }
        public void LogInfo(string msg)
        {
            m_repository.LogInfo(msg);
        }
        public void LogDebug(string msg)
        {
            m_repository.LogDebug(msg);
        }
        public void LogTrace(string msg)
        {
            m_repository.LogTrace(msg);
        }
    }

    public class RestoreParams : CommonParameters
    {
        public string m_sessionPath;
        public string m_repositoryUrl;
        public string m_repositoryLogin;
        public string m_repositoryPassword;
        
        public IntPtr m_repositoryPointer = IntPtr.Zero;
        public IntPtr m_loggerPointer = IntPtr.Zero;
        public string m_originalDumpVersion;
    }
}
