/*
 * Runs BackupDumpSerializer over small hand-built dump trees and checks what it leaves in the
 * session repository: one info XML per object, a discovery record per XML, a .dump-index,
 * related-dumps elements and entries in a shared encrypted-files list. The serialize helper makes
 * a fresh FileNameStructureCreator, stores it in m_fs and passes the same instance to
 * ContentBuilder and the serializer. The path helpers read m_fs, so they describe the most
 * recently serialized dump and must run after serialize. Recorded sizes are checked as a roll-up:
 * an object's size is its XML length plus its own content files plus its children's recorded
 * sizes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using psadumpschema;
using psadumpschema.Types;
using Xunit;

namespace psadumpagent.Tests
{
    public class SerializerTests
    {
        /// <summary>
        /// xUnit creates a new test class instance for each Fact, so every test gets its own dump
        /// environment.
        /// </summary>
        private readonly DumpEnv m_env = Host.NewDumpEnv();
        /// <summary>
        /// Null until serialize runs; each call replaces it, so later path lookups follow the
        /// newest dump.
        /// </summary>
        private FileNameStructureCreator m_fs;

        private string Repo => m_env.Params.m_sessionPath;

        /// <summary>
        /// The guid is derived from the name, so "one.example" gives "g-one.example"; a null
        /// relatedDump leaves relatedDumps null, and that domain's XML then has no related-dump
        /// entries.
        /// </summary>
        private static Domain domain(string id, string name, string relatedDump)
        {
            return new Domain { id = id, name = name, guid = "g-" + name,
                relatedDumps = relatedDump == null ? null : new SortedSet<string> { relatedDump } };
        }

        /// <summary>
        /// Content must be registered against the same FileNameStructureCreator the serializer
        /// uses, so m_fs is created before the callback and shared with both.
        /// </summary>
        private BackupDumpSerializer serialize(MigrationDump dump, string ownerGuid, string ownerType, Action<ContentBuilder> addContent = null)
        {
            m_fs = new FileNameStructureCreator(dump);
            // Runs before Serialize so the content sizes already exist when the serializer sums
            // them into the discovery records.
            if (addContent != null)
                addContent(new ContentBuilder(m_env, m_fs));
            BackupDumpSerializer serializer = new BackupDumpSerializer(m_env, dump, m_fs, ownerGuid, ownerType);
            serializer.Serialize();
            return serializer;
        }

        private string xmlPath(object obj) => Path.Combine(Repo, m_fs.GetObjectContentFileName(obj, "info", ".xml", true));

        /// <summary>The discovery record the serializer left for the object's info XML, null when none.</summary>
        private Dictionary<string, string> discovery(object obj)
        {
            // The discovery record mirrors the XML's relative path under ".discovered", without an
            // extension; each line is split on '=' into key and value.
            string file = Path.Combine(Repo, ".discovered", m_fs.GetObjectContentFileName(obj, "info", "", true));
            return File.Exists(file) ? File.ReadAllLines(file).ToDictionary(l => l.Split('=')[0], l => l.Split('=')[1]) : null;
        }

        /// <summary>
        /// Throws when the object has no discovery record, because discovery returns null then.
        /// </summary>
        private long recordedSize(object obj) => long.Parse(discovery(obj)["size"]);

        private long xmlLength(object obj) => new FileInfo(xmlPath(obj)).Length;

        private string[] relatedDumps(object obj)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(xmlPath(obj));
            // Returns the related-dump texts in document order.
            return doc.SelectNodes("/migration-dump/dump-info/related-dumps/related-dump").Cast<XmlNode>().Select(n => n.InnerText).ToArray();
        }

        private string[] encryptedFiles()
        {
            // The list lives under the host root rather than the session, so it is filtered to
            // paths inside Repo and sorted ordinally to compare regardless of write order.
            string list = Path.Combine(Host.Root, "state", "encrypted-files");
            return File.ReadAllLines(list).Where(l => l.StartsWith(Repo + "/")).OrderBy(l => l, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void AdminDumpWritesInfoXmlPerObjectWithSizesRelationsRecordsAndEncryptionMap()
        {
            // Ownership: admin holds reseller and three, reseller holds client and two, client
            // holds one; only one and two name a related dump.
            Domain one = domain("1", "one.example", "dump-one"), two = domain("2", "two.example", "dump-two"), three = domain("3", "three.example", null);
            Client client = new Client { id = "20", guid = "g-client", name = "jdoe", domains = new Domains() };
            client.domains.domain.Add(one);
            Reseller reseller = new Reseller { id = "10", guid = "g-reseller", name = "rsl", clients = new Clients(), domains = new Domains() };
            reseller.clients.client.Add(client);
            reseller.domains.domain.Add(two);
            Admin admin = new Admin("1", "g-admin", "admin") { resellers = new Resellers(), domains = new Domains() };
            admin.resellers.reseller.Add(reseller);
            admin.domains.domain.Add(three);

            BackupDumpSerializer serializer = serialize(new MigrationDump { admin = admin }, "g-admin", "admin", builder =>
            {
                // Only one and admin get content files, so only their sizes include content; three
                // is only registered in the dump index.
                builder.AddStringDataToContent(one, CidType.Conf, new[] { "one's config" }, one, "conf");
                builder.AddStringDataToContent(admin, CidType.Conf, new[] { "server config" }, admin, "conf");
                builder.RegistryContentIndex(three, "/indexes/three", "vhost");
            });

            object[] all = { admin, reseller, client, one, two, three };
            Assert.Equal(all.Select(xmlPath).OrderBy(l => l, StringComparer.Ordinal), encryptedFiles());
            // The XML path nests along the owner chain below the admin, which itself sits at the
            // repository root.
            Assert.Equal(Path.Combine(Repo, "resellers", "rsl", "clients", "jdoe", "domains", "one.example"), Path.GetDirectoryName(xmlPath(one)));
            Assert.Contains("<domain id=\"1\" name=\"one.example\"", File.ReadAllText(xmlPath(one)));

            // Content sizes are read back from the object model after serialization.
            long oneContent = one.content.cid.Single().ContentFile.Single().size.Value;
            long adminContent = admin.content.cid.Single().ContentFile.Single().size.Value;
            // Worked roll-up: one = its XML + its conf; client = its XML + one; two = its XML
            // alone; reseller = its XML + client + two; admin = its XML + its conf + reseller +
            // three.
            Assert.Equal(xmlLength(one) + oneContent, recordedSize(one));
            Assert.Equal(xmlLength(client) + recordedSize(one), recordedSize(client));
            Assert.Equal(xmlLength(two), recordedSize(two));
            Assert.Equal(xmlLength(reseller) + recordedSize(client) + recordedSize(two), recordedSize(reseller));
            Assert.Equal(xmlLength(admin) + adminContent + recordedSize(reseller) + recordedSize(three), recordedSize(admin));
            // The environment's total dump size must equal the main object's recorded size.
            Assert.Equal(recordedSize(admin), m_env.Statistics.DumpSize);

            Assert.Equal(new[] { "dump-one" }, relatedDumps(one));
            Assert.Equal(new[] { "dump-two" }, relatedDumps(two));
            // Related dumps pass up to the owners: client inherits one's, and reseller and admin
            // get the union of one's and two's.
            Assert.Equal(new[] { "dump-one" }, relatedDumps(client));
            Assert.Equal(new[] { "dump-one", "dump-two" }, relatedDumps(reseller));
            Assert.Equal(new[] { "dump-one", "dump-two" }, relatedDumps(admin));
            Assert.Empty(relatedDumps(three));

            Dictionary<string, string> main = discovery(admin);
            // Owner guid and type come from the serialize arguments; only the main object is
            // marked "main"="true".
            Assert.Equal(new[] { "1", "g-admin", "g-admin", "admin", "true" }, new[] { main["objectid"], main["guid"], main["ownerguid"], main["ownertype"], main["main"] });
            string[] index = File.ReadAllLines(Path.Combine(Repo, ".dump-index"));
            // One index line per serialized object; each holds the relative XML path, the index
            // path and the type, separated by tabs.
            Assert.Equal(6, index.Length);
            Assert.Contains(Path.GetRelativePath(Repo, xmlPath(three)) + "\t/indexes/three\tvhost", index);

            Assert.Equal(Path.GetFileName(xmlPath(admin)), serializer.MainDumpFileName);
            // The export name is the main dump file name with its extension changed to .tar.
            Assert.Equal(Path.ChangeExtension(serializer.MainDumpFileName, ".tar"), serializer.ExportFileName);
            Assert.Empty(DumpStatus.GetRegistredErrors());
        }

        [Fact]
        public void DomainsWithoutAdminGetFictiveAdminFromPsaStructureAndOneDomainIsMain()
        {
            // With no admin in the dump, the fictive admin's id, guid and name come from the
            // environment's PsaStructure.
            m_env.PsaStructure = new AdminOnlyStructure(m_env);
            Domain one = domain("1", "one.example", "dump-one"), two = domain("2", "two.example", null);

            BackupDumpSerializer serializer = serialize(new MigrationDump { domain = new List<Domain> { one, two } }, "g-owner", "client");

            // Built only for path lookups: the test expects an Admin with the structure's id, guid
            // and name to map to the same files as the serializer's fictive admin.
            Admin fictive = new Admin("42", "g-fictive", "root");
            Assert.Equal(Path.Combine(Repo, serializer.MainDumpFileName), xmlPath(fictive));
            Dictionary<string, string> main = discovery(fictive);
            // The discovery guid is the owner guid "g-owner", not the structure's "g-fictive".
            Assert.Equal(new[] { "42", "g-owner", "true" }, new[] { main["objectid"], main["guid"], main["main"] });
            Assert.Equal(xmlLength(fictive) + recordedSize(one) + recordedSize(two), recordedSize(fictive));
            Assert.Equal("false", discovery(one)["main"]);
            Assert.Equal(new[] { "dump-one" }, relatedDumps(fictive));
            // Three encrypted files: the fictive admin and the two domains.
            Assert.Equal(3, encryptedFiles().Length);

            // A dump of one domain makes that domain the main dump: no fictive admin is needed.
            m_env.PsaStructure = null;
            Domain single = domain("5", "single.example", null);
            // A second serialize in the same test reuses the environment and repository, and m_fs
            // is replaced.
            serializer = serialize(new MigrationDump { domain = new List<Domain> { single } }, "g-owner", "client");
            Assert.Equal(m_fs.GetObjectContentFileName(single, "info", ".xml", true), serializer.MainDumpFileName);
            Assert.Equal("true", discovery(single)["main"]);
        }

        [Fact]
        public void FailingObjectIsReportedAndCountedAsZero()
        {
            Domain good = domain("1", "good.example", null), bad = domain("2", "bad.example", null);
            Admin admin = new Admin("1", "g-admin", "admin") { domains = new Domains() };
            admin.domains.domain.Add(good);
            admin.domains.domain.Add(bad);
            // A file where the bad domain's folder should be: its info XML cannot be stored.
            Directory.CreateDirectory(Path.Combine(Repo, "domains"));
            // With this empty file in place, the repository holds a file at bad.example's folder
            // path.
            File.WriteAllText(Path.Combine(Repo, "domains", "bad.example"), "");

            serialize(new MigrationDump { admin = admin }, "g-admin", "admin");

            // The failed domain gets no discovery record and adds nothing to its owner's size, so
            // admin = its XML + good.
            Assert.Null(discovery(bad));
            Assert.Equal(xmlLength(admin) + recordedSize(good), recordedSize(admin));
            // Only the XML files actually written appear in the encrypted-files list.
            Assert.Equal(new[] { xmlPath(admin), xmlPath(good) }.OrderBy(l => l, StringComparer.Ordinal), encryptedFiles());
            // Exactly one error is registered across all statuses, carrying the failing object's
            // type name.
            Exception error = DumpStatus.GetRegistredErrors().SelectMany(s => s.errors).Single();
            Assert.Equal("Cannot write child xml info (type 'Domain')", error.Message);
        }

        /// <summary>The panel's structure as far as the serializer asks it: the admin's id, guid and name.</summary>
        private class AdminOnlyStructure : PsaStructure
        {
            public AdminOnlyStructure(CommonEnv env) : base(env) { }
            public override string GetAdminId() => "42";
            public override string GetAdminGuid() => "g-fictive";
            public override string GetAdminName() => "root";
            /// <summary>
            /// Builds a new exception on each access, so every override below throws; a serializer
            /// call to any member other than the three admin getters fails the test.
            /// </summary>
            private static Exception Unused { get { return new NotSupportedException(); } }
            public override string[] GetResellers() => throw Unused;
            public override string[] GetResellersFromId(string[] a, out string[] b) => throw Unused;
            public override string[] GetClients(string a) => throw Unused;
            public override string[] GetClientsFromId(string[] a, out string[] b) => throw Unused;
            public override string GetAccountNameFromId(string a) => throw Unused;
            public override string GetAccountParentId(string a) => throw Unused;
            public override bool IsAdmin(string a) => throw Unused;
            public override bool IsClient(string a) => throw Unused;
            public override bool IsReseller(string a) => throw Unused;
            public override string[] GetDomains(string a) => throw Unused;
            public override string[] GetDomainsFromId(string[] a, out string[] b) => throw Unused;
            public override string GetDomainId(string a) => throw Unused;
            public override string GetDomainAscName(string a) => throw Unused;
            public override string[] GetAdminClients() => throw Unused;
            public override string[] GetAdminDomains() => throw Unused;
            public override string[] GetAllAccounts() => throw Unused;
            public override string[] GetAllDomains() => throw Unused;
            public override string GetAccountGuid(string a) => throw Unused;
            public override string GetAccountId(string a) => throw Unused;
            public override string GetDomainGuid(string a) => throw Unused;
            public override string[] GetAccountIps(string a) => throw Unused;
            public override string GetAccountIpType(string a, string b) => throw Unused;
            public override IList<string> GetDomainIps(string a) => throw Unused;
            public override bool IsDomainManagableByWebSrvMng(string a) => throw Unused;
            public override string GetDomainOwnerId(string a) => throw Unused;
            public override IList<string> GetSubscriptionInternalVhosts(string a, bool b) => throw Unused;
            public override List<string> GetVhostsWithEnabledErrorDocs(IEnumerable<string> a) => throw Unused;
        }
    }
}
