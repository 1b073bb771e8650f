// Stand-in for the panel's psadumpschema library: the dump's object model (accounts, domains,
// databases and the content they hold), written out as XML with XmlSerializer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;

namespace psadumpschema.Types
{
    /// <summary>What a content archive holds.</summary>
    public enum CidType
    {
        UserData,
        Vhost,
        Conf,
        Logs,
        SqlDump,
        SqlNativeDump,
        MySqlDump
    }

    public enum DatabaseType
    {
        MySql,
        MSSQL,
        PostgreSQL
    }

    public enum PasswordType
    {
        Plain,
        CryptedPrivate
    }

    public class CidTypeEntity
    {
        [XmlText] public CidType Value;

        public CidTypeEntity() { }
        public CidTypeEntity(CidType value) { Value = value; }
    }

    public class CLong
    {
        [XmlText] public long Value;

        public CLong() { }
        public CLong(long value) { Value = value; }
    }
}

namespace psadumpschema
{
    using psadumpschema.Types;

    /// <summary>
    /// One dump XML: its header and the objects it describes. A copy shares the header only; the
    /// caller puts the objects of that XML into it.
    /// </summary>
    [XmlRoot("migration-dump")]
    public class MigrationDump
    {
        [XmlElement("dump-info")] public DumpInfo DumpInfo = new DumpInfo();
        public Admin admin;
        [XmlElement("reseller")] public List<Reseller> reseller;
        [XmlElement("client")] public List<Client> client;
        [XmlElement("domain")] public List<Domain> domain;

        private static readonly XmlSerializer s_serializer = new XmlSerializer(typeof(MigrationDump));

        public MigrationDump() { }

        public MigrationDump(MigrationDump other)
        {
            DumpInfo = other.DumpInfo;
        }

        /// <summary>
        /// Writes the dump as XML and adds to size the sizes of the content files kept in
        /// objectPath (the folder of this XML's object). Content kept in a child object's own
        /// folder is counted by that child's XML, so nothing is counted twice.
        /// </summary>
        public void SerializeToStream(Stream stream, ref long size, string objectPath)
        {
            s_serializer.Serialize(stream, this);
            string folder = SchemaWalker.NormalizePath(objectPath);
            foreach (object obj in SchemaWalker.All(this))
            {
                Content content = obj as Content;
                if (content == null)
                    continue;
                foreach (Cid cid in content.cid.Where(c => SchemaWalker.NormalizePath(c.path) == folder))
                    size += cid.ContentFile.Sum(f => f.size == null ? 0 : f.size.Value);
            }
        }
    }

    public class DumpInfo : ICloneable
    {
        [XmlArray("related-dumps"), XmlArrayItem("related-dump")] public List<RelatedDump> RelatedDumps;

        public object Clone()
        {
            DumpInfo copy = (DumpInfo)MemberwiseClone();
            if (RelatedDumps != null)
                copy.RelatedDumps = new List<RelatedDump>(RelatedDumps);
            return copy;
        }
    }

    public class RelatedDump
    {
        [XmlText] public string Value;

        public RelatedDump() { }
        public RelatedDump(string value) { Value = value; }
    }

    /// <summary>An account that can own domains: the admin, a reseller or a client.</summary>
    public interface IDomainOwner { }

    public class Resellers
    {
        [XmlElement("reseller")] public List<Reseller> reseller = new List<Reseller>();
    }

    public class Clients
    {
        [XmlElement("client")] public List<Client> client = new List<Client>();
    }

    public class Domains
    {
        [XmlElement("domain")] public List<Domain> domain = new List<Domain>();
    }

    public class Admin : IDomainOwner
    {
        [XmlAttribute] public string id;
        [XmlAttribute] public string guid;
        [XmlAttribute] public string name;
        public Resellers resellers;
        public Clients clients;
        public Domains domains;
        public Content content;

        public Admin() { }

        public Admin(string id, string guid, string name)
        {
            this.id = id;
            this.guid = guid;
            this.name = name;
        }
    }

    public class Reseller : IDomainOwner
    {
        [XmlAttribute] public string id;
        [XmlAttribute] public string guid;
        [XmlAttribute] public string name;
        public Clients clients;
        public Domains domains;
        public Content content;
        /// <summary>Dumps this one depends on; written into DumpInfo.RelatedDumps.</summary>
        [XmlIgnore] public SortedSet<string> relatedDumps;
    }

    public class Client : IDomainOwner
    {
        [XmlAttribute] public string id;
        [XmlAttribute] public string guid;
        [XmlAttribute] public string name;
        public Domains domains;
        public Content content;
        [XmlIgnore] public SortedSet<string> relatedDumps;
    }

    public class Site
    {
        [XmlAttribute] public string id;
        [XmlAttribute] public string name;
    }

    public class Domain : Site
    {
        [XmlAttribute] public string guid;
        [XmlArray("databases"), XmlArrayItem("database")] public List<Database> databases;
        public Content content;
        [XmlIgnore] public SortedSet<string> relatedDumps;
    }

    public class Database
    {
        [XmlAttribute] public string name;
        [XmlAttribute] public string charset;
        [XmlAttribute] public string collation;
        public Content content;
    }

    public class DbServer
    {
        public string host;
        public string port;
        public DatabaseType? type;
        public DbAdmin dbAdmin;
    }

    public class DbAdmin
    {
        public string name;
        public Password password;
    }

    public class Password
    {
        public PasswordType? type;
        public string Value;
    }

    public class Content
    {
        [XmlElement("cid")] public List<Cid> cid = new List<Cid>();
    }

    /// <summary>
    /// One content archive: its files (volumes of one archive) live in path, relative to the
    /// repository root. A referrer cid with an offset names one entry inside the archive.
    /// </summary>
    public class Cid
    {
        public CidTypeEntity type;
        public string path;
        public string offset;
        public bool? referrer;
        [XmlElement("content-file")] public List<ContentFile> ContentFile = new List<ContentFile>();

        public string str()
        {
            return string.Format("{0} {1} [{2}]", type == null ? "" : type.Value.ToString(), path,
                string.Join(", ", ContentFile.Select(f => f.Value)));
        }
    }

    public class ContentFile
    {
        [XmlAttribute("name")] public string Value;
        public CLong size;
    }

    /// <summary>Walks the object graph of the schema through its public fields.</summary>
    internal static class SchemaWalker
    {
        public static string NormalizePath(string path)
        {
            return (path ?? "").Replace('\\', '/').Trim('/');
        }

        /// <summary>Every schema object reachable from root, root first, each once.</summary>
        public static IEnumerable<object> All(object root)
        {
            HashSet<object> seen = new HashSet<object>(ReferenceEqualityComparer.Instance);
            Stack<object> stack = new Stack<object>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                object obj = stack.Pop();
                if (obj == null || !seen.Add(obj))
                    continue;
                yield return obj;
                foreach (object child in Children(obj).Reverse())
                    stack.Push(child);
            }
        }

        /// <summary>The objects from root down to target, or null when target is not below root.</summary>
        public static List<object> FindChain(object root, object target)
        {
            if (root == null)
                return null;
            if (ReferenceEquals(root, target))
                return new List<object> { root };
            foreach (object child in Children(root))
            {
                List<object> chain = FindChain(child, target);
                if (chain != null)
                {
                    chain.Insert(0, root);
                    return chain;
                }
            }
            return null;
        }

        private static IEnumerable<object> Children(object obj)
        {
            foreach (FieldInfo field in obj.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                object value = field.GetValue(obj);
                if (value is IList list)
                {
                    foreach (object item in list)
                        if (IsSchemaObject(item))
                            yield return item;
                }
                else if (IsSchemaObject(value))
                {
                    yield return value;
                }
            }
        }

        private static bool IsSchemaObject(object value)
        {
            return value != null && value.GetType().Namespace == "psadumpschema";
        }
    }
}
