// Plays the panel's backup agent: backs up a folder as the content of a domain that the admin
// owns, writes the dump's info XML and the run's result, and prints where they are.
using System;
using System.IO;
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: example FOLDER");
    return 2;
}

DumpParams dumpParams = new DumpParams();
dumpParams.m_sessionPath = Path.Combine(CommonEnv.DumpDir, "session-" + DateTime.Now.ToString("yyMMddHHmmss"));
Directory.CreateDirectory(dumpParams.m_sessionPath);
DumpEnv env = new DumpEnv(dumpParams);

Domain domain = new Domain { id = "1", guid = Guid.NewGuid().ToString(), name = "example.com" };
Admin admin = new Admin("1", Guid.NewGuid().ToString(), "admin") { domains = new Domains() };
admin.domains.domain.Add(domain);
MigrationDump dump = new MigrationDump { admin = admin };
FileNameStructureCreator fsCreator = new FileNameStructureCreator(dump);

Cid cid = new ContentBuilder(env, fsCreator).AddDirectoryToContent(domain, CidType.Vhost, Path.GetFullPath(args[0]), domain, "vhost");
BackupDumpSerializer serializer = new BackupDumpSerializer(env, dump, fsCreator, admin.guid, "admin");
serializer.Serialize();
DumpStatus.LocalDumpCreated = true;
string status = DumpEnv.writeExecuteResult(dumpParams.m_sessionPath, false, "dump-result.xml");

Console.WriteLine("info XML:        " + Path.Combine(dumpParams.m_sessionPath, serializer.MainDumpFileName));
Console.WriteLine("content archive: " + (cid == null ? "none" : Path.Combine(dumpParams.m_sessionPath, cid.path, cid.ContentFile[0].Value)));
Console.WriteLine("result (" + status + "): " + Path.Combine(dumpParams.m_sessionPath, "dump-result.xml"));
return status == "error" ? 1 : 0;
