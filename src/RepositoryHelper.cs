using System;
using System.IO;
using System.Collections.Generic;

using psadumpschema;
using psadumpschema.Types;
using psarepository;
using PsaFactory;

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

        public RepositoryHelper(CommonEnv env, IntPtr loggerPointer)
        {
            Env = env;
            m_loggerPointer = loggerPointer;
            m_repository = new Repository(loggerPointer, Env.CommonParameters.m_verboseLevel > 0);
        }

        private readonly CommonEnv Env;

        public bool DoNotCompress { get; set; }

        public Repository Repository
        {
            get
            {
                return m_repository;
            }
        }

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



        /// <summary>
        /// Packs a folder or a file into "&lt;objectPath&gt;/&lt;fileName&gt;.zip", uncompressed when
        /// DoNotCompress is set and cut into volumes of SplitSize bytes when one is set. Returns null,
        /// with a warning, when the source does not exist: nothing is stored then.
        /// </summary>
        public Cid Pack(CidType cidType, string source, string objectPath, string fileName,
            string[] include, string[] exclude, string listingFile)
        {
            if (!File.Exists(source) && !Directory.Exists(source))
            {
                Env.addWarning(String.Format("Cannot backup '{0}': it does not exist", source));
                return null;
            }
            List<KeyValuePair<string, long>> volumes = m_repository.Pack(source, listingFile, include, exclude,
                objectPath, fileName, DoNotCompress, SplitSize);

            Cid cid = new Cid();
            cid.type = new CidTypeEntity(cidType);
            cid.path = objectPath;
            foreach (KeyValuePair<string, long> volume in volumes)
            {
                ContentFile contentFile = new ContentFile();
                contentFile.Value = volume.Key;
                contentFile.size = new CLong(volume.Value);
                cid.ContentFile.Add(contentFile);
            }
            return cid;
        }

        /// <summary>
        /// Packs only the files of listingFilePath (relative to directoryToBackup) that are new or
        /// changed since the last index; the unchanged ones stay in the increments that
        /// dependencies receives, and the current index is written to outIndexFilePath.
        /// </summary>
        public Cid PackIncrementally(CidType cidType, string listingFilePath, string lastIndexPath,
            string lastIncrementFile, string directoryToBackup, string objectPath, string fileName,
            string outIndexFilePath, SortedSet<string> dependencies)
        {
            if (!Directory.Exists(directoryToBackup))
            {
                Env.addWarning(String.Format("Cannot backup '{0}': it does not exist", directoryToBackup));
                return null;
            }
            string changedFiles = CommonEnv.GetTempFileName("rh-pi-changed");
            try
            {
                m_repository.CreateIncrementIndex(listingFilePath, directoryToBackup, lastIndexPath, lastIncrementFile,
                    objectPath + "/" + fileName + ".zip", changedFiles, outIndexFilePath, dependencies, null, null);
                return Pack(cidType, directoryToBackup, objectPath, fileName, null, null, changedFiles);
            }
            finally
            {
                psabackupcommon.FileUtils.TryDeleteFile(changedFiles);
            }
        }

        /// <summary>
        /// Writes the files of listingFilePath (a listing file or a folder) that are new or changed
        /// since lastIndexPath to outChangedFileListPath and the current index, in which those files
        /// are held by baseFilePath, to outIndexFilePath. The earlier increments still holding
        /// unchanged files are added to outDependencies. An index of another domain is not used.
        /// </summary>
        public void CreateChangedFilesListAndCurrentBackupIndex(string listingFilePath, string lastIndexPath,
            string lastIncrementFile, string baseFilePath, string outChangedFileListPath, string outIndexFilePath,
            SortedSet<string> outDependencies, string domainId, List<string> excludes)
        {
            Env.addDebug(String.Format("RepositoryHelper: changed files of '{0}' since '{1}'", listingFilePath, lastIndexPath));
            m_repository.CreateIncrementIndex(listingFilePath, null, lastIndexPath, lastIncrementFile, baseFilePath,
                outChangedFileListPath, outIndexFilePath, outDependencies, domainId, excludes);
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
