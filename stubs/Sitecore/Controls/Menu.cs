// Stand-in for Sitecore's Sheer menus (Sitecore.Web.UI.HtmlControls.Menu/MenuItem/MenuDivider):
// a menu is a control tree rendered as nested lists; a menu item's click posts its message.
using System.Web;
using System.Web.UI;
using Sitecore.Resources;

namespace Sitecore.Web.UI.HtmlControls
{
    public enum MenuItemType
    {
        Normal,
        Check,
        Radio
    }

    public class Menu : Control
    {
        public MenuItem Add(string id, string header, string icon, string hotkey, string click, bool check, string radiogroup, MenuItemType type)
        {
            // The radiogroup argument is ignored in this stub, unlike Sitecore's Menu.Add, which
            // keeps it on the item as its radio group.
            var item = new MenuItem { ID = id, Header = header, Icon = icon, Hotkey = hotkey, Click = click, Checked = check, Type = type };
            Controls.Add(item);
            return item;
        }

        public MenuDivider AddDivider()
        {
            var divider = new MenuDivider();
            Controls.Add(divider);
            return divider;
        }

        protected override void Render(HtmlTextWriter writer)
        {
            Class = Class ?? "scMenu";
            AddAttributes(writer);
            writer.RenderBeginTag(HtmlTextWriterTag.Ul);
            RenderChildren(writer);
            writer.RenderEndTag();
        }
    }

    public class MenuItem : Control
    {
        public string Header { get; set; }
        public string Icon { get; set; }
        public string Click { get; set; }
        public string Hotkey { get; set; }
        public bool Checked { get; set; }
        public MenuItemType Type { get; set; }

        // Set by ContextMenu.Build: the item then shows the state of the command that its click
        // names when it is rendered (after the caller may have rewritten the click).
        internal Shell.Framework.Commands.CommandContext CommandContext { get; set; }

        protected override void Render(HtmlTextWriter writer)
        {
            var command = CommandContext == null ? null : Shell.Framework.Commands.CommandManager.GetCommand(Click);
            var state = command == null ? Shell.Framework.Commands.CommandState.Enabled : command.QueryState(CommandContext);
            if (state == Shell.Framework.Commands.CommandState.Hidden) return;
            Disabled |= state == Shell.Framework.Commands.CommandState.Disabled;
            string css = "scMenuItem";
            if (Controls.Count > 0) css += " scMenuSubmenu";
            if (Type != MenuItemType.Normal && Checked) css += " scMenuItemChecked";
            if (Disabled) css += " scMenuItemDisabled";
            if (!string.IsNullOrEmpty(ID)) writer.AddAttribute(HtmlTextWriterAttribute.Id, ID);
            writer.AddAttribute(HtmlTextWriterAttribute.Class, css);
            if (!Disabled && !string.IsNullOrEmpty(Click))
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Onclick, "javascript:return scForm.postEvent(this,event,'" + HttpUtility.JavaScriptStringEncode(Click) + "')");
            }
            writer.RenderBeginTag(HtmlTextWriterTag.Li);
            if (!string.IsNullOrEmpty(Icon))
            {
                new ImageBuilder { Src = Icon, Width = 16, Height = 16, Class = "scMenuItemIcon" }.ToString(writer);
            }
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "scMenuItemCaption");
            writer.RenderBeginTag(HtmlTextWriterTag.Span);
            writer.WriteEncodedText(Header ?? string.Empty);
            writer.RenderEndTag();
            if (!string.IsNullOrEmpty(Hotkey))
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Class, "scMenuItemHotkey");
                writer.RenderBeginTag(HtmlTextWriterTag.Span);
                writer.WriteEncodedText(Hotkey);
                writer.RenderEndTag();
            }
            if (Controls.Count > 0)
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Class, "scMenu scSubmenu");
                writer.RenderBeginTag(HtmlTextWriterTag.Ul);
                RenderChildren(writer);
                writer.RenderEndTag();
            }
            writer.RenderEndTag();
        }
    }

    public class MenuDivider : Control
    {
        protected override void Render(HtmlTextWriter writer)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "scMenuDivider");
            writer.RenderBeginTag(HtmlTextWriterTag.Li);
            writer.RenderEndTag();
        }
    }
}
