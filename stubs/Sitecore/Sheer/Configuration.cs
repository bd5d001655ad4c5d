// Stand-in for Sitecore's configuration: reads the add-on's include file
// (<site>/App_Config/Include/Avtor.config, or the file named by the appSetting Avtor.ConfigFile)
// for commands, client pipelines, event handlers (read by Sitecore.Events) and settings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml;
using Sitecore.Data;

namespace Sitecore.Configuration
{
    public static class Factory
    {
        private static XmlDocument _configuration;

        private static XmlDocument Configuration
        {
            get
            {
                if (_configuration == null)
                {
                    var document = new XmlDocument();
                    string path = ConfigFile();
                    if (path != null)
                    {
                        document.Load(path);
                    }
                    _configuration = document;
                }
                return _configuration;
            }
        }

        private static string ConfigFile()
        {
            string setting = System.Configuration.ConfigurationManager.AppSettings["Avtor.ConfigFile"];
            if (!string.IsNullOrEmpty(setting))
            {
                return setting;
            }
            string path = Path.Combine(HttpRuntime.AppDomainAppId != null ? HttpRuntime.AppDomainAppPath : AppDomain.CurrentDomain.BaseDirectory, "App_Config", "Include", "Avtor.config");
            return File.Exists(path) ? path : null;
        }

        // Nodes below /configuration/sitecore, e.g. "commands/command".
        internal static IEnumerable<XmlElement> GetConfigNodes(string xpath)
        {
            string full = string.Join("|", xpath.Split('|').Select(p => "/configuration/sitecore/" + p));
            return Configuration.DocumentElement == null ? Enumerable.Empty<XmlElement>() : Configuration.SelectNodes(full).OfType<XmlElement>();
        }

        // "Namespace.Class, Assembly": looked up among the loaded assemblies when not found directly.
        internal static Type GetType(string typeName)
        {
            Type type = Type.GetType(typeName);
            if (type == null)
            {
                string name = typeName.Split(',')[0].Trim();
                type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).FirstOrDefault(t => t != null);
            }
            return type ?? throw new TypeLoadException("Could not resolve type: " + typeName);
        }

        public static Database GetDatabase(string name) => Database.GetDatabase(name);

        internal static string GetSetting(string name)
        {
            return GetConfigNodes("settings/setting").LastOrDefault(s => s.GetAttribute("name") == name)?.GetAttribute("value");
        }
    }

    // Sitecore's default values; a <setting name="..." value="..."/> in the config overrides them.
    public static class Settings
    {
        public static string GetSetting(string name, string defaultValue) => Factory.GetSetting(name) ?? defaultValue;

        public static bool GetBoolSetting(string name, bool defaultValue) => bool.TryParse(Factory.GetSetting(name), out bool value) ? value : defaultValue;

        public static string ItemNameValidation => GetSetting("ItemNameValidation", @"^[\w\*\$][\w\s\-\$]*(\(\d{1,}\)){0,1}$");

        public static int MaxItemNameLength => int.TryParse(Factory.GetSetting("MaxItemNameLength"), out int value) ? value : 100;

        public static bool RecycleBinActive => GetBoolSetting("RecycleBinActive", true);

        public static string DefaultIcon => GetSetting("DefaultIcon", "Applications/16x16/document.png");

        // A time zone id of the host's system; empty means the machine's own zone.
        public static TimeZoneInfo ServerTimeZone => string.IsNullOrEmpty(GetSetting("ServerTimeZone", "")) ? TimeZoneInfo.Local : TimeZoneInfo.FindSystemTimeZoneById(GetSetting("ServerTimeZone", ""));

        public static class ItemCloning
        {
            public static bool Enabled => GetBoolSetting("ItemCloning.Enabled", true);
        }

        public static class Publishing
        {
            public static bool Enabled => GetBoolSetting("Publishing.Enabled", true);
        }

        public static class HtmlEditor
        {
            public static bool RemoveScripts => GetBoolSetting("HtmlEditor.RemoveScripts", true);
        }

        public static class ContentEditor
        {
            public static bool CheckSecurityOnTreeNodes => GetBoolSetting("ContentEditor.CheckSecurityOnTreeNodes", true);
        }
    }

    public static class State
    {
        public static class Client
        {
            // The shell here is the desktop with its own windows, never separate browser windows.
            public static bool UsesBrowserWindows => false;
        }
    }
}

namespace Sitecore.Jobs.AsyncUI
{
    // The add-on imports this namespace without using its members.
    public static class JobContext
    {
    }
}
