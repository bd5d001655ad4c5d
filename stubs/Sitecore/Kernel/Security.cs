// Stand-in for Sitecore's security: users (from users.xml) with in-memory profiles, and
// security switches. Access rules come from the items' __Security fields; sign-in is not rebuilt.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Web;
using System.Xml.Linq;
using Sitecore.Data;

namespace Sitecore.Security.Accounts
{
    public class User
    {
        private static readonly Dictionary<string, User> _users = new Dictionary<string, User>(StringComparer.OrdinalIgnoreCase);
        private static Dictionary<string, bool> _registry;

        private User(string name, bool isAdministrator)
        {
            Name = name;
            IsAdministrator = isAdministrator;
            Profile = new UserProfile();
            Identity = new GenericIdentity(name);
        }

        public string Name { get; }
        public string LocalName => Name.Substring(Name.IndexOf('\\') + 1);
        public bool IsAdministrator { get; }
        public UserProfile Profile { get; }
        public IIdentity Identity { get; }

        /// <summary>Users defined in the host data; other names are plain non-admin users.</summary>
        public static User FromName(string name, bool isAuthenticated)
        {
            lock (_users)
            {
                User user;
                if (!_users.TryGetValue(name, out user))
                {
                    bool admin;
                    _users[name] = user = new User(name, Registry.TryGetValue(name, out admin) && admin);
                }
                return user;
            }
        }

        private static Dictionary<string, bool> Registry
        {
            get
            {
                if (_registry == null)
                {
                    var registry = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                    var folder = System.Configuration.ConfigurationManager.AppSettings["Avtor.ItemsFolder"];
                    var file = Path.Combine(string.IsNullOrEmpty(folder) ? Path.Combine(HttpRuntime.AppDomainAppPath ?? AppDomain.CurrentDomain.BaseDirectory, "App_Data", "items") : folder, "users.xml");
                    if (File.Exists(file))
                    {
                        foreach (var user in XDocument.Load(file).Root.Elements("user"))
                        {
                            registry[(string)user.Attribute("name")] = (string)user.Attribute("admin") == "true";
                        }
                    }
                    _registry = registry;
                }
                return _registry;
            }
        }

        public override string ToString() => Name;
    }

    /// <summary>Custom properties kept in memory for the life of the process.</summary>
    public class UserProfile
    {
        private readonly Dictionary<string, string> _properties = new Dictionary<string, string>();

        public System.Globalization.CultureInfo Culture { get; } = System.Globalization.CultureInfo.GetCultureInfo("en-US");

        public string GetCustomProperty(string name)
        {
            string value;
            lock (_properties) return _properties.TryGetValue(name, out value) ? value : null;
        }

        public void SetCustomProperty(string name, string value)
        {
            lock (_properties) _properties[name] = value;
        }

        public void Save()
        {
        }
    }
}

namespace Sitecore.Security
{
    public static class SecurityHelper
    {
        /// <summary>True when the application item exists in core and a user is set.</summary>
        public static bool CanRunApplication(string application) =>
            Context.User != null && Client.CoreDatabase.GetItem("/sitecore/content/Applications/" + application) != null;

        /// <summary>The user's read right on that core item (the shell's own items), as ItemAccess answers it.</summary>
        public static bool HasAccessTo(ID itemID) => Client.CoreDatabase.GetItem(itemID)?.Access.CanRead() ?? false;
    }
}

namespace Sitecore.SecurityModel
{
    public enum SecurityCheck
    {
        Disable,
        Enable
    }

    /// <summary>While alive, every access check passes.</summary>
    public class SecurityDisabler : IDisposable
    {
        [ThreadStatic]
        internal static bool Active;

        private readonly bool _previous = Active;

        public SecurityDisabler()
        {
            Active = true;
        }

        public void Dispose() => Active = _previous;
    }
}
