/*
 * Tests ContentBuilder, which stores a site folder, single files, string data and listed files as
 * content archives (Cids) on schema objects and restores them through the environment's
 * repository. Each test instance gets a fresh dump environment, a client jdoe that owns
 * example.com, and a site folder with four files. FileNameStructureCreator finds the domain's
 * owner chain in the dump, so the tests expect "clients/jdoe/domains/example.com" as the Cid path.
 * The last test builds changed-file lists and indexes for a full run and then incremental runs,
 * and checks which earlier archives each run depends on.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using psabackupcommon;
using psadumpschema;
using psadumpschema.Types;
using Xunit;

namespace psadumpagent.Tests
{
    public class ContentTests
    {
        /// <summary>
        /// Its Params.m_sessionPath is the root under which archives are written, so cid.path
        /// resolves against it.
        /// </summary>
        private readonly DumpEnv m_env;
        /// <summary>
        /// The domain whose content collects most of the Cids built here.
        /// </summary>
        private readonly Domain m_domain = new Domain { id = "7", name = "example.com", guid = "d-guid" };
        private readonly FileNameStructureCreator m_fs;
        private readonly ContentBuilder m_builder;
        private readonly string m_site = Host.NewDir();

        /// <summary>
        /// xUnit builds one instance per test through this constructor; the private one lets a test
        /// pass its own DumpParams.
        /// </summary>
        public ContentTests() : this(Host.NewDumpEnv()) { }

        /// <summary>A client that owns example.com, whose site holds four files in sub-folders.</summary>
        private ContentTests(DumpEnv env)
        {
            m_env = env;
            // The client that owns the domain is the only thing in the dump, so the owner folder
            // comes out as clients/jdoe/domains/example.com.
            Client client = new Client { id = "3", name = "jdoe", guid = "c-guid", domains = new Domains() };
            client.domains.domain.Add(m_domain);
            m_fs = new FileNameStructureCreator(new MigrationDump { client = new List<Client> { client } });
            m_builder = new ContentBuilder(env, m_fs);
            // Two .txt files, one log and one .txt under logs/old give the include and exclude
            // filters something to keep and something to drop.
            write("index.txt", "home page");
            write("css/site.txt", "body {}");
            write("logs/access.log", "GET /");
            write("logs/old/error.txt", "old error");
        }

        private void write(string name, string text)
        {
            // Parent folders are created first so nested names work; the incremental test also
            // calls this to overwrite an existing file.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(m_site, name)));
            File.WriteAllText(Path.Combine(m_site, name), text);
        }

        /// <summary>Unpacks the Cid through the project's own RepositoryHelper; returns the names it extracted.</summary>
        private string[] unpack(Cid cid, out string dir)
        {
            // Each unpack goes to a new folder, so files from an earlier unpack never show up in
            // the result.
            dir = Host.NewDir();
            List<string> extracted = new List<string>();
            m_env.Repository.UnpackCid(cid, dir, extracted);
            // Sorted by ordinal so the assertions do not depend on the order of extraction.
            return extracted.OrderBy(f => f, System.StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void DirectoryIsStoredUnderOwnersFolderWithIncludesExcludesAndUnpacksBack()
        {
            // With "*.txt" included and "logs/old" excluded, access.log fails the include and
            // logs/old/error.txt is excluded, which leaves css/site.txt and index.txt.
            Cid cid = m_builder.AddDirectoryToContent(m_domain, CidType.Vhost, m_site, m_domain, "vhost",
                new[] { "*.txt" }, new[] { "logs/old" });

            // Assert.Same shows that the builder itself attached the returned Cid to the domain's
            // content.
            Assert.Same(cid, m_domain.content.cid.Single());
            Assert.Equal(CidType.Vhost, cid.type.Value);
            Assert.Equal("clients/jdoe/domains/example.com", cid.path);
            ContentFile archive = cid.ContentFile.Single();
            Assert.StartsWith("vhost_example.com_", archive.Value);
            // The recorded size must equal the length of the archive on disk under session path
            // plus cid.path.
            Assert.Equal(new FileInfo(Path.Combine(m_env.Params.m_sessionPath, cid.path, archive.Value)).Length, archive.size.Value);

            string dir;
            Assert.Equal(new[] { "css/site.txt", "index.txt" }, unpack(cid, out dir));
            Assert.Equal("body {}", File.ReadAllText(Path.Combine(dir, "css", "site.txt")));

            // A referrer Cid with an offset restores only that entry of the archive.
            Cid referrer = new Cid { type = cid.type, path = cid.path, ContentFile = cid.ContentFile, referrer = true, offset = "css" };
            // The referrer shares the archive's file list, and offset "css" limits the restore to
            // that one entry.
            Assert.Equal(new[] { "css/site.txt" }, unpack(referrer, out dir));
        }

        [Fact]
        public void DoNotCompressAndSplitSizeGiveUncompressedVolumes()
        {
            Host.ResetEvents();
            // With no compression and a 1000-byte split size, every volume is at most 1000 bytes
            // of raw data.
            DumpParams p = new DumpParams { m_sessionPath = Host.NewDir(), m_verboseLevel = 5, m_donnotCompress = true, m_splitSize = 1000 };
            // Builds a whole second fixture on the custom environment; the fixture of this
            // instance is not used here.
            ContentTests t = new ContentTests(new DumpEnv(p));
            string big = new string('a', 3000);
            t.write("big.txt", big);

            // No filters are given, so all five files (the four from the fixture plus big.txt) go
            // into the archive.
            Cid cid = t.m_builder.AddDirectoryToContent(t.m_domain, CidType.Vhost, t.m_site, t.m_domain, "vhost");

            // 3000 equal bytes compress to a few dozen: more than three volumes means they were stored as they are.
            Assert.True(cid.ContentFile.Count > 3, "volumes: " + cid.ContentFile.Count);
            foreach (ContentFile volume in cid.ContentFile)
            {
                long length = new FileInfo(Path.Combine(p.m_sessionPath, cid.path, volume.Value)).Length;
                Assert.Equal(length, volume.size.Value);
                Assert.True(length <= 1000);
            }
            string dir;
            // Five files come back out of the joined volumes, and big.txt is restored intact.
            Assert.Equal(5, t.unpack(cid, out dir).Length);
            Assert.Equal(big, File.ReadAllText(Path.Combine(dir, "big.txt")));
        }

        [Fact]
        public void FileStringDataPutFileAndListingAreAddedAsCids()
        {
            Database db = new Database { name = "shop" };
            string dir;

            // The database is not in the dump; the domain passed as owner decides the folder,
            // while the Cid is attached to db, as the lookup on the next line shows.
            m_builder.AddFileToContent(db, CidType.SqlDump, Path.Combine(m_site, "index.txt"), m_domain, "db");
            Cid fileCid = m_builder.GetCidByType(db, CidType.SqlDump);
            Assert.Equal("clients/jdoe/domains/example.com", fileCid.path);
            Assert.Equal(new[] { "index.txt" }, unpack(fileCid, out dir));

            m_builder.AddStringDataToContent(m_domain, CidType.Conf, new[] { "line one", "line two" }, m_domain, "conf");
            // No intermediate file with this prefix may stay in the temp folder once the string
            // data is stored.
            Assert.Empty(Directory.GetFiles(Config.DumpTempDir, "cb-asdtc-data*"));
            string name = unpack(m_builder.GetCidByType(m_domain, CidType.Conf), out dir).Single();
            Assert.Equal(new[] { "line one", "line two" }, File.ReadAllLines(Path.Combine(dir, name)));

            // PutFile keeps the file as it is rather than archiving it: the name takes the given
            // ".log" suffix, and the size 5 is the byte count of "GET /".
            Cid put = m_builder.PutFile(m_domain, CidType.Logs, Path.Combine(m_site, "logs", "access.log"), ".log", m_domain, "logs");
            ContentFile putFile = put.ContentFile.Single();
            Assert.EndsWith(".log", putFile.Value);
            Assert.Equal(5, putFile.size.Value);
            Assert.Equal("GET /", File.ReadAllText(Path.Combine(m_env.Params.m_sessionPath, put.path, putFile.Value)));

            // Only the two paths in the listing are archived, and the one under logs/old comes in
            // too because the listing names it.
            string listing = Path.Combine(Host.NewDir(), "listing");
            File.WriteAllLines(listing, new[] { "css/site.txt", "logs/old/error.txt" });
            Cid listed = m_builder.AddFilesListToContent(db, CidType.UserData, m_site, m_domain, "files", listing, null, null);
            Assert.Equal(new[] { "css/site.txt", "logs/old/error.txt" }, unpack(listed, out dir));
            Assert.Equal("clients/jdoe/domains/example.com", listed.path);
            Assert.StartsWith("files_example.com_", listed.ContentFile.Single().Value);

            // Lookups are by object and type: UserData went to db, so the domain has none, and its
            // two Cids are Conf and Logs.
            Assert.Same(listed, m_builder.GetCidByType(db, CidType.UserData));
            Assert.Same(put, m_builder.GetCidByType(m_domain, CidType.Logs));
            Assert.Null(m_builder.GetCidByType(m_domain, CidType.UserData));
            Assert.Equal(2, m_domain.content.cid.Count);

            // An object with no content field only gets a warning, from both methods.
            Site bare = new Site { id = "9", name = "bare.example" };
            // Site has no content field. The add and the lookup each log one warning and no error,
            // which gives two warnings in the single registered set.
            m_builder.AddCidToObjectContent(bare, put);
            Assert.Null(m_builder.GetCidByType(bare, CidType.Logs));
            DumpStatusErrors events = DumpStatus.GetRegistredErrors().Single();
            Assert.Empty(events.errors);
            Assert.Equal(2, events.warnings.Count(w => w.Message == "Could not backup content. Object 'psadumpschema.Site' has no content field"));
        }

        [Fact]
        public void ChangedFilesListHoldsNewAndChangedFilesAndNamesEarlierIncrements()
        {
            string work = Host.NewDir();
            // The archive names the full and incremental runs would get; the dependency sets are
            // compared with them.
            string full = m_fs.GetObjectContentFileName(m_domain, "full", ".zip", true);
            string incr = m_fs.GetObjectContentFileName(m_domain, "incr", ".zip", true);
            // With no previous index every file is listed (4 lines), and full.idx records the
            // current state.
            m_builder.CreateChangedFilesListAndCurrentBackupIndex(m_site, null, null, m_domain, "full",
                Path.Combine(work, "full.lst"), Path.Combine(work, "full.idx"), new SortedSet<string>());
            Assert.Equal(4, File.ReadAllLines(Path.Combine(work, "full.lst")).Length);

            // After this, index.txt has changed and new.txt is new; the incremental run also
            // excludes logs/old.
            write("index.txt", "home page, changed");
            write("new.txt", "new");
            SortedSet<string> dependencies = new SortedSet<string>();
            List<string> excludes = new List<string> { "logs/old" };
            m_builder.CreateChangedFilesListAndCurrentBackupIndex(m_site, Path.Combine(work, "full.idx"), null, m_domain, "incr",
                Path.Combine(work, "incr.lst"), Path.Combine(work, "incr.idx"), dependencies, excludes);

            Assert.Equal(new[] { "index.txt", "new.txt" }, File.ReadAllLines(Path.Combine(work, "incr.lst")).OrderBy(f => f));
            // css/site.txt and logs/access.log are unchanged, so they stay in the full archive,
            // which the increment must therefore name.
            Assert.Equal(new[] { full }, dependencies);

            // Against the index just written nothing has changed, and the files are held by both increments.
            dependencies.Clear();
            // Nothing has changed since incr.idx, and the files still live in two places: css and
            // the log in full, index.txt and new.txt in incr. So both names are expected.
            m_builder.CreateChangedFilesListAndCurrentBackupIndex(m_site, Path.Combine(work, "incr.idx"), null, m_domain, "next",
                Path.Combine(work, "next.lst"), Path.Combine(work, "next.idx"), dependencies, excludes);
            Assert.Empty(File.ReadAllLines(Path.Combine(work, "next.lst")));
            Assert.Equal(new[] { full, incr }.OrderBy(f => f), dependencies);

            // Only the registered index is reported; full.idx was never registered for the domain.
            m_builder.RegistryContentIndex(m_domain, Path.Combine(work, "incr.idx"), "vhost");
            Assert.True(m_builder.IsContentIndexRegistered(m_domain, Path.Combine(work, "incr.idx")));
            Assert.False(m_builder.IsContentIndexRegistered(m_domain, Path.Combine(work, "full.idx")));
        }
    }
}
