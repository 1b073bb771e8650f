/*
 * Reads a dump archive back for restore. The root node unpacks a Cid into a temp zip, loads the
 * XML entry and exposes its root element, while children wrap sub-elements found by name.
 * Document, environment, Cid and zip live only on the root, and children reach them through the
 * parent chain. Each node keeps a single child cursor, so getFirstChild must come before
 * getNextChild, and only one name can be walked at a time. Close on the root releases the zip and
 * deletes the temp file.
 */
using System;
using System.Xml;
using psabackupcommon;
using System.Collections;

namespace psadumpagent
{
    public class RestoreNode : PSA.mailmng.IRestoreNode
    {
        private XmlDocument     m_xmlDoc =     null;
        private XmlElement      m_xml =        null;
        private RestoreEnv      m_env =        null;
        private int             m_childIndex = 0;
        private string          m_childName = null;
        private Zipper          m_unzipper =   null;
        private RestoreNode     m_parent =     null;
        private psadumpschema.Cid m_cid =      null;
        private string          m_tempFileName = null;

        public RestoreNode(psadumpschema.Cid cid, RestoreEnv env)
        {
            if (cid == null) throw new ArgumentNullException("cid");
            if (env == null) throw new ArgumentNullException("env");
            m_env = env;
            m_cid = cid;
            // The temp name is set before anything can fail, so the catch block's Close can delete
            // the file if unpacking or opening fails.
            m_tempFileName = CommonEnv.GetTempFileName("rn-cid");
            try
            {
                Env.UnpackCidToFile(cid, m_tempFileName);
                m_unzipper = new Zipper(m_tempFileName, true);
                // An archive without the XML entry cannot be walked, so construction fails rather than
                // leaving a node with no element; the zip and the temp file are released first.
                if (m_unzipper.locateFile(MailArchiveNode.XML_DATA))
                {
                    m_xmlDoc = m_unzipper.readXml(MailArchiveNode.XML_DATA);
                    m_xml = m_xmlDoc.DocumentElement;
                }
                else
                {
                    throw new InvalidOperationException("Cannot locate xml entry in archive file!");
                }
            }
            catch
            {
                // Releases whatever was opened before rethrowing the original exception.
                Close();
                throw;
            }
        }

        /// <summary>
        /// Child constructor: only the parent and element are set, so other state is fetched from
        /// the root and Close does nothing on a child.
        /// </summary>
        private RestoreNode(RestoreNode parent, XmlElement xml)
        {
            m_parent = parent;
            m_xml = xml;
        }

        /// <summary>
        /// Each of these properties walks up through m_parent to the root, which returns its own
        /// field.
        /// </summary>
        protected XmlDocument XmlDocument
        {
            get 
            { 
                if (m_parent != null) return m_parent.XmlDocument;
                return m_xmlDoc;
            }
        }

        private RestoreEnv Env
        {
            get
            {
                if (m_parent != null) return m_parent.Env;
                return m_env;
            }
        }

        public psadumpschema.Cid Cid
        {
            get
            {
                if (m_parent != null) return m_parent.Cid;
                return m_cid;
            }
        }

        private Zipper Unzipper
        {
            get
            {
                if (m_parent != null) return m_parent.Unzipper;
                return m_unzipper;
            }
        }

        #region IRestoreNode Members

        public void extractDir(string arcName, string toDir)
        {
            Env.addDebug(string.Format("RestoreNode: extract dir '{0}' to '{1}'", arcName, toDir));
            string[] files = Unzipper.ExtractDir(arcName, toDir);
            Env.addDebug(string.Format("RestoreNode: extracted '{0}' files", files.Length), string.Join("\n", files));
        }

        /// <summary>
        /// Does the same as the two-argument overload and also appends the extracted file names to
        /// the caller's list when one is given.
        /// </summary>
        public void extractDir(string arcName, string toDir, ArrayList extracted)
        {
            Env.addDebug(string.Format("RestoreNode: extract dir '{0}' to '{1}'", arcName, toDir));
            string[] files = Unzipper.ExtractDir(arcName, toDir);
            Env.addDebug(string.Format("RestoreNode: extracted '{0}' files", files.Length), string.Join("\n", files));
            if (extracted != null) extracted.AddRange(files);
        }

        public void extractFile(string arcName, string toFile)
        {
            Env.addDebug(string.Format("RestoreNode: extract file '{0}' to '{1}'", arcName, toFile));
            Unzipper.ExtractToFile(arcName, toFile);
        }

        /// <summary>
        /// Stores the name and resets the cursor; the scan skips text, comments and other
        /// non-element nodes. Example: for children a, b, a and name "a", this returns index 0,
        /// getNextChild skips b and returns index 2, and the next call reaches 3 and returns null.
        /// </summary>
        public PSA.mailmng.IRestoreNode getFirstChild(string name)
        {
            m_childName = name;
            if (m_xml != null)
            {
                m_childIndex = 0;
                while (m_childIndex < m_xml.ChildNodes.Count)
                {
                    XmlNode n = m_xml.ChildNodes.Item(m_childIndex);
                    if ((n.NodeType == XmlNodeType.Element) && (n.Name == m_childName))
                    {
                        return new RestoreNode(this, (XmlElement)n);
                    }
                    m_childIndex++;
                }
            }
            return null;
        }

        /// <summary>
        /// Steps past the last match before scanning and reuses the name from getFirstChild;
        /// calling getFirstChild again on this node, even with another name, resets that shared
        /// cursor.
        /// </summary>
        public PSA.mailmng.IRestoreNode getNextChild()
        {
            if (m_xml != null)
            {
                m_childIndex++;
                while (m_childIndex < m_xml.ChildNodes.Count)
                {
                    XmlNode n = m_xml.ChildNodes.Item(m_childIndex);
                    if ((n.NodeType == XmlNodeType.Element) && (n.Name == m_childName))
                    {
                        return new RestoreNode(this, (XmlElement)n);
                    }
                    m_childIndex++;
                }
            }
            return null;
        }

        public string getAttribute(string name)
        {
            if (m_xml != null)
            {
                // XmlElement.GetAttribute returns an empty string, not null, when the attribute is
                // missing.
                return m_xml.GetAttribute(name);
            }
            return null;
        }

        /** Call when restore is finished to close the zip files. */
        public virtual void Close()
        {
            if (m_unzipper != null)
            {
                m_unzipper.Close();
            }
            // The fields are cleared after release, so a second Close, such as one after the
            // constructor's catch, finds nothing left to do.
            m_unzipper = null;

            if (m_tempFileName != null)
            {
                FileUtils.TryDeleteFile(m_tempFileName);
                m_tempFileName = null;
            }
        }

        #endregion
    }
}
