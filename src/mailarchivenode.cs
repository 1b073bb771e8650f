/*
 * Builds an XML tree under a dump/content document and can also zip referenced files and
 * directories into a temp file. Only the root node, made by the public constructor, owns the
 * document, environment and zipper. Children made by createNode hold just their element and reach
 * shared state through the parent chain. Without file caching, appendDir and appendFile only log.
 */
using System;
using System.Xml;
using PSA.mailmng;

namespace psadumpagent
{
    public class MailArchiveNode : PSA.mailmng.IArchiveNode
    {
        /// <summary>
        /// Entry name that RestoreNode looks up when reading the XML back from the archive.
        /// </summary>
        public const string XML_DATA = "-xml-";

        private XmlDocument m_xmlDoc = null;
        private XmlElement  m_xml = null;
        private DumpEnv m_env = null;
        private psabackupcommon.Zipper m_ziper = null;
        private MailArchiveNode m_parent = null;
        private string m_tempFileName = null;

        public MailArchiveNode(DumpEnv env, bool cacheFiles)
        {
            if (env == null) throw new ArgumentNullException("env");
            m_env = env;
            m_xmlDoc = new XmlDocument();
            m_xmlDoc.AppendChild(m_xmlDoc.CreateElement("dump"));
            m_xml = m_xmlDoc.CreateElement("content");
            m_xmlDoc.DocumentElement.AppendChild(m_xml);
            m_parent = null;

            if (cacheFiles)
            {
                m_tempFileName = CommonEnv.GetTempFileName("an-man-archive");
                m_ziper = new psabackupcommon.Zipper(m_tempFileName, false);
            }
        }

        /// <summary>
        /// Child constructor: it leaves the document, environment and zipper null, so the
        /// properties below delegate to the root.
        /// </summary>
        private MailArchiveNode(MailArchiveNode parent, String name)
        {
            if (parent == null) throw new ArgumentNullException("parent");
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("name");
            m_parent = parent;
            // The element comes from the root's document but stays detached until some node's
            // appendChild adopts it.
            m_xml = XmlDocument.CreateElement(name);
        }

        /// <summary>
        /// Recurses up the parent chain to the root, which returns its own document; DumpEnv and
        /// Zipper resolve the same way.
        /// </summary>
        public XmlDocument XmlDocument
        {
            get 
            { 
                if (m_parent != null) return m_parent.XmlDocument;
                return m_xmlDoc;
            }
        }

        private DumpEnv DumpEnv
        {
            get
            {
                if (m_parent != null) return m_parent.DumpEnv;
                return m_env;
            }
        }

        private psabackupcommon.Zipper Zipper
        {
            get
            {
                if (m_parent != null) return m_parent.Zipper;
                return m_ziper;
            }
        }

        private MailArchiveNode createChildArchiveNode(MailArchiveNode parent, string name)
        {
            return new MailArchiveNode(parent, name);
        }

        #region IArchiveNode Members

        public void setAttribute(string name, string val)
        {
            m_xml.SetAttribute(name, val);
        }

        /// <summary>
        /// Zipper is looked up through the parent chain on each call, so every child adds to the
        /// root's single archive.
        /// </summary>
        public void appendDir(string arcName, string dirName)
        {
            if (Zipper != null)
            {
                DumpEnv.addDebug(string.Format("ArchiveNode :zip addDir '{0}' at '{1}'", arcName, dirName));
                Zipper.AddDirContentToZip(arcName, dirName, null);
            }
            else
            {
                DumpEnv.addDebug(string.Format("ArchiveNode :addDir '{0}' at '{1}'", arcName, dirName));
            }
        }

        public void appendDir(string arcName, string dirName, string[] ignoreDirs)
        {
            if (Zipper != null)
            {
                DumpEnv.addDebug(string.Format("ArchiveNode:zip addDir '{0}' at '{1}'", arcName, dirName));
                Zipper.AddDirContentToZip(arcName, dirName, ignoreDirs);
            }
            else
            {
                DumpEnv.addDebug(string.Format("ArchiveNode: addDir '{0}' at '{1}'", arcName, dirName));
            }
        }

        public void appendFile(string arcName, string fileName)
        {
            if (Zipper != null)
            {
                DumpEnv.addDebug(string.Format("ArchiveNode:zip addFile '{0}' at '{1}'", arcName, fileName));
                Zipper.AddFileToZip(arcName, fileName);
            }
            else
            {
                DumpEnv.addDebug(string.Format("ArchiveNode addFile '{0}' at '{1}'", arcName, fileName));
            }
        }

        /// <summary>
        /// The cast throws InvalidCastException for any other IArchiveNode implementation, and
        /// XmlNode.AppendChild rejects an element created by a different root's document.
        /// </summary>
        public void appendChild(PSA.mailmng.IArchiveNode node)
        {
            m_xml.AppendChild(((MailArchiveNode)node).m_xml);
        }

        /// <summary>
        /// Returns a detached child; pass it to appendChild, on this node or another, to place its
        /// element in the tree.
        /// </summary>
        public PSA.mailmng.IArchiveNode createNode(string name)
        {
            return createChildArchiveNode(this, name);
        }

        #endregion
    }
}
