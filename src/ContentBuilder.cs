/*
 * Attaches backed-up data to dump objects as Cid entries. Files, directories, file listings and
 * string data are stored in the repository through DumpEnv, under a path and file name that
 * m_fsCreator derives from an owner object. The returned Cid is then appended to the content field
 * of a separate target object, so one object's content can point at data stored under another
 * object's location. The content field is reached by reflection, so any type with a public field
 * named content holding a Content can take part. Incremental-backup index creation and index
 * registration are forwarded to the repository and m_fsCreator.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using psadumpschema;
using Types = psadumpschema.Types;
using psabackupcommon;
using psarepository;
using System.Reflection;


namespace psadumpagent
{
    public class ContentBuilder
    {
        public ContentBuilder(DumpEnv dumpEnv, FileNameStructureCreator fsCreator)
        {
            m_dumpEnv = dumpEnv;
            m_fsCreator = fsCreator;
        }

        protected readonly psadumpagent.DumpEnv m_dumpEnv;
        protected readonly psadumpschema.FileNameStructureCreator m_fsCreator;


        /// <summary>
        /// Returns the first Cid in the object's content whose type equals cidType. It returns null
        /// in three cases: the type has no public content field (a warning is also added to the
        /// dump environment), the field holds no Content, or no Cid matches. GetField without
        /// binding flags only finds public fields.
        /// </summary>
        public Cid GetCidByType(object Object, Types.CidType cidType)
        {
            if (Object == null)
                throw new ArgumentNullException("Object");

            FieldInfo contentFieldInfo = Object.GetType().GetField("content");
            if (contentFieldInfo == null)
            {
                m_dumpEnv.addWarning(string.Format("Could not backup content. Object '{0}' has no content field", Object.GetType().ToString()));
                return null;
            }

            // The as cast gives null both when the field is unset and when it holds something
            // other than a Content.
            Content content = contentFieldInfo.GetValue(Object) as Content;
            if (content == null)
                return null;

            return content.cid.FirstOrDefault(cidItem => cidType == cidItem.type.Value);
        }

        /// <summary>
        /// Appends cidToAdd to the object's content; nothing here checks for duplicates, so adding
        /// the same Cid twice lists it twice.
        /// </summary>
        public void AddCidToObjectContent(object Object, Cid cidToAdd)
        {
            if (Object == null)
                throw new ArgumentNullException("Object");

            if (cidToAdd == null)
                throw new ArgumentNullException("cidToAdd");

            FieldInfo contentFieldInfo = Object.GetType().GetField("content");
            if (contentFieldInfo == null)
            {
                m_dumpEnv.addWarning(string.Format("Could not backup content. Object '{0}' has no content field", Object.GetType().ToString()));
                return;
            }

            Content content = contentFieldInfo.GetValue(Object) as Content;
            if (content == null)
            {
                // The new Content is written back into the field before the add, so the Cid stays
                // on the object rather than on a detached instance.
                content = new Content();
                contentFieldInfo.SetValue(Object, content);
            }

            content.cid.Add(cidToAdd);
        }

        /// <summary>
        /// These public overloads forward missing include and exclude filters and credentials as
        /// null; the private overloads turn null credentials into empty strings further down.
        /// </summary>
        public Cid AddDirectoryToContent(object Object, Types.CidType cidType, string directoryToBackup, object Owner, string filePrefix)
        {
            return AddDirectoryToContent(Object, cidType, directoryToBackup, Owner, filePrefix, null, null);
        }

        public Cid AddDirectoryToContent(object Object, Types.CidType cidType, string directoryToBackup, object Owner, string filePrefix, string[] include, string[] exclude)
        {
            return AddDirectoryToContent(Object, cidType, directoryToBackup, Owner, filePrefix, include, exclude, null, null);
        }

        /// <summary>
        /// Stores the directory under Owner's location and file name, then attaches the Cid to
        /// Object only when the repository returned one. A null result leaves Object unchanged and
        /// is passed back to the caller.
        /// </summary>
        private Cid AddDirectoryToContent(object Object, Types.CidType cidType, string directoryToBackup, object Owner, string filePrefix, string[] include, string[] exclude, string user, string password)
        {
            if (Object == null)
                throw new ArgumentNullException("Object");

            Cid cid = AddDirectoryCid(Owner, cidType, directoryToBackup, filePrefix, include, exclude, user, password);
            if (cid != null)
                AddCidToObjectContent(Object, cid);

            return cid;
        }

        /// <summary>
        /// Same flow as AddDirectoryToContent, but the repository gets a listing file instead of
        /// include and exclude filters; Owner supplies the path and name, and Object receives the
        /// Cid.
        /// </summary>
        public Cid AddFilesListToContent(object Object, Types.CidType cidType, string directoryToBackup, object Owner, string filePrefix, string listingFile, string user, string password)
        {
            if (Object == null)
                throw new ArgumentNullException("Object");

            if (directoryToBackup == null)
                throw new ArgumentNullException("directoryToBackup");

            if (filePrefix == null)
                throw new ArgumentNullException("filePrefix");

            string sourcePath = m_fsCreator.GetObjectPath(Owner);
            string fileName = m_fsCreator.GetObjectContentFileName(Owner, filePrefix, string.Empty, false);
            Cid cid = m_dumpEnv.AddToRepository(cidType, directoryToBackup, sourcePath, fileName, listingFile, user??"", password??"");
            if (cid != null)
                AddCidToObjectContent(Object, cid);

            return cid;
        }

        /// <summary>
        /// Passes the listing file, previous index, last increment file, output index path and
        /// dependency set through to DumpEnv.AddToRepositoryIncrementally. The resulting Cid is
        /// then attached to Object as in the other Add methods.
        /// </summary>
        protected Cid AddDirectoryToContentIncrementally(object Object, Types.CidType cidType, string listingFilePath,
            string lastIndexPath, string lastIncrementFile, string directoryToBackup, object Owner, string filePrefix,
            string outIndexFilePath, SortedSet<string> dependencies, string user, string password)
        {
            if (Object == null)
                throw new ArgumentNullException("Object");

            Cid cid = AddDirectoryCidIncrementally(Owner, cidType, listingFilePath, 
                lastIndexPath, lastIncrementFile, directoryToBackup, filePrefix, 
                outIndexFilePath, dependencies, user, password);
            if (cid != null)
                AddCidToObjectContent(Object, cid);

            return cid;
        }

        /// <summary>
        /// Returns the stored directory's Cid without attaching it to any content; Object here only
        /// picks the location and file name.
        /// </summary>
        public Cid AddDirectoryCid(object Object, Types.CidType cidType, string directoryToBackup, string filePrefix)
        {
            return AddDirectoryCid(Object, cidType, directoryToBackup, filePrefix, null, null);
        }

        public Cid AddDirectoryCid(object Object, Types.CidType cidType, string directoryToBackup, string filePrefix, string[] include, string[] exclude)
        {
            return AddDirectoryCid(Object, cidType, directoryToBackup, filePrefix, include, exclude, null, null);
        }

        private Cid AddDirectoryCid(object Object, Types.CidType cidType, string directoryToBackup, string filePrefix, string[] include, string[] exclude, string user, string password)
        {
            if (Object == null)
                throw new ArgumentNullException("Object");

            if (directoryToBackup == null)
                throw new ArgumentNullException("directoryToBackup");

            if (filePrefix == null)
                throw new ArgumentNullException("filePrefix");

            string sourcePath = m_fsCreator.GetObjectPath(Object);
            // The content file name gets an empty extension and a last argument of false, as in
            // the other directory and file methods; only PutFile passes its own extension.
            string fileName = m_fsCreator.GetObjectContentFileName(Object, filePrefix, string.Empty, false);
            Cid cid = m_dumpEnv.AddToRepository(cidType, directoryToBackup, sourcePath, fileName, include, exclude, user??"", password??"");

            return cid;
        }

        private Cid AddDirectoryCidIncrementally(object Object, Types.CidType cidType, string listingFilePath,
            string lastIndexPath, string lastIncrementFile, string directoryToBackup, string filePrefix,
            string outIndexFilePath, SortedSet<string> dependencies, string user, string password)
        {
            if (Object == null)
                throw new ArgumentNullException("Object");

            if (listingFilePath == null)
                throw new ArgumentNullException("directoryToBackup");

            if (filePrefix == null)
                throw new ArgumentNullException("filePrefix");

            string sourcePath = m_fsCreator.GetObjectPath(Object);
            string fileName = m_fsCreator.GetObjectContentFileName(Object, filePrefix, string.Empty, false);
            Cid cid = m_dumpEnv.AddToRepositoryIncrementally(cidType, listingFilePath,
                lastIndexPath, lastIncrementFile,
                directoryToBackup, sourcePath, fileName, outIndexFilePath, dependencies, user??"", password??"");

            return cid;
        }

        private Cid AddFileCid(object Object, Types.CidType cidType, string fileToBackup, string filePrefix)
        {
            return AddFileCid(Object, cidType, fileToBackup, filePrefix, null, null);
        }

        /// <summary>
        /// Stores a single file through the same AddToRepository call used for directories, with no
        /// include or exclude filters and null credentials turned into empty strings.
        /// </summary>
        private Cid AddFileCid(object Object, Types.CidType cidType, string fileToBackup, string filePrefix, string user, string password)
        {
            if (Object == null)
                throw new ArgumentNullException("Object");

            if (fileToBackup == null)
                throw new ArgumentNullException("fileToBackup");

            if (filePrefix == null)
                throw new ArgumentNullException("filePrefix");

            string sourcePath = m_fsCreator.GetObjectPath(Object);
            string fileName = m_fsCreator.GetObjectContentFileName(Object, filePrefix, string.Empty, false);
            Cid cid = m_dumpEnv.AddToRepository(cidType, fileToBackup, sourcePath, fileName, (string[])null, (string[])null, user??"", password??"");

            return cid;
        }

        /// <summary>
        /// Unlike the directory methods, nothing is returned, and a null Cid from the repository is
        /// dropped without a warning.
        /// </summary>
        public void AddFileToContent(object Object, Types.CidType cidType, string fileToBackup, object Owner, string filePrefix)
        {
            if (Object == null)
                throw new ArgumentNullException("Object");

            Cid cid = AddFileCid(Owner, cidType, fileToBackup, filePrefix);
            if (cid != null)
                AddCidToObjectContent(Object, cid);
        }

        /// <summary>
        /// Writes each string as one line of a temporary file and backs it up through
        /// AddFileToContent. The file is deleted in finally, even if writing or backing up throws.
        /// An empty array still produces an empty file, and that file is backed up.
        /// </summary>
        public void AddStringDataToContent(object Object, Types.CidType cidType, string[] data, object Owner, string filePrefix)
        {
            if (data == null)
                throw new ArgumentNullException("data");

            string file = CommonEnv.GetTempFileName("cb-asdtc-data");
            try
            {
                // The writer is closed before the backup, so all lines are on disk when the
                // repository reads the file.
                using (StreamWriter sw = new StreamWriter(file))
                {
                    foreach (string s in data)
                        sw.WriteLine(s);
                }

                AddFileToContent(Object, cidType, file, Owner, filePrefix);
            }
            finally
            {
                FileUtils.TryDeleteFile(file);
            }
        }

        /// <summary>
        /// Copies an existing file into the repository under owner's location, then builds the Cid
        /// itself instead of taking one from DumpEnv. Its path is the owner's object path, and it
        /// lists one ContentFile with the stored name and the size of the source file. The Cid is
        /// attached to Object and returned.
        /// </summary>
        public Cid PutFile(object Object, Types.CidType cidType, string path, string extension, object owner, string filePrefix)
        {
            if (Object == null)
                throw new ArgumentNullException("Object");

            if (path == null)
                throw new ArgumentNullException("path");

            if (filePrefix == null)
                throw new ArgumentNullException("filePrefix");

            string objectPath = m_fsCreator.GetObjectPath(owner);
            string fileName = m_fsCreator.GetObjectContentFileName(owner, filePrefix, extension, false);

            m_dumpEnv.AddFileToRepository(path, objectPath, fileName);

            Cid cid = new Cid();
            cid.type = new Types.CidTypeEntity(cidType);
            cid.path = objectPath;

            ContentFile contentFile = new ContentFile();
            contentFile.Value = fileName;
            // The size is read from the local source file after the copy call, so the file at path
            // must still exist at this point.
            contentFile.size = new Types.CLong(new FileInfo(path).Length);

            cid.ContentFile.Add(contentFile);

            AddCidToObjectContent(Object, cid);
            return cid;
        }

        /// <summary>
        /// Builds the base archive path from the domain's object path, a slash and its content file
        /// name with a .zip extension. It then passes that path, the domain id, the optional
        /// excludes, the out paths and the dependency set to the repository.
        /// </summary>
        public void CreateChangedFilesListAndCurrentBackupIndex(string listingFilePath, string lastIndexPath,
            string lastIncrementFile, Site domain, string filePrefix, string outChangedFileListPath,
            string outIndexFilePath, SortedSet<string> outDependencies, List<string> excludes = null)
        {
            string sourcePath = m_fsCreator.GetObjectPath(domain);
            string fileName = m_fsCreator.GetObjectContentFileName(domain, filePrefix, ".zip", false);
            string baseFilePath = sourcePath + "/" + fileName;

            m_dumpEnv.Repository.CreateChangedFilesListAndCurrentBackupIndex(listingFilePath, lastIndexPath, lastIncrementFile,
                baseFilePath, outChangedFileListPath, outIndexFilePath, outDependencies, domain.id, excludes);
        }

        public void RegistryContentIndex(object owner, string indexFilePath, string name)
        {
            m_fsCreator.RegistryContentIndex(owner, indexFilePath, name);
        }

        /// <summary>
        /// True only when index data exists for owner and its pathName map has indexFilePath as a
        /// key; an owner with no index data counts as not registered.
        /// </summary>
        public bool IsContentIndexRegistered(object owner, string indexFilePath)
        {
            psadumpschema.FileNameStructureCreator.IndexData oldIndex = m_fsCreator.GetObjectIndexData(owner);
            if (oldIndex == null)
                return false;

            return oldIndex.pathName.ContainsKey(indexFilePath);
        }
    }
}
