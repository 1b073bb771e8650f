/*
 * Restores ASP.NET global settings from a saved XML file into the machine-level configuration and,
 * when the framework's major version is 2 or higher, into the root web configuration as well. The
 * static Restore checks its arguments, gets the installed component version by the file's name,
 * and then runs the instance Restore. That method loads each target configuration with its
 * ".default" companion, reads the saved file, and sends each group element to a static restorer
 * chosen by the group's name attribute. Restorers change only the in-memory ASPNETConfiguration
 * objects, and nothing is written until every group has run. Failures after the argument checks
 * become warnings instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using System.Xml.XPath;
using ASPNETConfigure;
using PsaFactory;

namespace psadumpagent
{
	/// <summary>
	/// The constructor is private, so the static Restore is the only way in, and each instance
	/// handles one file and one framework version.
	/// </summary>
	internal sealed class AspNetGlobalSettingsRestorer
	{
		/// <summary>
		/// Every restorer must match this signature. aspnetWebConfig is null for framework versions
		/// below 2, so restorers must accept a null third argument. A tagged method with any other
		/// signature makes CreateDelegate throw in the static constructor, which breaks every later
		/// use of the type.
		/// </summary>
		private delegate void ConfigurationGroupRestorer(XPathNavigator groupNavigator,
														 ASPNETConfiguration aspnetConfig,
														 ASPNETConfiguration aspnetWebConfig);

		/// <summary>
		/// Marks a static non-public method as the restorer for the group whose name attribute
		/// equals GroupName.
		/// </summary>
		[AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
		private class ConfigurationGroupRestoreMethod : Attribute
		{
			private readonly string m_groupName;
			public string GroupName { get { return m_groupName; } }

			/// <summary>
			/// Null and empty names are rejected, so the registry never holds an empty key.
			/// </summary>
			public ConfigurationGroupRestoreMethod(string groupName)
			{
				if (null == groupName) throw new ArgumentNullException("groupName");
				if (string.Empty == groupName) throw new ArgumentException("groupName is empty string");

				m_groupName = groupName;
			}
		}

		/// <summary>
		/// Maps group name to restorer. It is filled once in the static constructor and only read
		/// afterwards.
		/// </summary>
		private static readonly Dictionary<string, ConfigurationGroupRestorer> s_configurationGroupRestorers;

		static AspNetGlobalSettingsRestorer()
		{
			s_configurationGroupRestorers = new Dictionary<string, ConfigurationGroupRestorer>();

			// Registers every non-public static method of this type that carries
			// ConfigurationGroupRestoreMethod. Untagged helpers such as getGroupParamValue are
			// skipped.
			foreach (MethodInfo staticMethod in typeof(AspNetGlobalSettingsRestorer).GetMethods(BindingFlags.NonPublic | BindingFlags.Static))
			{
				object[] restoreMethodAttributes = staticMethod.GetCustomAttributes(typeof(ConfigurationGroupRestoreMethod), false);

				if (0 != restoreMethodAttributes.Length)
				{
					// This is an indexer assignment, so when two methods share a group name, the
					// one GetMethods returns last replaces the other.
					s_configurationGroupRestorers[((ConfigurationGroupRestoreMethod)restoreMethodAttributes[0]).GroupName]
						= (ConfigurationGroupRestorer)Delegate.CreateDelegate(typeof(ConfigurationGroupRestorer), staticMethod);
				}
			}
		}

		private readonly string m_configurationFilenameToRestore;
		private readonly Version m_frameworkVersionToUpdate;
		private readonly RestoreEnv m_restoreEnv;

		private AspNetGlobalSettingsRestorer(RestoreEnv restoreEnv,
											 string configurationFilename,
											 Version frameworkVersion)
		{
			m_restoreEnv = restoreEnv;
			m_configurationFilenameToRestore = configurationFilename;
			m_frameworkVersionToUpdate = frameworkVersion;
		}

		public static void Restore(RestoreEnv restoreEnv, string configurationFilename)
		{
			if (null == restoreEnv) throw new ArgumentNullException("restoreEnv");
			if (null == configurationFilename) throw new ArgumentNullException("configurationFilename");
			if (string.Empty == configurationFilename) throw new ArgumentException("configurationFilename is empty string");
            if (!System.IO.File.Exists(configurationFilename))
            {
                throw new System.IO.FileNotFoundException("File not found", configurationFilename);
            }

			// The component is looked up by the file name without its directory. For example, a
			// path ending in asp_dot_net4 asks for the version of that component.
			string installedVersion = Psafactory.psa.ComponentVersionInfo(System.IO.Path.GetFileName(configurationFilename));
			// A null or empty version means the component isn't installed. The run only logs at
			// debug level and leaves every configuration file untouched.
			if (string.IsNullOrEmpty(installedVersion))
			{
				restoreEnv.addDebug(string.Format("Unable to restore ASP.NET global settings: component isn't installed: {0}", System.IO.Path.GetFileName(configurationFilename)));
				return;
			}

			try
			{
				// Version needs at least major.minor. "4.0.30319" gives Major 4, while a bare "4"
				// or non-numeric text throws and is reported as a warning below.
				Version frameworkVersion = new Version(installedVersion);
				new AspNetGlobalSettingsRestorer(restoreEnv, configurationFilename, frameworkVersion).Restore();
			}
			catch (Exception e)
			{
				restoreEnv.addWarning("Unable to restore ASP.NET global settings", e.Message);
			}
		}

		private void Restore()
		{
			try
			{
				m_restoreEnv.addDebug("Restore ASP.NET global settings for component " + System.IO.Path.GetFileName(m_configurationFilenameToRestore));
				string machineConfig = ASPNETConfiguration.getMachineConfigFilePath(m_frameworkVersionToUpdate, false);
				ASPNETConfiguration aspnetConfig = new ASPNETConfiguration();
				// The defaults file is the machine config path with ".default" appended, and it is
				// loaded before the live document is loaded into the same object.
				aspnetConfig.loadDefault(machineConfig+".default");

				XmlDocument machineXmlDoc = new XmlDocument();
				machineXmlDoc.Load(machineConfig);
				aspnetConfig.load(machineXmlDoc);

				string webConfig = null;
				ASPNETConfiguration aspnetWebConfig = null;
				XmlDocument webXmlDoc = null;

				// For example, 2.0.50727 and 4.0.30319 also load the web config, while 1.1 leaves
				// aspnetWebConfig and webXmlDoc null.
				if (m_frameworkVersionToUpdate.Major >= 2)
				{
					aspnetWebConfig = new ASPNETConfiguration();
					webXmlDoc = new XmlDocument();
					webConfig = ASPNETConfiguration.getWebConfigFilePath(m_frameworkVersionToUpdate, false);
					aspnetWebConfig.loadDefault(webConfig + ".default");
					webXmlDoc.Load(webConfig);
					aspnetWebConfig.load(webXmlDoc);
				}

				XPathNavigator rootNavigator;
				// With DTDs prohibited, a DOCTYPE in the saved file makes the reader throw. The
				// reader is disposed right away because XPathDocument keeps the whole tree in
				// memory.
				using (XmlReader restoreReader = XmlReader.Create(m_configurationFilenameToRestore, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
				{
					rootNavigator = new XPathDocument(restoreReader).CreateNavigator();
				}
				string rootNamespace = rootNavigator.GetNamespace(string.Empty);

				// Unprefixed XPath names match only elements in no namespace, so groups must sit
				// directly under an ASPNETparameters root element.
				foreach (XPathNavigator groupNavigator in rootNavigator.Select("/ASPNETparameters/group"))
				{
					// A missing name attribute comes back as an empty string, which never matches
					// a registered key.
					string groupName = groupNavigator.GetAttribute("name", rootNamespace);
					m_restoreEnv.addDebug("Restore ASP.NET global settngs group " + groupName);

					// Groups without a restorer are skipped after the debug line.
					if (s_configurationGroupRestorers.ContainsKey(groupName))
					{
						// An exception from any restorer skips every save below. The catch turns
						// it into a warning, so no file is partly written.
						s_configurationGroupRestorers[groupName](groupNavigator, aspnetConfig, aspnetWebConfig);
					}
				}

				// aspnetConfig.save() runs before the XmlDocument is written back to the same path
				// it was loaded from.
				aspnetConfig.save();
				machineXmlDoc.Save(machineConfig);

				// This repeats the earlier major-version test, so aspnetWebConfig and webXmlDoc
				// are non-null here.
				if (m_frameworkVersionToUpdate.Major >= 2)
				{
					aspnetWebConfig.save();
					webXmlDoc.Save(webConfig);
				}
			}
			catch (Exception e)
			{
				m_restoreEnv.addWarning("Unable to restore ASP.NET global settings", e.Message);
			}
		}

		#region Feature restorers (all methods should have ConfigurationGroupRestoreMethod attribute)
		/// <summary>
		/// Each mapValue under the conn_strings param becomes a ConnectionStrings entry keyed by
		/// its name attribute. Only the machine configuration is touched.
		/// </summary>
		[ConfigurationGroupRestoreMethod("conn_strings")]
		private static void connectionStringsGroupRestorer(XPathNavigator groupNavigator,
														   ASPNETConfiguration aspnetConfig,
														   ASPNETConfiguration aspnetWebConfig)
		{
			if (null == groupNavigator) throw new ArgumentNullException("groupNavigator");
			if (null == aspnetConfig) throw new ArgumentNullException("aspnetConfig");

			string groupNamespace = groupNavigator.GetNamespace(string.Empty);

			foreach (XPathNavigator paramNavigator in groupNavigator.Select("param[@name='conn_strings']/mapValue"))
			{
				aspnetConfig.ConnectionStrings[paramNavigator.GetAttribute("name", groupNamespace)] = paramNavigator.GetAttribute("value", groupNamespace);
			}
		}

		[ConfigurationGroupRestoreMethod("custom_errors")]
		private static void customErrorsGroupRestorer(XPathNavigator groupNavigator,
													  ASPNETConfiguration aspnetConfig,
													  ASPNETConfiguration aspnetWebConfig)
		{
			if (null == groupNavigator) throw new ArgumentNullException("groupNavigator");
			if (null == aspnetConfig) throw new ArgumentNullException("aspnetConfig");

			string groupNamespace = groupNavigator.GetNamespace(string.Empty);

			// The mode is assigned even when the param is missing, in which case it becomes null.
			aspnetConfig.CustomErrorsMode = getGroupParamValue(groupNavigator, "custom_err_mode");

			foreach (XPathNavigator paramNavigator in groupNavigator.Select("param[@name='custom_errors']/mapValue"))
			{
				aspnetConfig.CustomErrors[paramNavigator.GetAttribute("name", groupNamespace)] = paramNavigator.GetAttribute("value", groupNamespace);
			}
		}

		[ConfigurationGroupRestoreMethod("page_and_runtime")]
		private static void pageAndRuntimeGroupRestorer(XPathNavigator groupNavigator,
														ASPNETConfiguration aspnetConfig,
														ASPNETConfiguration aspnetWebConfig)
		{
			if (null == groupNavigator) throw new ArgumentNullException("groupNavigator");
			if (null == aspnetConfig) throw new ArgumentNullException("aspnetConfig");

			// DefaultLanguage is always assigned. DebugMode changes only when the text parses as a
			// bool: "True" or "false" parse in any case, but "1" leaves it unchanged.
			aspnetConfig.DefaultLanguage = getGroupParamValue(groupNavigator, "def_language");

			bool debugMode;
			if (bool.TryParse(getGroupParamValue(groupNavigator, "debug_mode"), out debugMode))
			{
				aspnetConfig.DebugMode = debugMode;
			}
		}

		[ConfigurationGroupRestoreMethod("globalization")]
		private static void globalizationGroupRestorer(XPathNavigator groupNavigator,
													   ASPNETConfiguration aspnetConfig,
													   ASPNETConfiguration aspnetWebConfig)
		{
			if (null==groupNavigator) throw new ArgumentNullException("groupNavigator");
			if (null==aspnetConfig) throw new ArgumentNullException("aspnetConfig");

			// All five values are assigned unconditionally, and a missing param sets null.
			aspnetConfig.RequestEncoding = getGroupParamValue(groupNavigator, "req_enc");
			aspnetConfig.ResponseEncoding = getGroupParamValue(groupNavigator, "res_enc");
			aspnetConfig.FileEncoding = getGroupParamValue(groupNavigator, "file_enc");
			aspnetConfig.Culture = getGroupParamValue(groupNavigator, "culture");
			aspnetConfig.UICulture = getGroupParamValue(groupNavigator, "ui_culture");
		}

		[ConfigurationGroupRestoreMethod("cas_settings")]
		private static void casSettingsGroupRestorer(XPathNavigator groupNavigator,
													 ASPNETConfiguration aspnetConfig,
													 ASPNETConfiguration aspnetWebConfig)
		{
			if (null == groupNavigator) throw new ArgumentNullException("groupNavigator");
			if (null == aspnetConfig) throw new ArgumentNullException("aspnetConfig");

			// The trust level goes to both configurations. allow-override is applied only when its
			// text parses as a bool, so "yes" or a missing param leaves LocationAllowOverride
			// unchanged.
			string trustLevel = getGroupParamValue(groupNavigator, "trust_level");
			bool allowOverride;
			bool isAllowOverrideSegmentExists = bool.TryParse(getGroupParamValue(groupNavigator, "trust_level_allow_override"), out allowOverride);
			
			aspnetConfig.TrustLevel = trustLevel;

			if (isAllowOverrideSegmentExists)
			{
				aspnetConfig.LocationAllowOverride = allowOverride;
			}

			if (null != aspnetWebConfig)
			{
				aspnetWebConfig.TrustLevel = trustLevel;
				if (isAllowOverrideSegmentExists)
				{
					aspnetWebConfig.LocationAllowOverride = allowOverride;
				}
			}
		}

		[ConfigurationGroupRestoreMethod("other")]
		private static void otherGroupRestorer(XPathNavigator groupNavigator,
											   ASPNETConfiguration aspnetConfig,
											   ASPNETConfiguration aspnetWebConfig)
		{
			if (null == groupNavigator) throw new ArgumentNullException("groupNavigator");
			if (null == aspnetConfig) throw new ArgumentNullException("aspnetConfig");

			// SessionTimeout changes only when the text parses as an int. "20" sets 20, while
			// "20m" or a missing param leaves the current value.
			aspnetConfig.AuthenticationMode = getGroupParamValue(groupNavigator, "auth_mode");

			int sessionTimeoutMinutes;
			if (int.TryParse(getGroupParamValue(groupNavigator, "sess_timeout"), out sessionTimeoutMinutes))
			{
				aspnetConfig.SessionTimeout = sessionTimeoutMinutes;
			}
		}
		#endregion

		/// <summary>
		/// Returns the value attribute of the first param child with this name. It returns null
		/// when there is no such param and an empty string when the param has no value attribute.
		/// </summary>
		private static string getGroupParamValue(XPathNavigator groupNavigator, string paramName)
		{
			if (null == groupNavigator) throw new ArgumentNullException("groupNavigator");
			if (null == paramName) throw new ArgumentNullException("paramName");
			if (string.Empty == paramName) throw new ArgumentException("paramName is empty string");

			XPathNavigator paramNavigator = groupNavigator.SelectSingleNode(string.Format("param[@name='{0}']", paramName));
			if (null != paramNavigator)
			{
				return paramNavigator.GetAttribute("value", paramNavigator.GetNamespace(string.Empty));
			}

			return null;
		}
	}
}
