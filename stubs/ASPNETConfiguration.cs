// Stand-in for the panel's ASP.NET configuration library: finds a framework version's
// machine.config and web.config (under the ASPNET_CONFIG_D setting of the stand-in host), reads
// the settings the panel manages from such a file and writes them back into the XmlDocument.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using psabackupcommon;

namespace ASPNETConfigure
{
    public class ASPNETConfiguration
    {
        // property name, element path below <configuration>, attribute
        private static readonly string[][] s_attributes =
        {
            new[] { "CustomErrorsMode", "system.web/customErrors", "mode" },
            new[] { "DefaultLanguage", "system.web/compilation", "defaultLanguage" },
            new[] { "DebugMode", "system.web/compilation", "debug" },
            new[] { "RequestEncoding", "system.web/globalization", "requestEncoding" },
            new[] { "ResponseEncoding", "system.web/globalization", "responseEncoding" },
            new[] { "FileEncoding", "system.web/globalization", "fileEncoding" },
            new[] { "Culture", "system.web/globalization", "culture" },
            new[] { "UICulture", "system.web/globalization", "uiCulture" },
            new[] { "TrustLevel", "location/system.web/trust", "level" },
            new[] { "LocationAllowOverride", "location", "allowOverride" },
            new[] { "AuthenticationMode", "system.web/authentication", "mode" },
            new[] { "SessionTimeout", "system.web/sessionState", "timeout" },
        };

        private readonly Dictionary<string, string> m_values = new Dictionary<string, string>();
        private readonly Dictionary<string, string> m_defaults = new Dictionary<string, string>();
        private XmlDocument m_doc;

        public Dictionary<string, string> ConnectionStrings { get; } = new Dictionary<string, string>();
        public Dictionary<string, string> CustomErrors { get; } = new Dictionary<string, string>();

        public string CustomErrorsMode { set { m_values["CustomErrorsMode"] = value; } }
        public string DefaultLanguage { set { m_values["DefaultLanguage"] = value; } }
        public bool DebugMode { set { m_values["DebugMode"] = value ? "true" : "false"; } }
        public string RequestEncoding { set { m_values["RequestEncoding"] = value; } }
        public string ResponseEncoding { set { m_values["ResponseEncoding"] = value; } }
        public string FileEncoding { set { m_values["FileEncoding"] = value; } }
        public string Culture { set { m_values["Culture"] = value; } }
        public string UICulture { set { m_values["UICulture"] = value; } }
        public string TrustLevel { set { m_values["TrustLevel"] = value; } }
        public bool LocationAllowOverride { set { m_values["LocationAllowOverride"] = value ? "true" : "false"; } }
        public string AuthenticationMode { set { m_values["AuthenticationMode"] = value; } }
        public int SessionTimeout { set { m_values["SessionTimeout"] = value.ToString(); } }

        /// <summary>The value to save: the one set or loaded, else the shipped default.</summary>
        private string get(string name)
        {
            m_values.TryGetValue(name, out string v);
            if (v == null) m_defaults.TryGetValue(name, out v);
            return v;
        }

        private static string configDir(Version version, bool is64Bit)
        {
            string root = HostSettings.Get("ASPNET_CONFIG_D");
            if (string.IsNullOrEmpty(root))
                throw new InvalidOperationException("The ASP.NET configuration folder (ASPNET_CONFIG_D) is not set");
            return Path.Combine(root, is64Bit ? "Framework64" : "Framework",
                                "v" + version.ToString(version.Build >= 0 ? 3 : 2), "Config");
        }

        public static string getMachineConfigFilePath(Version version, bool is64Bit)
        {
            return Path.Combine(configDir(version, is64Bit), "machine.config");
        }

        public static string getWebConfigFilePath(Version version, bool is64Bit)
        {
            return Path.Combine(configDir(version, is64Bit), "web.config");
        }

        /// <summary>Reads the shipped default file: its values stand in for any value set to null.</summary>
        public void loadDefault(string path)
        {
            var doc = new XmlDocument { XmlResolver = null };
            doc.Load(path);
            readAttributes(doc, m_defaults);
        }

        public void load(XmlDocument doc)
        {
            m_doc = doc ?? throw new ArgumentNullException("doc");
            readAttributes(doc, m_values);
            readMap(ConnectionStrings, "connectionStrings", "add", "name", "connectionString");
            readMap(CustomErrors, "system.web/customErrors", "error", "statusCode", "redirect");
        }

        private static void readAttributes(XmlDocument doc, Dictionary<string, string> values)
        {
            foreach (string[] a in s_attributes)
                values[a[0]] = find(doc, a[1], false)?.GetAttributeNode(a[2])?.Value;
        }

        /// <summary>Writes the properties back into the document given to load.</summary>
        public void save()
        {
            if (m_doc == null)
                throw new InvalidOperationException("No configuration is loaded");
            foreach (string[] a in s_attributes)
            {
                string v = get(a[0]);
                XmlElement e = find(m_doc, a[1], v != null);
                if (v != null) e.SetAttribute(a[2], v);
                else e?.RemoveAttribute(a[2]);
            }
            writeMap(ConnectionStrings, "connectionStrings", "add", "name", "connectionString");
            writeMap(CustomErrors, "system.web/customErrors", "error", "statusCode", "redirect");
        }

        private void readMap(Dictionary<string, string> map, string path, string itemName, string keyAttr, string valueAttr)
        {
            map.Clear();
            XmlElement parent = find(m_doc, path, false);
            if (parent == null) return;
            foreach (XmlNode n in parent.ChildNodes)
                if (n is XmlElement e && e.Name == itemName)
                    map[e.GetAttribute(keyAttr)] = e.GetAttribute(valueAttr);
        }

        /// <summary>The map is authoritative: entries are updated, added, and the others removed.</summary>
        private void writeMap(Dictionary<string, string> map, string path, string itemName, string keyAttr, string valueAttr)
        {
            XmlElement parent = find(m_doc, path, map.Count > 0);
            if (parent == null) return;
            var done = new HashSet<string>();
            foreach (XmlNode n in parent.ChildNodes.Cast<XmlNode>().ToList())
            {
                if (!(n is XmlElement e) || e.Name != itemName) continue;
                string key = e.GetAttribute(keyAttr);
                if (map.TryGetValue(key, out string value) && done.Add(key)) e.SetAttribute(valueAttr, value);
                else parent.RemoveChild(e);
            }
            foreach (KeyValuePair<string, string> kv in map)
            {
                if (done.Contains(kv.Key)) continue;
                XmlElement e = m_doc.CreateElement(itemName);
                e.SetAttribute(keyAttr, kv.Key);
                e.SetAttribute(valueAttr, kv.Value);
                parent.AppendChild(e);
            }
        }

        /// <summary>The element at path below the document element, created on the way when create.</summary>
        private static XmlElement find(XmlDocument doc, string path, bool create)
        {
            XmlElement cur = doc.DocumentElement;
            if (cur == null) return null;
            foreach (string name in path.Split('/'))
            {
                XmlElement next = null;
                foreach (XmlNode n in cur.ChildNodes)
                    if (n is XmlElement e && e.Name == name) { next = e; break; }
                if (next == null)
                {
                    if (!create) return null;
                    next = (XmlElement)cur.AppendChild(doc.CreateElement(name));
                }
                cur = next;
            }
            return cur;
        }
    }

}
