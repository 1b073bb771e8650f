/*
 * Collects mailbox accounts and passes them, as an XML accounts string, to the external mail
 * backup and restore starter. MailContentCommon keeps the MailName list, groups it by domain into
 * Domain and Account elements, and resolves real domain names through the mailmng utility.
 * Subclasses supply the attributes of each Domain element. MailContentRestorer gathers accounts
 * and dump files; Run starts a background thread that drives PSAMailBackupRestoreStarter and
 * signals when it ends, which WaitFor waits on. TaskProgressProxy feeds the starter's progress and
 * messages back into the environment's log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using psabackupcommon.Logger;

namespace psadumpagent
{

public abstract class MailContentCommon
{

   /// <summary>
   /// Identity is the domain plus the user name. The password is carried but not compared, so two
   /// entries that differ only in password are equal, and List.Contains treats the second as a
   /// duplicate.
   /// </summary>
   public class MailName
   {
      private string m_userName;
      private string m_domainName;
      private string m_password;

      /// <summary>
      /// A null domain or user name throws ArgumentNullException; the password may be null.
      /// </summary>
      public MailName ( string domainName
                      , string userName
                      , string password 
                      )
      {
         if (domainName == null)
         {
            throw new ArgumentNullException("domainName");
         }
         if (userName == null)
         {
            throw new ArgumentNullException("userName");
         }
         m_domainName = domainName;
         m_userName = userName;
         m_password = password;
      }

      /// <summary>
      /// Delegates to Equals(MailName), and Equals(object) comes back here after its type check, so
      /// both paths compare the same two fields.
      /// </summary>
      public static bool operator == ( MailName mail1
                                     , MailName mail2
                                     )
      {
         return mail1.Equals(mail2);
      }

      public static bool operator != ( MailName mail1
                                     , MailName mail2
                                     )
      {
         return !(mail1 == mail2);
      }

      public string UserName { get { return m_userName; } }
      public string DomainName { get { return m_domainName; } }
      public string Password { get { return m_password; } }

      public bool Equals(MailName mail)
      {
         return (m_domainName == mail.m_domainName) && (m_userName == mail.m_userName);
      }

      public override bool Equals(object obj)
      {
         if (!(obj is MailName))
         {
            return false;
         }
         return this == (MailName)obj;
      }

      public override int GetHashCode()
      {
         return m_domainName.GetHashCode() + m_domainName.GetHashCode();
      }

      public override string ToString()
      {
         return string.Format("{0}@{1}", UserName, DomainName);
      }
   }


   /// <summary>
   /// m_mailNames is filled by subclasses. m_domains keeps domains in first-seen order, and
   /// m_domainMails maps each domain to its accounts; GatherDomainsInfo rebuilds both.
   /// </summary>
   protected List<MailName> m_mailNames = new List<MailName>();
   private List<string> m_domains = new List<string>();
   private Dictionary<string, List<MailName> > m_domainMails = new Dictionary<string,List<MailName>>();

   protected CommonEnv m_env;

   private string m_logDir;
   private string m_nativeServerName;


   /// <summary>
   /// Sets the starter's static WorkDirectory to "BackupUtils", which affects the whole process and
   /// not only this instance.
   /// </summary>
   protected MailContentCommon(string logDir, CommonEnv env)
   {
      PSAMailBackupRestoreStarter.WorkDirectory = "BackupUtils";
      m_logDir = logDir;
      m_env = env;
   }


   protected string LogDir { get { return m_logDir; } }


   /// <summary>
   /// The product name is fetched from mailmng once and cached. If it contains "Mail Enable", the
   /// given name is returned unchanged. Otherwise mailmng is asked for the real domain name, and
   /// the first line of its output is used.
   /// </summary>
   protected string GetRealDomainName(string domainName)
   {
      if (m_nativeServerName == null)
      {
         m_nativeServerName = m_env.execUtil("mailmng", "--get-product-name")[0];
      }
      if (m_nativeServerName.IndexOf("Mail Enable") > -1)
      {
         return domainName;
      }
      return m_env.execUtil("mailmng", 
                             string.Format("--get-domain-real-name --domain-name={0}", 
                                           domainName)
                           )[0];
   }

   protected abstract void WriteDomainElementAttributes(string domainName, XmlWriter writer);


   /// <summary>
   /// Groups the mail names by domain anew on every call, so the accounts string can be built
   /// more than once.
   /// </summary>
   private void GatherDomainsInfo()
   {
      m_domains.Clear();
      m_domainMails.Clear();
      // For example, mails a@x, b@y and c@x give m_domains [x, y], with x mapped to [a, c] and y
      // to [b].
      foreach (MailName mail in m_mailNames)
      {
         if (!m_domains.Contains(mail.DomainName))
         {
            m_domains.Add(mail.DomainName);
         }
         if (!m_domainMails.ContainsKey(mail.DomainName))
         {
            m_domainMails[mail.DomainName] = new List<MailName>();
         }
         m_domainMails[mail.DomainName].Add(mail);
      }
   }


   protected string GetAccountsStr()
   {
      return GetAccountsStr(true);
   }


   protected string GetAccountsStrWithMaskedPasswords()
   {
      return GetAccountsStr(false);
   }

   /// <summary>
   /// Builds the account list as ASCII XML (other characters as character references): one Domain
   /// element per domain, in the order first seen, with one Account per mailbox. When
   /// includePasswords is false, each password is replaced by five asterisks.
   /// </summary>
   private string GetAccountsStr(bool includePasswords)
   {
      GatherDomainsInfo();
      using (MemoryStream stream = new MemoryStream())
      {
         XmlWriter writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = Encoding.ASCII, OmitXmlDeclaration = true });
         writer.WriteStartElement("Accounts");
         foreach (string domain in m_domains)
         {
            writer.WriteStartElement("Domain");
            WriteDomainElementAttributes(domain, writer);
            foreach (MailName mail in m_domainMails[domain])
            {
               writer.WriteStartElement("Account");
               writer.WriteAttributeString("Name", mail.UserName);
               writer.WriteAttributeString("Pwd", includePasswords ? mail.Password : "*****");
               writer.WriteEndElement();
            }
            writer.WriteEndElement();
         }
         writer.WriteEndElement();
         writer.Flush();
         writer.Close();
         // The bytes are read only after Close, so everything the writer buffered is in the
         // stream. The ASCII decoding loses nothing because the writer escaped all other
         // characters.
         return Encoding.ASCII.GetString(stream.ToArray());
      }
   }

   public virtual void Clean()
   {
   }

   /// <summary>
   /// Adapts the starter's progress interfaces to CommonEnv logging. The public constructor makes
   /// an unnamed root proxy. startTask returns a named child that logs "Start" when created and
   /// "End" on Dispose. Dispose clears the name, so disposing twice logs "End" only once.
   /// </summary>
   protected class TaskProgressProxy : ITaskProgress, ITask
   {
      private string m_taskName;
      private CommonEnv m_env;

      public TaskProgressProxy(CommonEnv env)
      {
         m_env = env;
      }

      protected TaskProgressProxy(CommonEnv env, string taskName)
      {
         m_taskName = taskName;
         m_env = env;
         m_env.addDebug(string.Format("Start {0}", m_taskName));
      }

      public void addLog(string name)
      {
         m_env.addDebug(name);
      }

      public ITask startTask(string name)
      {
         return new TaskProgressProxy(m_env, name);
      }

      /// <summary>
      /// Errors reach the environment as an InformationalException through onError, and warnings
      /// through addWarning. Details are ignored in both cases, and the message is shortened by
      /// PrepareMsg.
      /// </summary>
      public void showError(string message, string details)
      {
         message = PrepareMsg(message);
         m_env.onError(new InformationalException(message));
      }

      public void showWarning(string message, string details)
      {
         m_env.addWarning(PrepareMsg(message));
      }

      public void Dispose()
      {
         if (m_taskName != null)
         {
            m_env.addDebug(string.Format("End {0}", m_taskName));
         }
         m_taskName = null;
      }

      /// <summary>
      /// Splits the message on CR and LF and drops empty lines. Longer messages keep the first 11
      /// lines plus a "... (truncated)" line, all joined with \n. For example, 15 lines become 11
      /// lines and the marker.
      /// </summary>
      private const int MAX_LEN = 11;
      private string PrepareMsg(string message)
      {
         var list = message.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();

         if (list.Count > MAX_LEN)
         {
            list = list.GetRange(0, MAX_LEN);
            list.Add("... (truncated)");
         }

         return string.Join("\n", list);
      }
   }
}


sealed class MailContentRestorer : MailContentCommon
{
   /// <summary>
   /// Signals that the restore is over. It is set when there are no accounts, when the thread fails
   /// to start, and when WorkingTask ends.
   /// </summary>
   private System.Threading.AutoResetEvent m_waitObject = new System.Threading.AutoResetEvent(false);
   /// <summary>
   /// Keyed by dump path, so the starter receives the files in sorted path order; adding the same
   /// path twice throws.
   /// </summary>
   private SortedDictionary<string, string> m_dumpFiles = new SortedDictionary<string, string>();

   /// <summary>
   /// True from the moment the worker thread starts until WorkingTask ends. WaitFor only blocks
   /// while it is set.
   /// </summary>
   private bool m_runned;

   public MailContentRestorer(string logDir, RestoreEnv env) : base(logDir, env)
   {
   }

   protected override void WriteDomainElementAttributes(string domainName, XmlWriter writer)
   {
      writer.WriteAttributeString("Name", domainName);
   }
   
   /// <summary>
   /// Duplicate domain and user pairs are ignored, so the first password given for an account is
   /// the one kept.
   /// </summary>
   public void AddMailNameRestoreInfo(string domainName, string mailName, string password)
   {
      m_env.addDebug(string.Format("AddMailNameRestoreInfo: {0}, {1}", domainName, mailName));
      MailName mail = new MailName(domainName, mailName, password);
      if (!m_mailNames.Contains(mail))
      {
         m_mailNames.Add(mail);
      }
   }

   public void AddDumpFile(string dumpFile,
                           string includesPath = null)
   {
      m_dumpFiles.Add(dumpFile, includesPath);
   }

   /// <summary>
   /// With no accounts, it sets the wait event and returns without starting a thread. Otherwise it
   /// resets the event and starts a background thread. It returns only after the thread has set
   /// m_runned, so a WaitFor right after Run really waits. If starting fails, the event is set and
   /// the exception rethrown.
   /// </summary>
   public void Run()
   {
      if (m_mailNames.Count == 0)
      {
         m_env.addDebug("There is no mail names that need to be restored.");
         m_waitObject.Set();
         return;
      }
      try
      {
         m_waitObject.Reset();
         System.Threading.ManualResetEvent started = new System.Threading.ManualResetEvent(false);
         System.Threading.Thread thread = new System.Threading.Thread(delegate()
                                                                         {
                                                                            m_runned = true;
                                                                            started.Set();
                                                                            WorkingTask();
                                                                         });
         thread.IsBackground = true;
         thread.Start();
         started.WaitOne();
         started.Close();
      }
      catch (Exception)
      {
         m_waitObject.Set();
         throw;
      }
   }

   /// <summary>
   /// Returns at once if the worker has already finished or was never started, because the event is
   /// already set in those cases.
   /// </summary>
   public void WaitFor()
   {
      if (m_runned)
      {
         m_waitObject.WaitOne();
      }
   }

   private void riseOnError(Exception ex)
   {
      m_env.addWarning("Mail content restore failed with error", ex.Message);
   }

   private void PSAMailBackupRestoreStarter_OnReadingStreamError(Exception ex)
   {
      riseOnError(ex);
   }

   /// <summary>
   /// Builds both account strings, using the masked one only for the debug log. It subscribes to
   /// stream-reading errors for the length of the run. Errors from the starter, and any exception,
   /// become warnings rather than failures. The inner finally unsubscribes and signals the wait
   /// event, and the outer finally clears m_runned after that.
   /// </summary>
   private void WorkingTask()
   {
      try
      {
         try
         {
            string   accounts = GetAccountsStr(),
                     accountsWithMaskedPasswords = GetAccountsStrWithMaskedPasswords();

            m_env.addDebug(string.Format("Mail content restore started. Dumps: {0}, Log directory: {1}. Account info: {2}",
                                          string.Join(" ", m_dumpFiles.Keys),
                                          LogDir,
                                          accountsWithMaskedPasswords));
            PSAMailBackupRestoreStarter.OnReadingStreamError += PSAMailBackupRestoreStarter_OnReadingStreamError;

            PSAMailBackupRestoreStarter.StartMailContentRestore("Mail content restoring",
                                                                 accounts,
                                                                 LogDir,
                                                                 m_dumpFiles,
                                                                 false
                                                               );
            // Blocks until the starter ends, and routes its progress and messages through a root
            // proxy.
            PSAMailBackupRestoreStarter.WaitForTerminate(new TaskProgressProxy(m_env));
            m_env.addDebug("Mail content restore finished");
         }
         catch (Exception ex)
         {
            riseOnError(ex);
         }
         finally
         {
            PSAMailBackupRestoreStarter.OnReadingStreamError -= PSAMailBackupRestoreStarter_OnReadingStreamError;
            m_waitObject.Set();
         }
      }
      finally
      {
         m_runned = false;
      }
   }

   public override void Clean()
   {
      m_env.addDebug("Mail content restore cleanup");
   }

}


}
