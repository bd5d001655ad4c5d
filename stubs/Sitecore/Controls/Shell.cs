// Stand-in for Sitecore's content editor helpers: user options (Sitecore.Shell.UserOptions),
// gutter renderers (Sitecore.Shell.Applications.ContentEditor.Gutters), the rich text editor URL,
// gallery sizes, lookup sources (Sitecore.Web.UI.HtmlControls.Data) and the login check.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Resources;
using Sitecore.Text;
using Sitecore.Web;
using Sitecore.Web.UI.HtmlControls;

namespace Sitecore.Shell.UserOptions
{
    public static class ContentEditor
    {
        private const string Prefix = "/Current_User/UserOptions.ContentEditor.";

        public static bool ShowRawValues
        {
            get => Registry.GetBool(Prefix + "ShowRawValues", false);
            set => Registry.SetBool(Prefix + "ShowRawValues", value);
        }

        public static bool ShowGutter => Registry.GetBool(Prefix + "ShowGutter", true);
    }

    public static class View
    {
        public static bool ShowHiddenItems => Registry.GetBool("/Current_User/UserOptions.View.ShowHiddenItems", false);
    }
}

namespace Sitecore.Shell.Web
{
    public static class ShellPage
    {
        public static bool IsLoggedIn() => Sitecore.Context.User != null;
    }
}

namespace Sitecore.Shell.Applications.ContentEditor
{
    /// <summary>An XML field value (e.g. a link): its root element, or null when empty or not XML.</summary>
    public class XmlValue
    {
        public XmlValue(string xml, string root)
        {
            if (string.IsNullOrEmpty(xml)) return;
            try
            {
                var document = new XmlDocument();
                document.LoadXml(xml);
                Xml = document.DocumentElement;
            }
            catch (XmlException)
            {
            }
        }

        public XmlElement Xml { get; }

        public string GetAttribute(string name) => Xml?.GetAttribute(name) ?? string.Empty;

        public override string ToString() => Xml?.OuterXml ?? string.Empty;
    }
}

namespace Sitecore.Shell.Applications.ContentEditor.Gutters
{
    public class GutterIconDescriptor
    {
        public string Icon { get; set; }
        public string Tooltip { get; set; }
    }

    /// <summary>Gives the gutter icon of an item, or null for none.</summary>
    public abstract class GutterRenderer
    {
        protected internal abstract GutterIconDescriptor GetIconDescriptor(Item item);
    }

    /// <summary>Renderers are the core items under the Gutters folder; the active ones are kept per user.</summary>
    public static class GutterManager
    {
        private const string GuttersPath = "/sitecore/content/Applications/Content Editor/Gutters";
        private const string ActiveKey = "/Current_User/Content Editor/Gutters/Active";

        public static Item[] GetRendererItems() =>
            Database.GetDatabase("core")?.GetItem(GuttersPath)?.Children.ToArray() ?? new Item[0];

        public static List<ID> GetActiveRendererIDs() =>
            Registry.GetString(ActiveKey).Split('|').Where(ID.IsID).Select(ID.Parse).ToList();

        public static void ToggleActiveRendererID(ID id)
        {
            var ids = GetActiveRendererIDs();
            if (!ids.Remove(id))
            {
                ids.Add(id);
            }
            Registry.SetString(ActiveKey, string.Join("|", ids));
        }

        public static List<GutterRenderer> GetRenderers()
        {
            var active = GetActiveRendererIDs();
            var result = new List<GutterRenderer>();
            foreach (var item in GetRendererItems().Where(i => active.Contains(i.ID)))
            {
                var type = Type.GetType(item["Type"], false);
                if (type != null && Activator.CreateInstance(type) is GutterRenderer renderer)
                {
                    result.Add(renderer);
                }
            }
            return result;
        }

        public static string Render(List<GutterRenderer> renderers, Item item)
        {
            var html = new StringBuilder();
            foreach (var renderer in renderers)
            {
                var icon = renderer.GetIconDescriptor(item);
                if (icon != null)
                {
                    html.Append(new ImageBuilder { Src = icon.Icon, Width = 16, Height = 16, Alt = icon.Tooltip, Class = "scContentTreeNodeGutterIcon" });
                }
            }
            return html.ToString();
        }
    }

    public class LockStatus : GutterRenderer
    {
        protected internal override GutterIconDescriptor GetIconDescriptor(Item item)
        {
            if (!item.Locking.IsLocked())
            {
                return null;
            }
            return item.Locking.HasLock()
                ? new GutterIconDescriptor { Icon = "Office/16x16/lock.png", Tooltip = "You have locked this item." }
                : new GutterIconDescriptor { Icon = "Office/16x16/lock_red.png", Tooltip = "Locked by " + item.Locking.GetOwnerWithoutDomain() };
        }
    }

    public class WorkflowState : GutterRenderer
    {
        protected internal override GutterIconDescriptor GetIconDescriptor(Item item)
        {
            string stateId = item["__Workflow state"];
            var state = ID.IsID(stateId) ? item.Database.GetItem(ID.Parse(stateId)) : null;
            if (state == null)
            {
                return null;
            }
            string icon = state.Appearance.Icon;
            return new GutterIconDescriptor
            {
                Icon = string.IsNullOrEmpty(icon) ? "Office/16x16/document_exchange.png" : icon,
                Tooltip = "Workflow state: " + state.DisplayName
            };
        }
    }
}

namespace Sitecore.Shell.Applications.ContentEditor.RichTextEditor
{
    /// <summary>The editor page URL; the field's value and source travel in a URL handle.</summary>
    public class RichTextEditorUrl
    {
        public enum HtmlConversion
        {
            None
        }

        public HtmlConversion Conversion { get; set; }
        public bool Disabled { get; set; }
        public string FieldID { get; set; }
        public string ID { get; set; }
        public string ItemID { get; set; }
        public string Language { get; set; }
        public string Mode { get; set; }
        public bool ShowInFrameBasedDialog { get; set; }
        public string Source { get; set; }
        public string Url { get; set; }
        public string Value { get; set; }
        public string Version { get; set; }

        /// <summary>The handle id of the last GetUrl.</summary>
        public string Handle { get; private set; }

        public UrlString GetUrl()
        {
            var url = new UrlString(string.IsNullOrEmpty(Url) ? "/sitecore/shell/Controls/Rich Text Editor/Default.aspx" : Url);
            url.Add("id", ItemID ?? string.Empty);
            url.Add("fld", FieldID ?? string.Empty);
            url.Add("ed", ID ?? string.Empty);
            url.Add("la", Language ?? string.Empty);
            url.Add("vs", Version ?? string.Empty);
            url.Add("mo", Mode ?? string.Empty);
            url.Add("di", Disabled ? "1" : "0");
            var handle = new UrlHandle();
            handle["so"] = Source ?? string.Empty;
            handle["html"] = Value ?? string.Empty;
            handle["co"] = Conversion.ToString();
            handle["fbd"] = ShowInFrameBasedDialog ? "1" : "0";
            handle.Add(url);
            Handle = handle.Handle;
            return url;
        }
    }
}

namespace Sitecore.Shell.Applications.ContentEditor.Galleries
{
    public static class GalleryManager
    {
        /// <summary>Overrides the defaults with a size the user saved for this gallery, if any.</summary>
        public static void GetGallerySize(string id, ref string width, ref string height)
        {
            var savedWidth = Registry.GetString("/Current_User/Galleries/" + id + "/Width");
            var savedHeight = Registry.GetString("/Current_User/Galleries/" + id + "/Height");
            width = savedWidth.Length > 0 ? savedWidth : width;
            height = savedHeight.Length > 0 ? savedHeight : height;
        }
    }
}

namespace Sitecore.Web.UI.HtmlControls.Data
{
    /// <summary>
    /// The items a list field offers: the children of the source path or ID, or for
    /// "query:path/*" the children and for "query:path" the item ("." is the current item).
    /// </summary>
    public static class LookupSources
    {
        public static Item[] GetItems(Item current, string source)
        {
            if (current == null || string.IsNullOrEmpty(source))
            {
                return new Item[0];
            }
            if (source.Contains("=") && !source.StartsWith("query:", StringComparison.OrdinalIgnoreCase))
            {
                WebUtil.ParseQueryString(source, true).TryGetValue("DataSource", out source);
                if (string.IsNullOrEmpty(source)) return new Item[0];
            }
            // Only path forms are read after "query:" here, unlike Sitecore, which evaluates that
            // text as a Sitecore query, so axes or predicates in a source find no item in this
            // stub.
            bool query = source.StartsWith("query:", StringComparison.OrdinalIgnoreCase);
            string path = query ? source.Substring(6).Trim() : source;
            bool children = !query || path.EndsWith("/*");
            path = path.EndsWith("/*") ? path.Substring(0, path.Length - 2) : path;
            if (path == "." || path.StartsWith("./"))
            {
                path = current.Paths.FullPath + path.Substring(1);
            }
            var item = current.Database.GetItem(path, current.Language);
            if (item == null) return new Item[0];
            return children ? item.Children.ToArray() : new[] { item };
        }
    }
}
