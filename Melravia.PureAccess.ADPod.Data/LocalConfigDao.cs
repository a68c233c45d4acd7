/*
 * Loads the sync settings from ADPod.config, beside the executing assembly, into a
 * LocalConfigEntity and writes them back to the same file. Both constructors load at once, so a
 * missing or mistyped adpConfig section makes construction throw. The two stored passwords are
 * decoded with the Security helper on load and encoded again on save. LocalConfig holds them in
 * plain form in memory while the file keeps the encoded form.
 */
using Melravia.PureAccess.ADPod.Entity;
using System.Configuration;
using System.IO;
using System.Reflection;

namespace Melravia.PureAccess.ADPod.Data
{
    public class LocalConfigDao : ILocalConfigDao
    {
        /// <summary>
        /// Encodes and decodes the two stored passwords; it must be set before InitializeConfig
        /// runs, which both constructors ensure.
        /// </summary>
        private Util.Security.Security Security { get; set; }

        /// <summary>
        /// Settings that callers such as ActiveDirectoryDao read on each use, so editing this
        /// object changes what the next query uses.
        /// </summary>
        public LocalConfigEntity LocalConfig { get; set; }


        /// <summary>
        /// Makes its own Security, as the container does, since InitializeConfig decodes the
        /// passwords with it.
        /// </summary>
        public LocalConfigDao()
        {
            Security = new Util.Security.Security(new System.Security.Cryptography.RijndaelManaged());
            LocalConfig = new LocalConfigEntity();
            InitializeConfig();
        }

        /// <summary>
        /// Uses the given Security for encoding and decoding instead of making its own; the config
        /// is loaded immediately.
        /// </summary>
        public LocalConfigDao(Util.Security.Security security)
        {
            Security = security;
            LocalConfig = new LocalConfigEntity();
            InitializeConfig();
        }

        /// <summary>
        /// Re-reads every setting from the file into the existing LocalConfig object, overwriting
        /// any in-memory changes that were not saved.
        /// </summary>
        public void InitializeConfig()
        {
            //map the exe config to the local config
            string appPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap { ExeConfigFilename = appPath + "\\ADPod.config" };
            System.Configuration.Configuration commandConfig = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
            // The as cast yields null if the section is missing or of another type, and the next
            // line then throws a NullReferenceException.
            AppConfigEntity config = commandConfig.GetSection("adpConfig") as AppConfigEntity;

            LocalConfig.ADDomain = config.ActiveDirectoryConfig.Domain;
            // Only the two passwords go through Decode; every other value is copied as stored.
            LocalConfig.ADPassword = Security.Decode(config.ActiveDirectoryConfig.Password);
            LocalConfig.ADUsername = config.ActiveDirectoryConfig.Username;
            LocalConfig.ADDeltaSearchToken = config.ActiveDirectoryConfig.DeltaSearchToken;
            LocalConfig.ADIpAddress = config.ActiveDirectoryConfig.IpAddress;
            LocalConfig.ADHostname = config.ActiveDirectoryConfig.Hostname;
            LocalConfig.PAUrl = config.PureAccessConfig.Url;
            LocalConfig.PAUsername = config.PureAccessConfig.Username;
            LocalConfig.PAPassword = Security.Decode(config.PureAccessConfig.Password);
            LocalConfig.NextPollTime = config.ActiveDirectoryConfig.NextPollTime;
            LocalConfig.NextFullSync = config.ActiveDirectoryConfig.NextFullSync;
            LocalConfig.ADAllGroupsQuery = config.ActiveDirectoryConfig.AllGroupsQuery;
            LocalConfig.UsePrincipalContext = config.ActiveDirectoryConfig.UsePrincipalContext;
            LocalConfig.ADPort = config.ActiveDirectoryConfig.ADPort;
            LocalConfig.PartialSyncServer = config.ActiveDirectoryConfig.PartialSyncServer;
            LocalConfig.PartialSyncRoot = config.ActiveDirectoryConfig.PartialSyncRoot;
            LocalConfig.SearchSubGroupsForUsers = config.ActiveDirectoryConfig.SearchSubGroupsForUsers;
        }

        public void SaveLocalConfig()
        {
            //save the local config to the ADPod.config app config
            string appPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap { ExeConfigFilename = appPath + "\\ADPod.config" };
            System.Configuration.Configuration commandConfig = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
            // A direct cast is used here, so a section of the wrong type throws
            // InvalidCastException, while a missing section gives null and fails on the next line.
            AppConfigEntity config = (AppConfigEntity)commandConfig.GetSection("adpConfig");

            config.PureAccessConfig.Username = LocalConfig.PAUsername;
            // Passwords are encoded before storing, mirroring the decode in InitializeConfig, so
            // both password fields are written in encoded form.
            config.PureAccessConfig.Password = Security.Encode(LocalConfig.PAPassword);
            config.PureAccessConfig.Url = LocalConfig.PAUrl;

            config.ActiveDirectoryConfig.Username = LocalConfig.ADUsername;
            config.ActiveDirectoryConfig.Password = Security.Encode(LocalConfig.ADPassword);
            config.ActiveDirectoryConfig.Domain = LocalConfig.ADDomain;
            config.ActiveDirectoryConfig.DeltaSearchToken = LocalConfig.ADDeltaSearchToken;
            config.ActiveDirectoryConfig.IpAddress = LocalConfig.ADIpAddress;
            config.ActiveDirectoryConfig.Hostname = LocalConfig.ADHostname;
            config.ActiveDirectoryConfig.NextPollTime = LocalConfig.NextPollTime;
            config.ActiveDirectoryConfig.NextFullSync = LocalConfig.NextFullSync;
            config.ActiveDirectoryConfig.AllGroupsQuery = LocalConfig.ADAllGroupsQuery;
            config.ActiveDirectoryConfig.UsePrincipalContext = LocalConfig.UsePrincipalContext;
            config.ActiveDirectoryConfig.ADPort = LocalConfig.ADPort;
            config.ActiveDirectoryConfig.PartialSyncServer = LocalConfig.PartialSyncServer;
            config.ActiveDirectoryConfig.PartialSyncRoot = LocalConfig.PartialSyncRoot;
            config.ActiveDirectoryConfig.SearchSubGroupsForUsers = LocalConfig.SearchSubGroupsForUsers;

            // Modified writes only the values that changed since the file was opened, so fields
            // set to their current value leave the file untouched.
            commandConfig.Save(ConfigurationSaveMode.Modified);
        }
    }
}
