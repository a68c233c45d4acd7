// Stand-in for System.DirectoryServices.ActiveDirectory, which throws NotImplementedException under
// Mono: the schema's classes and their attributes, read from the schema partition over LDAP.
using System;
using System.Collections;
using System.Collections.Generic;
using DirectoryServices.StandIn;

namespace System.DirectoryServices.ActiveDirectory
{
    public enum DirectoryContextType
    {
        Domain = 0,
        Forest = 1,
        DirectoryServer = 2
    }

    /// <summary>A server as "host[:port]" and the credentials to bind with.</summary>
    public class DirectoryContext
    {
        /// <summary>
        /// contextType is ignored, so name is always taken as a server address; in .NET the type
        /// says whether name is a domain, a forest or a server.
        /// </summary>
        public DirectoryContext(DirectoryContextType contextType, string name, string username, string password)
        {
            Name = name;
            Username = username;
            Password = password;
        }

        internal string Name { get; private set; }
        internal string Username { get; private set; }
        internal string Password { get; private set; }
    }

    public class ActiveDirectorySchema
    {
        private readonly DirectoryContext context;

        private ActiveDirectorySchema(DirectoryContext context)
        {
            this.context = context;
        }

        public static ActiveDirectorySchema GetSchema(DirectoryContext context)
        {
            return new ActiveDirectorySchema(context);
        }

        /// <summary>Throws when the schema has no class of that name.</summary>
        public ActiveDirectorySchemaClass FindClass(string ldapDisplayName)
        {
            var ldap = Ldap.Open(context.Name, context.Username, context.Password);
            var names = new List<string>();
            var schema = ldap.RootAttribute("schemaNamingContext");
            if (!Collect(ldap, schema, ldapDisplayName, new HashSet<string>(StringComparer.OrdinalIgnoreCase), names))
                throw new ArgumentException("The schema has no class " + ldapDisplayName);
            return new ActiveDirectorySchemaClass(names);
        }

        private static Entry Read(Ldap ldap, string schema, string className)
        {
            var found = ldap.Search(schema, Ldap.Subtree, "(&(objectClass=classSchema)(lDAPDisplayName=" + className + "))", null, 0);
            return found.Count > 0 ? found[0] : null;
        }

        /// <summary>
        /// The mandatory and optional attributes of the class, of its superclasses and of its
        /// auxiliary classes, each named once. False when the schema has no such class.
        /// </summary>
        private static bool Collect(Ldap ldap, string schema, string className, HashSet<string> seenClasses, List<string> names)
        {
            if (!seenClasses.Add(className))
                return true;
            var entry = Read(ldap, schema, className);
            if (entry == null)
                return false;
            foreach (var attributeList in new[] { "systemMustContain", "mustContain", "systemMayContain", "mayContain" })
                foreach (var name in entry.All(attributeList))
                    if (!names.Contains(name))
                        names.Add(name);
            foreach (var related in new[] { "subClassOf", "systemAuxiliaryClass", "auxiliaryClass" })
                foreach (var name in entry.All(related))
                    Collect(ldap, schema, name, seenClasses, names);
            return true;
        }
    }

    public class ActiveDirectorySchemaClass
    {
        private readonly List<string> propertyNames;

        internal ActiveDirectorySchemaClass(List<string> propertyNames)
        {
            this.propertyNames = propertyNames;
        }

        public ReadOnlyActiveDirectorySchemaPropertyCollection GetAllProperties()
        {
            var properties = new List<ActiveDirectorySchemaProperty>();
            foreach (var name in propertyNames)
                properties.Add(new ActiveDirectorySchemaProperty { Name = name });
            return new ReadOnlyActiveDirectorySchemaPropertyCollection(properties);
        }
    }

    public class ActiveDirectorySchemaProperty
    {
        public string Name { get; internal set; }
    }

    public class ReadOnlyActiveDirectorySchemaPropertyCollection : IEnumerable
    {
        private readonly List<ActiveDirectorySchemaProperty> properties;

        internal ReadOnlyActiveDirectorySchemaPropertyCollection(List<ActiveDirectorySchemaProperty> properties)
        {
            this.properties = properties;
        }

        public IEnumerator GetEnumerator()
        {
            return properties.GetEnumerator();
        }
    }
}
