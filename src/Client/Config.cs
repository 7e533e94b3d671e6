/*
 * Holds the settings of a YouTube playlist client that runs as a Windows service, and writes its
 * trace and event-log messages. One lazily built instance, reached through Instance, does all
 * setup in its constructor. It registers the event source, checks the template and profile folders
 * under the current directory, and reads or seeds its settings under the service's registry key in
 * the local machine hive. The properties then return the values fixed there, and the Log methods
 * send each message to Trace and, while event logging is on, to the event log.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using System.Reflection;

namespace PortablePersonality.Client
{
   class Config
   {
      /// <summary>
      /// Callers read these public constants directly, while most private constants below are
      /// reached only through the static properties near the end.
      /// </summary>
      public const string SERVICE_NAME_FOR_P2 = "YouTube Music";
      public const string SERVICE_DESCRIPTION_FOR_P2 = "Check out video clips of your favorite songs ";
      public const string LABEL_FOR_P2 = "MusicClips";
      public const string PUBLISHER_FOR_P2 = "Sample Labs";

      private const string c_eventLogSource = "P2_YouTube_Music_Service";
      private const string c_eventLogFolder = "PortablePersonality";

      private const string c_serviceNameInternal = "P2YouTubeMusic";
      private const string c_serviceName = "P2 YouTube Music";
      private const string c_serviceDescription = "Portable Personality Client who generates a playlist of YouTube videos based on the user's taste";
 
      /// <summary>
      /// This path is opened relative to HKEY_LOCAL_MACHINE in the constructor, and its last
      /// segment equals c_serviceNameInternal.
      /// </summary>
      private const string c_strRegKey = "System\\CurrentControlSet\\Services\\P2YouTubeMusic";

      protected EventLog m_eventLog;
      protected DirectoryInfo m_profileDirInfo;
      protected Guid m_p2Guid;
      protected bool m_bIsEventLogging = true;
      protected string m_ProfilesFolder = "";
      protected string m_localHtdocsFolder;
      protected string m_serviceURL;
      protected string m_templateFile;
      protected DirectoryInfo m_htDocsFolderInfo;
      
      /// <summary>
      /// The resource stream is opened once, so every caller of Icon gets this same Stream object
      /// and shares its read position.
      /// </summary>
      protected Stream m_iconStream = null;


      /// <summary>
      /// This is set only after a constructor call returns, so a constructor that throws leaves it
      /// null and the next Instance access runs the whole setup again.
      /// </summary>
      protected static Config m_instance = null;
      protected static readonly object m_instanceLock = new object();

      protected Config()
      {
         // An event source can only be created when it is absent, hence the check, and it must be
         // registered before the EventLog below can write under it.
         bool bEventLogSource = EventLog.SourceExists(c_eventLogSource);
         if (!bEventLogSource)
            EventLog.CreateEventSource(c_eventLogSource, c_eventLogFolder);
         
         // The log is set up before any file or registry step, so Log can already write when the
         // profile directory is created.
         m_eventLog = new EventLog();
         m_eventLog.Source = c_eventLogSource;
         // Zero days is only allowed with OverwriteAsNeeded, so old entries are dropped as soon as
         // the log is full. Mono's event logs don't support it; Config goes on without.
         try
         {
            m_eventLog.ModifyOverflowPolicy(OverflowAction.OverwriteAsNeeded, 0);
         }
         catch (NotSupportedException)
         {
         }

          // Paths are built from the process's current directory with backslashes, so they depend
          // on where the process is started.
          m_profileDirInfo = new DirectoryInfo(Environment.CurrentDirectory + @"\youTubeService\profiles");

         m_templateFile = Environment.CurrentDirectory + @"\youTubeService\youtube.tmpl";
         // A missing template aborts construction before the profile and htdocs folders or any
         // registry values are touched.
         bool templateFileExists = File.Exists(m_templateFile);
         if (!templateFileExists)
         {
            throw new FileNotFoundException("YouTube template not found at " + m_templateFile);
         }

         if (!m_profileDirInfo.Exists)
         {
            Log("Create Profile Directory: " + m_profileDirInfo.ToString());
            m_profileDirInfo.Create();
         }

         RegistryKey key;

         // The key is opened writable because missing values are written back as defaults, and
         // CreateSubKey covers the case where the key does not exist yet.
         key = Registry.LocalMachine.OpenSubKey(c_strRegKey, true);

         if (key == null)
         {
            key = Registry.LocalMachine.CreateSubKey(c_strRegKey);
         }

         Object o = null;

         // Each of the three settings follows one rule: use the stored value, otherwise store the
         // default so later runs read the same value. A stored value that is not a string makes
         // the cast throw.
         if (null == (o = key.GetValue("localHtdocsFolder")))
         {
            m_localHtdocsFolder = @"C:\server\htdocs\youTubeMusicService";
            key.SetValue("localHtdocsFolder", m_localHtdocsFolder, RegistryValueKind.String);
         }
         else
         {
            m_localHtdocsFolder = (string)o;
         }

         m_htDocsFolderInfo = new DirectoryInfo(m_localHtdocsFolder);
         if (!m_htDocsFolderInfo.Exists)
            m_htDocsFolderInfo.Create();

         // The GUID is generated once and then persisted, so the client keeps one identity across
         // restarts. A malformed stored string makes the Guid constructor throw a FormatException.
         if (null == (o = key.GetValue("guid")))
         {
            m_p2Guid = Guid.NewGuid();
            key.SetValue("guid", m_p2Guid.ToString(), RegistryValueKind.String);
         }
         else
         {
            m_p2Guid = new Guid((string)o);
         }

         if (null == (o = key.GetValue("serviceURL")))
         {
            m_serviceURL = @"http://192.168.0.1:8080/youTubeMusicService";
            key.SetValue("serviceURL", m_serviceURL, RegistryValueKind.String);
         }
         else
         {
            m_serviceURL = (string)o;
         }

         Assembly assembly = Assembly.GetExecutingAssembly();
         // GetManifestResourceStream returns null when no resource of this name is embedded, and
         // Icon then returns null.
         m_iconStream = assembly.GetManifestResourceStream("PortablePersonality.Resources.YouTubeIcon.png");
      }

      /// <summary>
      /// Finalizer order is not fixed, so the event log may already be finalized by the time this
      /// runs; it is null when the constructor threw before setting it.
      /// </summary>
      ~Config()
      {
         if (m_eventLog != null)
            m_eventLog.Close();
      }

      /// <summary>
      /// Locked, so threads arriving first build one Config and run the setup once.
      /// </summary>
      public static Config Instance
      {
         get
         {
            lock (m_instanceLock)
            {
               if (m_instance == null)
               {
                  m_instance = new Config();
               }

               return m_instance;
            }
         }
      }

      public DirectoryInfo HtmlFolder
      {
         set
         {
            // The folder is created before it is stored, so HtmlFolder names an existing directory
            // at the time it is set. A null value throws a NullReferenceException here.
            if (!value.Exists) value.Create();

            m_htDocsFolderInfo = value;
         }

         get { return m_htDocsFolderInfo; }
      }

      public Guid P2Guid
      {
         get { return m_p2Guid; }
      }

      public Stream Icon
      {
         get { return m_iconStream; }
      }

      public DirectoryInfo ProfileDirectory
      {
         get { return m_profileDirInfo; }
      }

      public EventLog EventLog
      {
         get { return m_eventLog; }
      }

      public bool IsEventLogging
      {
         get { return m_bIsEventLogging; }
      }

      public string TemplateFile 
      {
         get { return m_templateFile; }
      }

      public string ServiceURL
      {
         get { return m_serviceURL; }
      }

      public static string EventLogSource
      {
         get { return c_eventLogSource; }
      }

      public static string EventLogFolder
      {
         get { return c_eventLogFolder; }
      }

      public static string ServiceNameInternal
      {
         get
         {
            return c_serviceNameInternal;
         }
      }

      public static string ServiceName
      {
         get
         {
            return c_serviceName;
         }
      }

      public static string ServiceDescription
      {
         get
         {
            return c_serviceDescription;
         }
      }

      /// <summary>
      /// The event-log write is handed to LogInfo, so a failure writing the entry is caught there
      /// instead of reaching the caller.
      /// </summary>
      public void Log(string msg)
      {
         // write to standard trace output
         Trace.TraceInformation(msg);
         // write to event log
         LogInfo(msg);
      }

      /// <summary>
      /// Unlike LogInfo, LogError and LogWarning, this overload has no try/catch, so an exception
      /// from WriteEntry reaches the caller.
      /// </summary>
      public void Log(string msg, EventLogEntryType eventLogEntryType)
      {
         // write to standard trace output
         Trace.TraceInformation(msg);

         if (IsEventLogging)
            EventLog.WriteEntry(msg, eventLogEntryType);
      }

      /// <summary>
      /// Any exception from tracing or from the event log is caught and dropped, so a logging
      /// failure does not interrupt the caller.
      /// </summary>
      public void LogInfo(string msg)
      {
         try
         {
            // write to standard trace output
            Trace.TraceInformation(msg);
            if (IsEventLogging)
               EventLog.WriteEntry(msg, EventLogEntryType.Information);
         }
         catch (Exception)
         {
         }
      }

      /// <summary>
      /// Follows the same pattern as LogInfo but writes the entry with type Error, and failures are
      /// dropped the same way.
      /// </summary>
      public void LogError(string msg)
      {
         try
         {
            // write to standard trace output
            Trace.TraceInformation(msg);

            if (IsEventLogging)
               EventLog.WriteEntry(msg, EventLogEntryType.Error);
         }
         catch (Exception)
         {
         }
      }

      /// <summary>
      /// Follows the same pattern as LogInfo but with entry type Warning.
      /// </summary>
      public void LogWarning(string msg)
      {
         try
         {
            // write to standard trace output
            Trace.TraceInformation(msg);

            if (IsEventLogging)
               EventLog.WriteEntry(msg, EventLogEntryType.Warning);
         }
         catch (Exception)
         {
         }
      }
   }
}
