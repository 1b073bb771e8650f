// Stand-in for the panel's psadumpschema.FileNameStructureCreator: names the repository folder of
// each dump object and the files kept there, and keeps the content indexes registered per object.
using System;
using System.Collections.Generic;
using System.Linq;

namespace psadumpschema
{
    /// <summary>
    /// An object's folder follows its place in the dump: the admin's folder (the repository root
    /// unless registered otherwise), then "resellers/&lt;name&gt;", "clients/&lt;name&gt;",
    /// or "domains/&lt;name&gt;" for each owner down to the object, for example
    /// "resellers/r1/clients/c1/domains/example.com": the objects that get an XML of their own.
    /// Other objects (a database) share their owner's folder. An object not (yet) in the dump
    /// is placed as if it were at the top of the dump. The
    /// folder is fixed the first time it is asked for, so content and XML of one object stay
    /// together. File names are "&lt;prefix&gt;_&lt;object name&gt;_&lt;date&gt;&lt;extension&gt;"
    /// ("&lt;prefix&gt;_&lt;date&gt;" for the admin), the date being the creator's.
    /// </summary>
    public class FileNameStructureCreator
    {
        public class IndexData
        {
            /// <summary>Index file path to index name.</summary>
            public Dictionary<string, string> pathName = new Dictionary<string, string>();
        }

        private readonly MigrationDump m_dump;
        private readonly string m_date;
        private readonly Dictionary<object, string> m_paths = new Dictionary<object, string>(ReferenceEqualityComparer.Instance);
        private readonly Dictionary<object, IndexData> m_indexes = new Dictionary<object, IndexData>(ReferenceEqualityComparer.Instance);

        public FileNameStructureCreator(MigrationDump dump)
        {
            m_dump = dump;
            m_date = DateTime.Now.ToString("yyMMddHHmm");
        }

        public string GetObjectPath(object obj)
        {
            if (obj == null)
                throw new ArgumentNullException("obj");
            string path;
            if (m_paths.TryGetValue(obj, out path))
                return path;

            List<object> chain = SchemaWalker.FindChain(m_dump, obj) ?? new List<object> { obj };
            path = "";
            foreach (object item in chain)
            {
                string folder;
                if (item is Admin && m_paths.TryGetValue(item, out folder))
                    path = folder;
                else if ((folder = GetFolderKind(item)) != null)
                    path = CombinePath(path, folder + "/" + Sanitize(GetName(item)));
            }
            m_paths[obj] = path;
            return path;
        }

        /// <param name="withPath">Put the object's folder in front of the name.</param>
        public string GetObjectContentFileName(object obj, string prefix, string extension, bool withPath)
        {
            string name = (obj is Admin) ? string.Format("{0}_{1}", prefix, m_date)
                : string.Format("{0}_{1}_{2}", prefix, Sanitize(GetName(obj)), m_date);
            if (!string.IsNullOrEmpty(extension))
                name += extension.StartsWith(".") ? extension : "." + extension;
            return withPath ? CombinePath(GetObjectPath(obj), name) : name;
        }

        public string GetObjectId(object obj)
        {
            if (obj is Admin admin) return admin.id;
            if (obj is Reseller reseller) return reseller.id;
            if (obj is Client client) return client.id;
            if (obj is Site site) return site.id;
            return null;
        }

        /// <summary>The name of the single file the object's backup is exported as.</summary>
        public string GetExportFileName(object obj, string prefix)
        {
            return GetObjectContentFileName(obj, prefix, ".tar", false);
        }

        public void RegistryAdminObjectPath(Admin admin, string path)
        {
            m_paths[admin] = SchemaWalker.NormalizePath(path);
        }

        public void RegistryContentIndex(object owner, string indexFilePath, string name)
        {
            IndexData data;
            if (!m_indexes.TryGetValue(owner, out data))
                m_indexes[owner] = data = new IndexData();
            data.pathName[indexFilePath] = name;
        }

        /// <summary>The content indexes registered for owner, or null when it has none.</summary>
        public IndexData GetObjectIndexData(object owner)
        {
            IndexData data;
            return m_indexes.TryGetValue(owner, out data) ? data : null;
        }

        private static string GetFolderKind(object obj)
        {
            if (obj is Reseller) return "resellers";
            if (obj is Client) return "clients";
            if (obj is Domain) return "domains";
            return null;
        }

        private static string GetName(object obj)
        {
            if (obj is Admin admin) return admin.name;
            if (obj is Reseller reseller) return reseller.name;
            if (obj is Client client) return client.name;
            if (obj is Site site) return site.name;
            if (obj is Database database) return database.name;
            return obj.GetType().Name.ToLowerInvariant();
        }

        private static string Sanitize(string name)
        {
            if (string.IsNullOrEmpty(name))
                return "unnamed";
            char[] bad = System.IO.Path.GetInvalidFileNameChars().Concat(new[] { '\\', ':', '*', '?', '"', '<', '>', '|' }).ToArray();
            return new string(name.Select(c => bad.Contains(c) ? '_' : c).ToArray());
        }

        private static string CombinePath(string folder, string name)
        {
            return string.IsNullOrEmpty(folder) ? name : folder + "/" + name;
        }
    }
}
