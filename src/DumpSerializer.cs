/*
 * Writes a migration dump into the repository as a tree of info XML files, one per admin,
 * reseller, client and domain. The tree is walked depth first: children are written before their
 * parent, their sizes are summed and passed to the parent as childXmlSize, and their relatedDumps
 * sets are merged into the parent's before the parent's DumpInfo gets its RelatedDumps list. Only
 * an object chosen as main is written with the shared m_dump; every other object gets a copy with
 * a cloned DumpInfo. BackupDumpSerializer performs each write, records every XML in
 * m_dumpXmlFiles, and hands that list to an encryption command when the repository URL has no
 * host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using psarepository;
using psadumpschema;
using psabackupcommon;
using System.Security.Cryptography;
using System.Linq;
using System.Xml;

namespace psadumpagent
{
    public abstract class DumpSerializer
    {
        /// <summary>
        /// Maps each written XML's full path (repository URL, object path, file name) to its object
        /// path and file name pair; Serialize clears it and encryptBackup reads it. Add throws on a
        /// repeated path, and serializeMigrationDump catches and reports that.
        /// </summary>
        protected Dictionary<string, KeyValuePair<string, string>?> m_dumpXmlFiles = new Dictionary<string, KeyValuePair<string, string>?>();
        protected MigrationDump m_dump;

        protected abstract long serializeMigrationDump(psadumpschema.MigrationDump dump, object dumpObj, string childGuid, long childXmlSize, bool isMain);

        /// <summary>
        /// Builds a separate dump for a non-main object, with its own cloned DumpInfo, so
        /// RelatedDumps set for one object's XML does not land in m_dump's DumpInfo.
        /// </summary>
        private MigrationDump createMigrationDump()
        {
            psadumpschema.MigrationDump dump = new psadumpschema.MigrationDump(m_dump);
            dump.DumpInfo = (psadumpschema.DumpInfo)m_dump.DumpInfo.Clone();
            return dump;
        }

        private MigrationDump getMigrationDump(bool getMain)
        {
            return getMain ? m_dump : createMigrationDump();
        }

        /// <summary>
        /// Serializes each reseller and returns the summed size. A reseller may be main only when
        /// canMain is set and the list holds exactly one entry. When relatedDumps is given, it is
        /// not null, so UnionWith merges into the caller's set in place, and reassigning the
        /// parameter has no effect outside.
        /// </summary>
        protected long serializeResellers(List<psadumpschema.Reseller> resellers, bool canMain, SortedSet<string> relatedDumps = null)
        {
            long dumpSize = 0;
            if (resellers != null && resellers.Count > 0)
            {
                foreach (psadumpschema.Reseller reseller in resellers)
                {
                    dumpSize += serializeReseller(reseller, canMain && resellers.Count == 1);
                }
            }
            if (relatedDumps != null)
            {
                relatedDumps = getResellersRelatedDumps(resellers, relatedDumps);
            }
            return dumpSize;
        }

        /// <summary>
        /// Writes the reseller's clients and domains first, never as main, and merges their
        /// relations into the reseller's own set. At that point dumpSize holds the children's total
        /// and is passed as childXmlSize. For example, clients of 100 and 200 bytes and a reseller
        /// XML of 50 bytes record 350 in discovery and return 350.
        /// </summary>
        private long serializeReseller(psadumpschema.Reseller reseller, bool isMain)
        {
            long dumpSize = 0;
            if (reseller != null)
            {
                MigrationDump dump = getMigrationDump(isMain);
                dump.reseller = new List<Reseller>() { reseller };
                if (reseller.clients != null)
                {
                    dumpSize += serializeClients(reseller.clients.client, false);
                    reseller.relatedDumps = getClientsRelatedDumps(reseller.clients.client, reseller.relatedDumps);
                }
                if (reseller.domains != null)
                {
                    dumpSize += serializeDomains(reseller.domains.domain, false);
                    reseller.relatedDumps = getDomainsRelatedDumps(reseller.domains.domain, reseller.relatedDumps);
                }
                addRelationsToDumpInfo(dump.DumpInfo, reseller.relatedDumps);
                dumpSize += serializeMigrationDump(dump, reseller, reseller.guid, dumpSize, isMain);
            }
            return dumpSize;
        }

        protected long serializeClients(List<psadumpschema.Client> clients, bool canMain, SortedSet<string> relatedDumps = null)
        {
            long dumpSize = 0;
            if (clients != null && clients.Count > 0)
            {
                foreach (psadumpschema.Client client in clients)
                {
                    dumpSize += serializeClient(client, canMain && clients.Count == 1);
                }
            }
            if (relatedDumps != null)
            {
                relatedDumps = getClientsRelatedDumps(clients, relatedDumps);
            }
            return dumpSize;
        }

        /// <summary>
        /// A client here has only domains as children; they are written and their relations merged
        /// before the client's own XML.
        /// </summary>
        private long serializeClient(psadumpschema.Client client, bool isMain)
        {
            long dumpSize = 0;
            if (client != null)
            {
                MigrationDump dump = getMigrationDump(isMain);
                dump.client = new List<Client>() { client };
                if (client.domains != null)
                {
                    dumpSize += serializeDomains(client.domains.domain, false);
                    client.relatedDumps = getDomainsRelatedDumps(client.domains.domain, client.relatedDumps);
                }
                addRelationsToDumpInfo(dump.DumpInfo, client.relatedDumps);
                dumpSize += serializeMigrationDump(dump, client, client.guid, dumpSize, isMain);
            }
            return dumpSize;
        }

        protected long serializeDomains(List<psadumpschema.Domain> domains, bool canMain, SortedSet<string> relatedDumps = null)
        {
            long dumpSize = 0;
            if (domains != null && domains.Count > 0)
            {
                foreach (psadumpschema.Domain domain in domains)
                {
                    dumpSize += serializeDomain(domain, canMain && domains.Count == 1);
                }
            }
            if (relatedDumps != null)
            {
                relatedDumps = getDomainsRelatedDumps(domains, relatedDumps);
            }
            return dumpSize;
        }

        /// <summary>
        /// Domains are leaves: nothing is written before them, so childXmlSize is 0 and only the
        /// domain's own relations reach its DumpInfo.
        /// </summary>
        private long serializeDomain(psadumpschema.Domain domain, bool isMain)
        {
            long dumpSize = 0;
            if (domain != null)
            {
                MigrationDump dump = getMigrationDump(isMain);
                dump.domain = new List<psadumpschema.Domain>() { domain };
                addRelationsToDumpInfo(dump.DumpInfo, domain.relatedDumps);
                dumpSize += serializeMigrationDump(dump, domain, domain.guid, dumpSize, isMain);
            }
            return dumpSize;
        }

        private List<RelatedDump> getRelatedDumps(SortedSet<string> relatedDumps)
        {
            return relatedDumps.Select(relatedDump => new RelatedDump(relatedDump)).ToList();
        }

        /// <summary>
        /// RelatedDumps is set only for a non-empty set; for null or empty input DumpInfo keeps
        /// what it already holds. The list comes out sorted and free of duplicates because the
        /// source is a SortedSet.
        /// </summary>
        protected void addRelationsToDumpInfo(psadumpschema.DumpInfo dumpInfo, SortedSet<string> relatedDumps)
        {
            if (relatedDumps != null && relatedDumps.Count > 0)
            {
                dumpInfo.RelatedDumps = getRelatedDumps(relatedDumps);
            }
        }

        /// <summary>
        /// Creates the parent set only when a child brings at least one relation, so a parent
        /// without related children keeps null. Callers must assign the result back, since a new
        /// set may be returned.
        /// </summary>
        private SortedSet<string> addChildDumpRelationsToParent(SortedSet<string> parentRelatedDumps, SortedSet<string> childRelatedDumps)
        {
            if (childRelatedDumps != null && childRelatedDumps.Count > 0)
            {
                if (parentRelatedDumps == null)
                {
                    parentRelatedDumps = new SortedSet<string>();
                }
                parentRelatedDumps.UnionWith(childRelatedDumps);
            }
            return parentRelatedDumps;
        }

        private SortedSet<string> getDomainsRelatedDumps(List<psadumpschema.Domain> domains, SortedSet<string> relatedDumps)
        {
            if (domains != null)
            {
                foreach (var domain in domains)
                {
                    relatedDumps = addChildDumpRelationsToParent(relatedDumps, domain.relatedDumps);
                }
            }

            return relatedDumps;
        }

        private SortedSet<string> getClientsRelatedDumps(List<psadumpschema.Client> clients, SortedSet<string> relatedDumps)
        {
            if (clients != null)
            {
                foreach (var client in clients)
                {
                    relatedDumps = addChildDumpRelationsToParent(relatedDumps, client.relatedDumps);
                }
            }

            return relatedDumps;
        }

        private SortedSet<string> getResellersRelatedDumps(List<psadumpschema.Reseller> resellers, SortedSet<string> relatedDumps)
        {
            if (resellers != null)
            {
                foreach (var reseller in resellers)
                {
                    relatedDumps = addChildDumpRelationsToParent(relatedDumps, reseller.relatedDumps);
                }
            }

            return relatedDumps;
        }
    }

    public class BackupDumpSerializer : DumpSerializer, IDumpSerializer
    {
        private DumpEnv m_dumpEnv;
        private psadumpschema.FileNameStructureCreator m_fsCreator;
        private string m_mainDumpFileName;
        private string m_exportFileName;
        private string m_ownerGuid, m_ownerType;

        public BackupDumpSerializer(DumpEnv env, psadumpschema.MigrationDump dump, psadumpschema.FileNameStructureCreator fsCreator, string ownerGuid, string ownerType)
        {
            m_dumpEnv = env;
            m_fsCreator = fsCreator;
            m_dump = dump;
            m_ownerGuid = ownerGuid;
            m_ownerType = ownerType;
        }

        private string OwnerGuid
        {
            get { return m_ownerGuid; }
        }

        private string OwnerType
        {
            get { return m_ownerType; }
        }

        private DumpEnv DumpEnv
        {
            get { return m_dumpEnv; }
        }

        private psadumpschema.FileNameStructureCreator FsCreator
        {
            get { return m_fsCreator; }
        }

        private psadumpschema.MigrationDump Dump
        {
            get { return m_dump; }
        }

        public string MainDumpFileName
        {
            get { return m_mainDumpFileName; }
        }

        public string ExportFileName
        {
            get { return m_exportFileName; }
        }

        /// <summary>
        /// With an admin, every reseller, client and domain is written as non-main, and the admin
        /// XML is main and carries relations gathered from all of them. Without an admin, a single
        /// reseller, client or domain in its top-level list may become main. The total written size
        /// ends up in Statistics.DumpSize.
        /// </summary>
        public void Serialize()
        {
            m_dumpXmlFiles.Clear();
            SortedSet<string> relatedDumps = new SortedSet<string>();

            long xmlFilesSize = 0;

            //serialize Migration Dump
            if (Dump.admin != null)
            {
                if (Dump.admin.resellers != null)
                {
                    xmlFilesSize += serializeResellers(Dump.admin.resellers.reseller, false, relatedDumps);
                }
                if (Dump.admin.clients != null)
                {
                    xmlFilesSize += serializeClients(Dump.admin.clients.client, false, relatedDumps);
                }
                if (Dump.admin.domains != null)
                {
                    xmlFilesSize += serializeDomains(Dump.admin.domains.domain, false, relatedDumps);
                }
                addRelationsToDumpInfo(Dump.DumpInfo, relatedDumps);
                xmlFilesSize += serializeMigrationDump(Dump, Dump.admin, Dump.admin.guid, xmlFilesSize, true);
            }
            else
            {
                xmlFilesSize += serializeResellers(Dump.reseller, true, relatedDumps);
                xmlFilesSize += serializeClients(Dump.client, true, relatedDumps);
                xmlFilesSize += serializeDomains(Dump.domain, true, relatedDumps);

                // MainDumpFileName is set only by a successful main write, so it is null here
                // when, for example, the dump holds two domains and nothing else. An Admin built
                // from the PsaStructure id, guid and name is then registered with an empty path
                // and written as main.
                if (MainDumpFileName == null)
                {
                    psadumpschema.Admin fictiveAdmin = new psadumpschema.Admin(DumpEnv.PsaStructure.GetAdminId(), DumpEnv.PsaStructure.GetAdminGuid(), DumpEnv.PsaStructure.GetAdminName());
                    FsCreator.RegistryAdminObjectPath(fictiveAdmin, string.Empty);

                    addRelationsToDumpInfo(Dump.DumpInfo, relatedDumps);
                    xmlFilesSize += serializeMigrationDump(Dump, fictiveAdmin, OwnerGuid, xmlFilesSize, true); // write info.xml file with user info about backup
                }
            }

            m_dumpEnv.Statistics.DumpSize = xmlFilesSize;

            // encrypt backup files
            try
            {
                // Encryption runs only when the repository URL yields no host; any failure in it
                // goes to onError instead of propagating.
                if (String.IsNullOrEmpty(psarepository.Repository.GetHostFromUrl(DumpEnv.Repository.Repository.getRepositoryUrl())))
                {
                    encryptBackup(DumpEnv.Repository.Repository.getRepositoryUrl());
                }
            }
            catch (Exception ex)
            {
                m_dumpEnv.onError(ex);
            }
        }

        /// <summary>
        /// Serializes the dump into memory and writes the bytes from the first '&lt;' onward to a
        /// temp file, which is added to the repository without export. It records the file in
        /// m_dumpXmlFiles, registers discovery data and an index, and returns this XML's size. On
        /// any exception it reports the object's type name and returns 0.
        /// </summary>
        protected override long serializeMigrationDump(psadumpschema.MigrationDump dump, object dumpObj, string childGuid, long childXmlSize, bool isMain)
        {
            try
            {
                string xmlName = FsCreator.GetObjectContentFileName(dumpObj, "info", string.Empty, false);
                string objectPath = FsCreator.GetObjectPath(dumpObj);
                string objId = FsCreator.GetObjectId(dumpObj);

                // Objects whose id comes back empty are recorded under the id admin.
                if (String.IsNullOrEmpty(objId))
                    objId = "admin";

                using (MemoryStream ms = new MemoryStream())
                {
                    long migrationDumpSize = 0;
                    dump.SerializeToStream(ms, ref migrationDumpSize, objectPath);

                    byte[] streamContent = ms.GetBuffer();
                    int beginPos = 0;
                    // Drops bytes before a '<' found in the first four positions, such as a
                    // byte-order mark. With three such bytes, beginPos is 3 and both the recorded
                    // size and the written length shrink by 3. GetBuffer may return a longer array
                    // than the data, so ms.Length bounds the write.
                    for (int i = 0; i < 4 && i < streamContent.Length; i++)
                    {
                        if (streamContent[i] == Convert.ToByte('<'))
                        {
                            beginPos = i;
                            break;
                        }
                    }

                    // migrationDumpSize already holds what SerializeToStream added through the ref
                    // argument; the XML byte count is added on top.
                    migrationDumpSize += ms.Length - beginPos;

                    string file = CommonEnv.GetTempFileName("mds-smd-dump");
                    try
                    {
                        using (FileStream fs = new FileStream(file, FileMode.Create))
                        {
                            fs.Write(streamContent, beginPos, Convert.ToInt32(ms.Length) - beginPos);
                        }
                        DumpEnv.AddFileToRepositoryWithoutExport(file, objectPath, xmlName + ".xml");
                        m_dumpXmlFiles.Add(
                            Path.Combine(DumpEnv.Repository.Repository.getRepositoryUrl(), objectPath, xmlName + ".xml"),
                            new KeyValuePair<string, string>(objectPath, xmlName + ".xml")
                        );
                        if (isMain) // if this is main dump, register info.xml as backup runtime file
                        {
                            m_mainDumpFileName = FsCreator.GetObjectContentFileName(dumpObj, "info", ".xml", true);
                            m_exportFileName = FsCreator.GetExportFileName(dumpObj, "info");
                        }

                    }
                    finally
                    {
                        // The temp file is removed whether or not storing succeeded; a delete
                        // failure goes to ignoreException and does not end the write.
                        try
                        {
                            if (FileUtils.IsFileExists(file))
                            {
                                FileUtils.DeleteFile(file);
                            }
                        }
                        catch (Exception ex)
                        {
                            DumpEnv.ignoreException(ex);
                        }
                    }
                    // Discovery gets this XML's size plus childXmlSize, so a parent's entry covers
                    // its whole subtree, while the returned value covers only this file.
                    DumpEnv.AddDiscoveryToRepository(objectPath, xmlName, migrationDumpSize + childXmlSize, objId, childGuid, OwnerGuid, OwnerType, isMain);
                    DumpEnv.CreateDumpIndex(objectPath, xmlName, FsCreator.GetObjectIndexData(dumpObj));

                    return migrationDumpSize;
                }
            }
            catch (Exception ex)
            {
                DumpEnv.onError(string.Format("Cannot write child xml info (type '{0}')", dumpObj.GetType().Name), ex);
            }

            return 0;
        }

        /// <summary>
        /// Saves an XML map whose dump-files root carries backupFilesBaseDir in its
        /// source-directory attribute and holds one file element per recorded XML with its
        /// object-relative path. It then runs the backup_encrypt API command with that map. The map
        /// file is deleted even when the command throws.
        /// </summary>
        private void encryptBackup(string backupFilesBaseDir)
        {
            XmlDocument backupFilesMapDoc = new XmlDocument();
            XmlNode root = backupFilesMapDoc.AppendChild(backupFilesMapDoc.CreateElement("dump-files"));
            XmlAttribute baseDirAttr = root.Attributes.Append(backupFilesMapDoc.CreateAttribute("source-directory"));
            baseDirAttr.Value = backupFilesBaseDir;

            foreach (string fileName in m_dumpXmlFiles.Keys)
            {
                if (m_dumpXmlFiles[fileName].HasValue)
                {
                    string xmlName = Path.Combine(m_dumpXmlFiles[fileName].Value.Key, m_dumpXmlFiles[fileName].Value.Value);
                    XmlNode fileNode = root.AppendChild(backupFilesMapDoc.CreateElement("file"));
                    fileNode.InnerText = xmlName;
                }
            }

            string backupFilesMapFile = CommonEnv.GetTempFileName("mds-eb-files");
            backupFilesMapDoc.Save(backupFilesMapFile);

            // If the crypt-key environment variable is set, it is removed for the duration of the
            // call and restored in finally, leaving the process environment as it was.
            string defaultServicesKey = Environment.GetEnvironmentVariable("ZALNOTOR_BACKUP_CRYPT_KEY");
            if (defaultServicesKey != null)
            {
                Environment.SetEnvironmentVariable("ZALNOTOR_BACKUP_CRYPT_KEY", null);
            }

            Dictionary<string, string> encryptArgs = new Dictionary<string, string>();
            encryptArgs.Add("--encrypt-by-zalnotor", null);
            encryptArgs.Add("-backup-files-map", backupFilesMapFile);
            try
            {
                m_dumpEnv.execApiCli("backup_encrypt", encryptArgs);
            }
            finally
            {
                if (defaultServicesKey != null)
                {
                    Environment.SetEnvironmentVariable("ZALNOTOR_BACKUP_CRYPT_KEY", defaultServicesKey);
                }
                FileUtils.TryDeleteFile(backupFilesMapFile);
            }
        }
    }
}
