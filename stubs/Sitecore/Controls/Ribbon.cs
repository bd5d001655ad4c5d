// Stand-in for Sitecore's ribbon and page web controls (Sitecore.Web.UI.WebControls(.Ribbons),
// Sitecore.Shell.Web.UI.WebControls): the ribbon renders the item tree under the page's
// CommandContext.RibbonSourceUri (Strip > Chunk > Large/Small Button | Panel) and asks each
// button's command for its state and click message.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.UI;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Resources;
using Sitecore.Shell.Framework.Commands;
using Sitecore.Shell.Web.UI.WebControls;

namespace Sitecore.Web.UI.WebControls
{
    public static class HtmlUtil
    {
        public static string RenderControl(System.Web.UI.Control control)
        {
            var sw = new StringWriter();
            using (var writer = new HtmlTextWriter(sw))
            {
                control.RenderControl(writer);
            }
            return sw.ToString();
        }
    }

    public class ScriptFile
    {
        public string Src { get; set; }
    }

    public class StylesheetFile
    {
        public string Src { get; set; }
    }

    /// <summary>The request's script and stylesheet files, written where this control is placed.</summary>
    public class PageScriptManager : System.Web.UI.Control
    {
        public static List<ScriptFile> ScriptFiles => PerRequest<ScriptFile>("sc_ScriptFiles");

        public static List<StylesheetFile> StylesheetFiles => PerRequest<StylesheetFile>("sc_StylesheetFiles");

        private static List<T> PerRequest<T>(string key)
        {
            var items = HttpContext.Current?.Items;
            if (items == null) return new List<T>();
            if (!(items[key] is List<T> list))
            {
                items[key] = list = new List<T>();
            }
            return list;
        }

        protected override void Render(HtmlTextWriter writer)
        {
            foreach (var file in StylesheetFiles)
            {
                writer.Write("<link rel=\"stylesheet\" type=\"text/css\" href=\"" + HttpUtility.HtmlAttributeEncode(file.Src) + "\" />");
            }
            foreach (var file in ScriptFiles)
            {
                writer.Write("<script type=\"text/javascript\" src=\"" + HttpUtility.HtmlAttributeEncode(file.Src) + "\"></script>");
            }
        }
    }
}

namespace Sitecore.Web.UI.WebControls.Ribbons
{
    public class Ribbon : System.Web.UI.Control
    {
        /// <summary>Taken from the nearest IHasCommandContext (the page).</summary>
        private CommandContext GetContext()
        {
            for (System.Web.UI.Control c = this; c != null; c = c.Parent)
            {
                if (c is IHasCommandContext owner) return owner.GetCommandContext();
            }
            return null;
        }

        protected override void Render(HtmlTextWriter writer)
        {
            var context = GetContext();
            var uri = context?.RibbonSourceUri;
            Item root = uri == null ? null : Database.GetItem(uri);
            writer.AddAttribute(HtmlTextWriterAttribute.Id, ID ?? "Ribbon");
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "scRibbon");
            writer.RenderBeginTag(HtmlTextWriterTag.Div);
            if (root != null)
            {
                var strips = Children(root, "Strip").ToList();
                writer.AddAttribute(HtmlTextWriterAttribute.Class, "scRibbonNavigator");
                writer.RenderBeginTag(HtmlTextWriterTag.Div);
                for (int i = 0; i < strips.Count; i++)
                {
                    string id = "Nav_" + strips[i].ID.ToShortID();
                    writer.AddAttribute(HtmlTextWriterAttribute.Id, id);
                    writer.AddAttribute(HtmlTextWriterAttribute.Class, i == 0 ? "scRibbonNavigatorButton scRibbonNavigatorButtonActive" : "scRibbonNavigatorButton");
                    writer.AddAttribute(HtmlTextWriterAttribute.Href, "#");
                    writer.AddAttribute(HtmlTextWriterAttribute.Onclick, "javascript:return scContent.onRibbonNavigatorButtonClick(this,event,'Strip_" + strips[i].ID.ToShortID() + "')");
                    writer.RenderBeginTag(HtmlTextWriterTag.A);
                    writer.WriteEncodedText(strips[i]["Header"]);
                    writer.RenderEndTag();
                }
                writer.RenderEndTag();
                for (int i = 0; i < strips.Count; i++)
                {
                    writer.AddAttribute(HtmlTextWriterAttribute.Id, "Strip_" + strips[i].ID.ToShortID());
                    writer.AddAttribute(HtmlTextWriterAttribute.Class, "scRibbonStrip");
                    if (i > 0) writer.AddStyleAttribute(HtmlTextWriterStyle.Display, "none");
                    writer.RenderBeginTag(HtmlTextWriterTag.Div);
                    foreach (var chunk in Children(strips[i], "Chunk"))
                    {
                        RenderChunk(writer, chunk, context);
                    }
                    writer.RenderEndTag();
                }
            }
            writer.RenderEndTag();
        }

        private static IEnumerable<Item> Children(Item item, params string[] templateNames) =>
            item.Children.Where(c => templateNames.Contains(c.TemplateName, StringComparer.OrdinalIgnoreCase));

        private void RenderChunk(HtmlTextWriter writer, Item chunk, CommandContext context)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Id, "Chunk_" + chunk.ID.ToShortID());
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "scRibbonChunk");
            writer.RenderBeginTag(HtmlTextWriterTag.Div);
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "scRibbonChunkButtons");
            writer.RenderBeginTag(HtmlTextWriterTag.Div);
            foreach (var child in Children(chunk, "Large Button", "Small Button", "Panel"))
            {
                if (child.TemplateName.Equals("Panel", StringComparison.OrdinalIgnoreCase))
                {
                    var type = Type.GetType(child["Type"], false);
                    if (type != null && Activator.CreateInstance(type) is RibbonPanel panel)
                    {
                        panel.Render(writer, this, child, context);
                    }
                }
                else
                {
                    RenderButton(writer, child, context, child.TemplateName.StartsWith("Large", StringComparison.OrdinalIgnoreCase));
                }
            }
            writer.RenderEndTag();
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "scRibbonChunkHeader");
            writer.RenderBeginTag(HtmlTextWriterTag.Div);
            writer.WriteEncodedText(chunk["Header"]);
            writer.RenderEndTag();
            writer.RenderEndTag();
        }

        private void RenderButton(HtmlTextWriter writer, Item button, CommandContext context, bool large)
        {
            string click = button["Click"];
            int paren = click.IndexOf('(');
            var command = click.Length == 0 ? null : CommandManager.GetCommand(paren < 0 ? click : click.Substring(0, paren));
            var state = command == null ? CommandState.Enabled : command.QueryState(context);
            if (state == CommandState.Hidden) return;
            string message = command == null ? click : command.GetClick(context, click);
            string css = large ? "scRibbonToolbarLargeButton" : "scRibbonToolbarSmallButton";
            if (state == CommandState.Disabled) css += " scRibbonToolbarButtonDisabled";
            if (state == CommandState.Down) css += " scRibbonToolbarButtonDown";
            writer.AddAttribute(HtmlTextWriterAttribute.Id, "B" + button.ID.ToShortID());
            writer.AddAttribute(HtmlTextWriterAttribute.Class, css);
            writer.AddAttribute(HtmlTextWriterAttribute.Href, "#");
            writer.AddAttribute(HtmlTextWriterAttribute.Title, button["Tooltip"]);
            if (state != CommandState.Disabled && !string.IsNullOrEmpty(message))
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Onclick, "javascript:return scForm.postEvent(this,event,'" + HttpUtility.JavaScriptStringEncode(message) + "')");
            }
            writer.RenderBeginTag(HtmlTextWriterTag.A);
            int size = large ? 32 : 16;
            new ImageBuilder { Src = button["Icon"], Width = size, Height = size, Class = large ? "scRibbonToolbarLargeButtonIcon" : "scRibbonToolbarSmallButtonIcon" }.ToString(writer);
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "header");
            writer.RenderBeginTag(HtmlTextWriterTag.Span);
            writer.WriteEncodedText(button["Header"]);
            writer.RenderEndTag();
            writer.RenderEndTag();
        }
    }
}

namespace Sitecore.Shell.Web.UI.WebControls
{
    /// <summary>A ribbon panel item names a subclass in its Type field; it renders itself.</summary>
    public abstract class RibbonPanel
    {
        public abstract void Render(HtmlTextWriter output, Sitecore.Web.UI.WebControls.Ribbons.Ribbon ribbon, Item button, CommandContext context);

        /// <summary>The gallery button of a list panel ("ID_more"), which runs the given click.</summary>
        protected void RenderPanelButtons(HtmlTextWriter output, string id, string click)
        {
            output.AddAttribute(HtmlTextWriterAttribute.Class, "scRibbonGalleryButtons");
            output.RenderBeginTag(HtmlTextWriterTag.Div);
            output.AddAttribute(HtmlTextWriterAttribute.Id, id + "_more");
            output.AddAttribute(HtmlTextWriterAttribute.Class, "scRibbonGalleryButton");
            output.AddAttribute(HtmlTextWriterAttribute.Href, "#");
            output.AddAttribute(HtmlTextWriterAttribute.Onclick, click);
            output.RenderBeginTag(HtmlTextWriterTag.A);
            new ImageBuilder { Src = "Images/ribbondropdown.gif", Alt = "More" }.ToString(output);
            output.RenderEndTag();
            output.RenderEndTag();
        }
    }
}
