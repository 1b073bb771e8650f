/*
 * Holds the environment of a dump run and reports its outcome. DumpEnv is built from DumpParams
 * and sets up log writers and a connected RepositoryHelper once, at construction. It then routes
 * log calls to the static Logger and pack and store calls to the repository. DumpStatus moves the
 * errors, warnings and infos registered with Logger into per-object DumpStatusErrors records kept
 * in static state. writeExecuteResult turns those records into an overall status string and an XML
 * result file. The exception classes mark kinds of failure, and InformationalException is flagged
 * specially in that file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;
using PsaFactory;
using psabackupcommon;
using psabackupcommon.Logger;
using ExecResult = psabackupcommon.ExecUtils.ExecResult;
using psadumpschema;
using psadumpschema.Types;


namespace psadumpagent
{
public class DumpEnv : CommonEnv, IDisposable
{

   /// <summary>
   /// Set once in init and exposed to the base class through CommonParameters.
   /// </summary>
   protected DumpParams m_params;
   /// <summary>
   /// Created and connected in connectToRepository; every AddToRepository, AddFile and discovery
   /// call goes through it.
   /// </summary>
   private RepositoryHelper m_repository;

   public DumpParams      Params { get { return m_params; } }
   public PsaStructure    PsaStructure { get; set; }
   public RepositoryHelper Repository { get { return m_repository; } }
   /// <summary>
   /// Created with the environment, so each DumpEnv has its own statistics.
   /// </summary>
   public DumpStatistics  Statistics { get; } = new DumpStatistics();

   internal override CommonParameters CommonParameters
   {
      get
      {
         return m_params;
      }
   }


   /// <summary>
   /// Construction can throw ArgumentNullException for null parameters, or BUFatalException when no
   /// repository location is known.
   /// </summary>
   public DumpEnv(DumpParams _params)
   {
      init(_params);
   }


   /// <summary>
   /// Virtual and called from the constructor. Log writers are added before the repository is
   /// created, so they are in place while it connects. A null parameter set throws before any field
   /// is assigned.
   /// </summary>
   protected virtual void init(DumpParams _params)
   {
      if (_params == null)
      {
         throw new ArgumentNullException("_params");
      }
      m_params = _params;

      initLoggers();
      connectToRepository();
   }


   /// <summary>
   /// Chooses the repository location in this order: RepositoryHelper.DefaultDumpDirectory if it is
   /// non-empty, otherwise the session path. With neither, the run stops with a BUFatalException.
   /// Compression and split size are copied from the parameters only after a successful Connect.
   /// </summary>
   private void connectToRepository()
   {
      m_repository = new RepositoryHelper(this);
      if (!string.IsNullOrEmpty(RepositoryHelper.DefaultDumpDirectory))
      {
         m_repository.Connect(RepositoryHelper.DefaultDumpDirectory, null, null);
      }
      else if (!string.IsNullOrEmpty(m_params.m_sessionPath))
      {
         m_repository.Connect(m_params.m_sessionPath, null, null);
      }
      else
      {
         throw new BUFatalException("Cannot make dump. The repository address is unknown.");
      }
      m_repository.DoNotCompress = m_params.m_donnotCompress;
      m_repository.SplitSize = m_params.m_splitSize;
   }


   /// <summary>
   /// A negative verbosity adds no writer at all. With an existing session directory, entries go to
   /// psadump.log inside it, and also to the file named by the CUSTOM_LOG environment variable when
   /// that is set. If the session path is null or the directory is missing, entries go to the
   /// console instead. Each writer applies the same verbosity thresholds.
   /// </summary>
   private void initLoggers()
   {
      if (m_params.m_verboseLevel >= 0)
      {
         if ((m_params.m_sessionPath != null) &&
            Directory.Exists(m_params.m_sessionPath))
         {
            Logger.AddLogWriter(new FileLogWriter("file", getPsaDumpLogPath(), m_params.m_verboseLevel));
            string customLogEnvVar = Environment.GetEnvironmentVariable("CUSTOM_LOG");
            if (customLogEnvVar != null)
            {
               Logger.AddLogWriter(new CustomFileLogWriter("custom", customLogEnvVar, m_params.m_verboseLevel));
            }
         }
         else
         {
            Logger.AddLogWriter(new ConsoleLogWriter("console", m_params.m_verboseLevel));
         }
      }
   }


   /// <summary>
   /// Maps each CommonEnv log type onto the Logger method of the same name. Any type not listed is
   /// logged as debug.
   /// </summary>
   override protected void addLog(LogType logType, string message, string details)
   {
      switch (logType)
      {
         case LogType.ERROR:
            Logger.Error(message, details);
            break;
         case LogType.WARNING:
            Logger.Warning(message, details);
            break;
         case LogType.INFO:
            Logger.Info(message, details);
            break;
         case LogType.DEBUG:
            Logger.Debug(message, details);
            break;
         case LogType.TRACE:
            Logger.Trace(message, details);
            break;
         default:
            Logger.Debug(message, details);
            break;
      }
   }


   /// <summary>
   /// Writes one message element with the severity, the exception's type name as code, a
   /// description, and a resolution when ex.Data holds one. The inner exception is written
   /// recursively before the closing tag, so a chain nests. For example, A wrapping B gives a
   /// message for A that contains a message for B, both with the same severity.
   /// </summary>
   private static void writeMessage(XmlTextWriter xml, Exception ex, string svr)
   {
      xml.WriteStartElement("message");
      xml.WriteAttributeString("severity", svr);
      // Для отдачи управления на клиент для показа сообщений об информации
      // id="" ставится для исключений класса InformationalException и его наследников
      if (ex is InformationalException)
      {
         xml.WriteAttributeString("id", string.Empty);
      }
      xml.WriteAttributeString("code", ex.GetType().Name);

      xml.WriteStartElement("description");
      xml.WriteString(ex.Message);
      xml.WriteEndElement();
      if ((ex.Data != null) && ex.Data.Contains("resolution"))
      {
         xml.WriteStartElement("resolution");
         xml.WriteString((string)ex.Data["resolution"]);
         xml.WriteEndElement();
      }

      ex = ex.InnerException;

      if (ex != null)
      {
         writeMessage(xml, ex, svr);
      }
      xml.WriteEndElement();
   }


   /// <summary>
   /// The status is the highest status among the registered records, lowercased: success, info,
   /// warning or error. It becomes "error" when failed is true, and "warning" is renamed
   /// "warnings". For example, one warning and no errors gives "warnings". The XML file is written
   /// only when a session path is given. Any exception goes to Logger.IgnoreError, and the status
   /// computed so far is still returned.
   /// </summary>
   public static string writeExecuteResult(string sessionPath, bool failed, string resultFilename)
   {
      // Returned unchanged if GetRegistredErrors throws before a status is computed.
      string status = DumpStatusErrors.StatusCode.Success.ToString().ToLower();
      try
      {
         // This call also moves the events currently registered with Logger into a record named
         // "server" before the snapshot is taken.
         IList<DumpStatusErrors> dumpStatuses = DumpStatus.GetRegistredErrors();
         status = DumpStatusErrors.GetMaxStatus(dumpStatuses).ToString().ToLower();
         if (failed)
         {
            status = "error";
         }
         if (status.Equals("warning"))
         {
            status = "warnings";
         }
         if (!string.IsNullOrEmpty(sessionPath))
         {
            using (StreamWriter sw = new StreamWriter(System.IO.Path.Combine(sessionPath, resultFilename)))
            {
               // The writer is flushed explicitly at the end so that its output reaches the
               // StreamWriter before the using block closes the file.
               XmlTextWriter xmlWriter = new XmlTextWriter(sw);
               xmlWriter.Formatting = Formatting.Indented;
               xmlWriter.WriteStartDocument();
               xmlWriter.WriteStartElement("execution-result");
               xmlWriter.WriteAttributeString("status", status);
               // Read from DumpStatus's static flags, so they reflect the whole process rather
               // than this environment.
               xmlWriter.WriteAttributeString("local-dump-created", DumpStatus.LocalDumpCreated ? "true" : "false");
               xmlWriter.WriteAttributeString("export-dump-created", DumpStatus.ExportDumpCreated ? "true" : "false");

               foreach (DumpStatusErrors _dumpStatus in dumpStatuses)
               {
                  // Records with no events are left out of the file, though GetMaxStatus has
                  // already counted them.
                  if (_dumpStatus.hasEvents)
                  {
                     xmlWriter.WriteStartElement("object");
                     xmlWriter.WriteAttributeString("name", _dumpStatus.objectName);
                     xmlWriter.WriteAttributeString("type", _dumpStatus.objectType);
                     // Within each object, errors come first, then warnings, then infos, each in
                     // the order it was collected.
                     _dumpStatus.errors.ForEach(e => writeMessage(xmlWriter, e, "error"));
                     _dumpStatus.warnings.ForEach(e => writeMessage(xmlWriter, e, "warning"));
                     _dumpStatus.infos.ForEach(e => writeMessage(xmlWriter, e, "info"));
                     xmlWriter.WriteEndElement();
                  }
               }
               xmlWriter.WriteEndElement();
               xmlWriter.WriteEndDocument();
               xmlWriter.Flush();
            }
         }
      }
      catch (Exception ex)
      {
         Logger.IgnoreError(ex);
      }
      return status;
   }

   public string GetMysqlDumpBinaryPath()
   {
      // Joins the MYSQL_BIN_D configuration value with "mysqldump"; no file extension is added.
      return System.IO.Path.Combine(getConfigParam("MYSQL_BIN_D"), "mysqldump");
   }

   /// <summary>
   /// Packs a folder or a single file, limited by include and exclude patterns, into the
   /// repository under sourcePath. The user and password of the Windows account that reads the
   /// content are not used: the files are read as the agent's own user.
   /// </summary>
   public Cid AddToRepository(CidType cidType, string dir, string sourcePath, string fileName,
      string[] include, string[] exclude, string user, string password)
   {
      // The debug details list the patterns joined by commas, and a null array is shown as empty.
      addDebug(string.Format("AddToRepository: {0} '{1}' to '{2}/{3}'", cidType, dir, sourcePath, fileName),
         string.Format("include: {0}; exclude: {1}", include == null ? "" : string.Join(",", include),
            exclude == null ? "" : string.Join(",", exclude)));
      // A null listing file tells Pack to select files by the include and exclude patterns.
      return m_repository.Pack(cidType, dir, sourcePath, fileName, include, exclude, null);
   }


   /// <summary>
   /// Packs only the files named in listingFile (paths relative to dir).
   /// </summary>
   public Cid AddToRepository(CidType cidType, string dir, string sourcePath, string fileName,
      string listingFile, string user, string password)
   {
      addDebug(string.Format("AddToRepository: {0} '{1}' to '{2}/{3}'", cidType, dir, sourcePath, fileName),
         "listing: " + listingFile);
      // Null include and exclude patterns, so only the listing file decides which files are
      // packed.
      return m_repository.Pack(cidType, dir, sourcePath, fileName, null, null, listingFile);
   }


   /// <summary>
   /// Packs the files of listingFilePath that changed since lastIndexPath, writes the current
   /// index to outIndexFilePath and adds the earlier increments still needed to dependencies.
   /// </summary>
   public Cid AddToRepositoryIncrementally(CidType cidType, string listingFilePath, string lastIndexPath,
      string lastIncrementFile, string directoryToBackup, string sourcePath, string fileName,
      string outIndexFilePath, SortedSet<string> dependencies, string user, string password)
   {
      addDebug(string.Format("AddToRepositoryIncrementally: {0} '{1}' to '{2}/{3}'", cidType, directoryToBackup, sourcePath, fileName),
         string.Format("listing: {0}; last index: {1}; last increment: {2}", listingFilePath, lastIndexPath, lastIncrementFile));
      return m_repository.PackIncrementally(cidType, listingFilePath, lastIndexPath, lastIncrementFile,
         directoryToBackup, sourcePath, fileName, outIndexFilePath, dependencies);
   }


   /// <summary>
   /// Stores a file as it is. This repository has no separate export step, so this and
   /// AddFileToRepositoryWithoutExport store the same way.
   /// </summary>
   public void AddFileToRepository(string path, string objectPath, string fileName)
   {
      addDebug(string.Format("AddFileToRepository: '{0}' to '{1}/{2}'", path, objectPath, fileName));
      m_repository.Repository.PutFile(path, objectPath, fileName);
   }


   public void AddFileToRepositoryWithoutExport(string file, string objectPath, string name)
   {
      addDebug(string.Format("AddFileToRepositoryWithoutExport: '{0}' to '{1}/{2}'", file, objectPath, name));
      m_repository.Repository.PutFile(file, objectPath, name);
   }


   /// <summary>
   /// Records a written dump XML (its size including children and its owner) so the panel can
   /// discover the backup.
   /// </summary>
   public void AddDiscoveryToRepository(string objectPath, string xmlName, long size, string objId,
      string childGuid, string ownerGuid, string ownerType, bool isMain)
   {
      addDebug(string.Format("AddDiscoveryToRepository: '{0}/{1}' size {2}, object '{3}' ({4}), owner '{5}' ({6}){7}",
         objectPath, xmlName, size, objId, childGuid, ownerGuid, ownerType, isMain ? ", main" : ""));
      m_repository.Repository.AddDiscovery(objectPath, xmlName, size, objId, childGuid, ownerGuid, ownerType, isMain);
   }


   /// <summary>
   /// A null indexData logs 0 content indexes and passes null to AddDumpIndex.
   /// </summary>
   public void CreateDumpIndex(string objectPath, string xmlName, FileNameStructureCreator.IndexData indexData)
   {
      addDebug(string.Format("CreateDumpIndex: '{0}/{1}', {2} content indexes", objectPath, xmlName,
         indexData == null ? 0 : indexData.pathName.Count));
      m_repository.Repository.AddDumpIndex(objectPath, xmlName, indexData == null ? null : indexData.pathName);
   }

   private string getPsaDumpLogPath()
   {
      // Only reached when m_sessionPath is set and the directory exists, because initLoggers
      // checks both first.
      return System.IO.Path.Combine(m_params.m_sessionPath, "psadump.log");
   }

}


/// <summary>
/// The events collected for one named object, kept by severity. Lists are created in advance for
/// Error, Warning and Info, so the errors, warnings and infos properties never hit a missing key.
/// Success has no list.
/// </summary>
public class DumpStatusErrors
{

   /// <summary>
   /// The numeric values order the severities, so a &lt; comparison picks the more severe of two
   /// codes.
   /// </summary>
   public enum StatusCode : byte
   {
      Success = 0,
      Info  = 10,
      Warning = 20,
      Error = 30
   }

   public List<Exception> errors { get { return m_events[StatusCode.Error]; } }
   public List<Exception> warnings { get { return m_events[StatusCode.Warning]; } }
   public List<Exception> infos { get { return m_events[StatusCode.Info]; } }
   /// <summary>
   /// True when at least one of the three lists holds an exception.
   /// </summary>
   public bool hasEvents
   { 
      get
      {
         foreach (List<Exception> dumpStatusList in m_events.Values)
            if (dumpStatusList.Count > 0) return true;
         return false;
      }
   }

   private Dictionary<StatusCode, List<Exception>> m_events = new Dictionary<StatusCode, List<Exception>>
                                                                 {
                                                                    { StatusCode.Error, new List<Exception>() },
                                                                    { StatusCode.Warning, new List<Exception>() },
                                                                    { StatusCode.Info, new List<Exception>() }
                                                                 };
   /// <summary>
   /// Walks the enum values in ascending order and keeps the last one that has events. For example,
   /// one info and one error give Error. Success has no key, so it is skipped and remains the
   /// default.
   /// </summary>
   private StatusCode Status
   {
      get
      {
         StatusCode result = StatusCode.Success;
         foreach (StatusCode currentStatus in Enum.GetValues(typeof(StatusCode)))
         {
            if ((result < currentStatus) && m_events.ContainsKey(currentStatus) && (m_events[currentStatus].Count > 0))
            {
               result = currentStatus;
            }
         }
         return result;
      }
   }
   public string objectName;
   public string objectType;


   /// <summary>
   /// Takes the highest Status over all records; an empty list gives Success.
   /// </summary>
   public static StatusCode GetMaxStatus(IList<DumpStatusErrors> dumpStatuses)
   {
      StatusCode result = StatusCode.Success;
      foreach (DumpStatusErrors dumpStatusErrors in dumpStatuses)
      {
         if (result < dumpStatusErrors.Status)
         {
            result = dumpStatusErrors.Status;
         }
      }
      return result;
   }


}


public class DumpStatus
{
   private int m_totalAccounts;
   private int m_totalDomains;

   private List<string> m_accounts = new List<string>();
   private List<string> m_domains = new List<string>();

   /// <summary>
   /// Shared by every instance and caller. It grows each time processErrors finds events and is
   /// never cleared here, so results build up over the life of the process.
   /// </summary>
   private static List<DumpStatusErrors> m_errors = new List<DumpStatusErrors>();
   private static bool m_localDumpCreated = false;
   private static bool m_exportDumpCreated = false;

   /// <summary>
   /// Static flags read by writeExecuteResult for the local-dump-created and export-dump-created
   /// attributes.
   /// </summary>
   public static bool LocalDumpCreated
   {
      get { return m_localDumpCreated; }
      set { m_localDumpCreated = value; }
   }
   public static bool ExportDumpCreated
   {
      get { return m_exportDumpCreated; }
      set { m_exportDumpCreated = value; }
   }


   public DumpStatus(int totalAccounts, int totalDomains)
   {
      m_totalAccounts = totalAccounts;
      m_totalDomains = totalDomains;
   }


   /// <summary>
   /// Marks each event as canceled and casts userData to the List&lt;Exception&gt; being filled,
   /// which is the kind of list processErrors passes to the Logger.ProcessRegistered calls. Events
   /// with a null Error are canceled but not stored.
   /// </summary>
   private static void logger_OnError(object userData, psabackupcommon.Logger.ErrorEventArgs args)
   {
      args.Canceled = true;
      List<Exception> errors = (List<Exception>)userData;
      if (args.Error != null)
      {
         errors.Add(args.Error);
      }
   }

   /// <summary>
   /// While its handler is subscribed to all three Logger events, it replays each registered
   /// category into the matching list of a new record and resets that category. Events therefore
   /// move out of Logger rather than being copied. The record is kept only if it received events.
   /// Exceptions are swallowed, so the unsubscribe lines after the catch always run.
   /// </summary>
   private static void processErrors(string objectName, string objectType)
   {
      Logger.OnError += logger_OnError;
      Logger.OnWarning += logger_OnError;
      Logger.OnInfo += logger_OnError;

      try
      {
         DumpStatusErrors _errors = new DumpStatusErrors();
         _errors.objectName = objectName;
         _errors.objectType = objectType;

         Logger.ProcessRegisteredErrors(_errors.errors);
         Logger.ResetRegistredErrors();

         Logger.ProcessRegisteredWarnings(_errors.warnings);
         Logger.ResetRegistredWarnings();

         Logger.ProcessRegisteredInfos(_errors.infos);
         Logger.ResetRegistredInfos();

         if (_errors.hasEvents) m_errors.Add(_errors);
      }
      catch (Exception) { }

      Logger.OnError -= logger_OnError;
      Logger.OnWarning -= logger_OnError;
      Logger.OnInfo -= logger_OnError;
   }

   /// <summary>
   /// Always adds a "server" record for whatever is pending, then returns a new list. Callers can
   /// change that list without touching the static one, but the records in it are shared.
   /// </summary>
   public static List<DumpStatusErrors> GetRegistredErrors()
   {
      processErrors("server", "server");
      List<DumpStatusErrors> errors = new List<DumpStatusErrors>(m_errors);
      return errors;
   }
}


/// <summary>
/// Base for this agent's exceptions; the protected constructor lets them be serialized.
/// </summary>
[Serializable]
public class BUException : ApplicationException
{
   public BUException() : base() { }
   public BUException(string message) : base( message ) { }
   public BUException(string message, Exception innerException)
      : base(message, innerException) { }
   protected BUException(System.Runtime.Serialization.SerializationInfo info,
      System.Runtime.Serialization.StreamingContext context)
       : base(info, context) { }
}


/// <summary>
/// Thrown, for example, by connectToRepository when no repository location can be found.
/// </summary>
[Serializable]
public class BUFatalException : BUException
{
   public BUFatalException() : base() { }
   public BUFatalException(string message) : base(message) { }
   public BUFatalException(string message, Exception innerException)
      : base(message, innerException) { }
   protected BUFatalException(System.Runtime.Serialization.SerializationInfo info,
      System.Runtime.Serialization.StreamingContext context)
       : base(info, context) { }
}


/// <summary>
/// writeMessage gives these, and any subclass, an empty id attribute in the result file.
/// TaskProgressProxy.showError raises them for messages from the mail restore starter.
/// </summary>
[Serializable]
public class InformationalException : BUException
{
   public InformationalException() : base() { }
   public InformationalException(string message) : base(message) { }
   public InformationalException(string message, Exception innerException)
      : base(message, innerException) { }
   protected InformationalException(System.Runtime.Serialization.SerializationInfo info,
      System.Runtime.Serialization.StreamingContext context)
       : base(info, context) { }
}


[Serializable]
public class UtilExecutionException : BUException
{
   public UtilExecutionException() : base() { }
   public UtilExecutionException(string message) : base(message) { }
   public UtilExecutionException(string message, Exception innerException)
      : base(message, innerException) { }
   protected UtilExecutionException(System.Runtime.Serialization.SerializationInfo info,
      System.Runtime.Serialization.StreamingContext context)
       : base(info, context) { }
}


/// <summary>
/// Carries the ExecResult of the failed external command along with the message.
/// </summary>
[Serializable]
public class ApiCliExecutionException : UtilExecutionException
{
   private ExecResult m_executionResult;
   public ExecResult ExecutionResult { get { return m_executionResult; } }

   public ApiCliExecutionException(string message, ExecResult executionResult) : base(message)
   {
      m_executionResult = executionResult;
   }
   protected ApiCliExecutionException(System.Runtime.Serialization.SerializationInfo info,
      System.Runtime.Serialization.StreamingContext context)
       : base(info, context) { }
}

}
