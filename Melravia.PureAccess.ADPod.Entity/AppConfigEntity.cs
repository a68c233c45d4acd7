/*
 * Maps a custom configuration section onto typed objects. The section holds two child elements:
 * one for the remote service credentials and URL, and one for directory connection and sync
 * settings. Each property reads and writes the ConfigurationElement indexer by a string key, and
 * that key must match the name in its ConfigurationProperty attribute for the lookup to reach the
 * declared property. String properties use as-casts, so a value of another type reads as null,
 * while the bool and DateTime properties unbox with direct casts. The child element types are
 * nested classes, so outside code names them through AppConfigEntity.
 */
using System;
using System.Configuration;

namespace Melravia.PureAccess.ADPod.Entity
{
    public class AppConfigEntity : ConfigurationSection
    {
        /// <summary>
        /// The configuration system needs this parameterless constructor to create the section
        /// before it fills the section from the file.
        /// </summary>
        public AppConfigEntity()
        {
        }

        /// <summary>
        /// "pureAccess" is the element name inside the section; the attribute and the two indexer
        /// keys below must change together.
        /// </summary>
        [ConfigurationProperty("pureAccess")]
        public PureAccessConfigurationElement PureAccessConfig
        {
            get
            {
                // The as-cast yields null instead of throwing if the stored object is not this
                // element type.
                return (base["pureAccess"] as PureAccessConfigurationElement);
            }
            set
            {
                base["pureAccess"] = value;
            }
        }


        [ConfigurationProperty("activeDirectory")]
        public ActiveDirectoryConfigurationElement ActiveDirectoryConfig
        {
            get
            {
                return (base["activeDirectory"] as ActiveDirectoryConfigurationElement);
            }
            set
            {
                base["activeDirectory"] = value;
            }
        }

        /// <summary>
        /// Holds the credentials and address for the remote service; each attribute defaults to an
        /// empty string, so an absent attribute reads as "" rather than null.
        /// </summary>
        public class PureAccessConfigurationElement : ConfigurationElement
        {


            [ConfigurationProperty("username", DefaultValue = "")]
            public string Username
            {
                get
                {
                    return base["username"] as string;
                }
                set
                {
                    base["username"] = value;
                }
            }

            [ConfigurationProperty("password", DefaultValue = "")]
            public string Password
            {
                get
                {
                    return base["password"] as string;
                }
                set
                {
                    base["password"] = value;
                }
            }

            [ConfigurationProperty("url", DefaultValue = "")]
            public string Url
            {
                get
                {
                    return base["url"] as string;
                }
                set
                {
                    base["url"] = value;
                }
            }
        }

        /// <summary>
        /// Holds the directory connection and sync values, mixing string, bool and DateTime
        /// properties, each read back through the same keyed indexer.
        /// </summary>
        public class ActiveDirectoryConfigurationElement : ConfigurationElement
        {
            [ConfigurationProperty("username", DefaultValue = "")]
            public string Username
            {
                get
                {
                    return base["username"] as string;
                }
                set
                {
                    base["username"] = value;
                }
            }

            [ConfigurationProperty("password", DefaultValue = "")]
            public string Password
            {
                get
                {
                    return base["password"] as string;
                }
                set
                {
                    base["password"] = value;
                }
            }

            [ConfigurationProperty("domain", DefaultValue = "")]
            public string Domain
            {
                get
                {
                    return base["domain"] as string;
                }
                set
                {
                    base["domain"] = value;
                }
            }

            [ConfigurationProperty("hostname", DefaultValue = "")]
            public string Hostname
            {
                get
                {
                    return base["hostname"] as string;
                }
                set
                {
                    base["hostname"] = value;
                }
            }

            [ConfigurationProperty("ipAddress", DefaultValue = "")]
            public string IpAddress
            {
                get
                {
                    return base["ipAddress"] as string;
                }
                set
                {
                    base["ipAddress"] = value;
                }
            }

            /// <summary>
            /// The token is held as text; when the attribute is absent it reads as an empty string.
            /// </summary>
            [ConfigurationProperty("deltaSearchToken", DefaultValue = "")]
            public string DeltaSearchToken
            {
                get
                {
                    return base["deltaSearchToken"] as string;
                }
                set
                {
                    base["deltaSearchToken"] = value;
                }
            }

            [ConfigurationProperty("nextPollTime", DefaultValue = "")]
            public DateTime NextPollTime
            {
                get
                {
                    // The getter unboxes with a direct cast because as cannot be applied to a
                    // value type, so a stored object that is not a DateTime throws
                    // InvalidCastException instead of yielding a default.
                    return (DateTime)base["nextPollTime"];
                }
                set
                {
                    base["nextPollTime"] = value;
                }
            }

            /// <summary>
            /// This property is stored and read like NextPollTime, and its getter follows the same
            /// cast rule.
            /// </summary>
            [ConfigurationProperty("nextFullSync", DefaultValue = "")]
            public DateTime NextFullSync
            {
                get
                {
                    return (DateTime)base["nextFullSync"];
                }
                set
                {
                    base["nextFullSync"] = value;
                }
            }

            [ConfigurationProperty("allGroupsQuery", DefaultValue = "")]
            public string AllGroupsQuery
            {
                get
                {
                    return base["allGroupsQuery"] as string;
                }
                set
                {
                    base["allGroupsQuery"] = value;
                }
            }

            /// <summary>
            /// Reading this property can write to the element: when no value is stored, the getter
            /// first saves false, so the unboxing cast that follows never meets null.
            /// </summary>
            [ConfigurationProperty("usePrincipalContext", DefaultValue = false)]
            public bool UsePrincipalContext
            {
                get
                {
                    if (base["usePrincipalContext"] == null)
                    {
                        base["usePrincipalContext"] = false;
                    }
                    return (bool)base["usePrincipalContext"];
                }
                set
                {
                    base["usePrincipalContext"] = value;
                }
            }

            /// <summary>
            /// The port is kept as a string whose default "389" is the standard LDAP port, so any
            /// numeric use needs a parse.
            /// </summary>
            [ConfigurationProperty("adPort", DefaultValue = "389")]
            public string ADPort
            {
                get
                {
                    return base["adPort"] as string;
                }
                set
                {
                    base["adPort"] = value;
                }
            }

            /// <summary>
            /// Both partial sync settings are strings with empty defaults, so readers cannot tell
            /// an absent attribute from one set to an empty string.
            /// </summary>
            [ConfigurationProperty("partialSyncServer", DefaultValue = "")]
            public string PartialSyncServer
            {
                get
                {
                    return base["partialSyncServer"] as string;
                }
                set
                {
                    base["partialSyncServer"] = value;
                }
            }

            [ConfigurationProperty("partialSyncRoot", DefaultValue = "")]
            public string PartialSyncRoot
            {
                get
                {
                    return base["partialSyncRoot"] as string;
                }
                set
                {
                    base["partialSyncRoot"] = value;
                }
            }

            /// <summary>
            /// This property uses the same null guard as UsePrincipalContext: a read with no stored
            /// value stores false and returns it.
            /// </summary>
            [ConfigurationProperty("searchSubGroupsForUsers", DefaultValue = false)]
            public bool SearchSubGroupsForUsers
            {
                get
                {
                    if (base["searchSubGroupsForUsers"] == null)
                    {
                        base["searchSubGroupsForUsers"] = false;
                    }
                    return (bool)base["searchSubGroupsForUsers"];
                }
                set
                {
                    base["searchSubGroupsForUsers"] = value;
                }
            }

        }



    }
}
