// Stand-in for Sitecore's shell framework: commands registered in the config (case-insensitive),
// the dispatcher that runs them for a message, the content-editor context menu and the shell's
// window, history and item helpers.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Xml;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Web.UI.HtmlControls;
using Sitecore.Web.UI.Sheer;

namespace Sitecore.Shell.Framework.Commands
{
    public enum CommandState
    {
        Enabled,
        Disabled,
        Hidden,
        Down
    }

    public class CommandContext
    {
        public CommandContext()
            : this(new Item[0])
        {
        }

        public CommandContext(Item item)
            : this(item == null ? new Item[0] : new[] { item })
        {
        }

        public CommandContext(Item[] items)
        {
            Items = items;
        }

        public Item[] Items { get; set; }

        public NameValueCollection Parameters { get; } = new NameValueCollection();

        public ItemUri RibbonSourceUri { get; set; }
    }

    public interface IHasCommandContext
    {
        CommandContext GetCommandContext();
    }

    public abstract class Command
    {
        public abstract void Execute(CommandContext context);

        public virtual CommandState QueryState(CommandContext context) => CommandState.Enabled;

        // The message a button sends for this command; commands may route it to a page method.
        public virtual string GetClick(CommandContext context, string click) => click;

        public static bool IsLockedByOther(Item item) => item.Locking.IsLocked() && !item.Locking.HasLock();
    }

    public static class CommandManager
    {
        private static Dictionary<string, string> _commands;

        // The name of a message "name(k=v)" picks the <command name="..." type="..."/>.
        public static Command GetCommand(string message)
        {
            if (_commands == null)
            {
                _commands = Factory.GetConfigNodes("commands/command").ToDictionary(c => c.GetAttribute("name"), c => c.GetAttribute("type"), StringComparer.OrdinalIgnoreCase);
            }
            string name = (message ?? string.Empty).Split('(')[0].Trim();
            return _commands.TryGetValue(name, out string type) ? (Command)Activator.CreateInstance(Factory.GetType(type)) : null;
        }

        public static CommandState QueryState(Command command, CommandContext context) => command.QueryState(context);
    }
}

namespace Sitecore.Shell.Framework
{
    using Sitecore.Shell.Framework.Commands;

    public static class Dispatcher
    {
        // Runs the command registered for the message with the item and the message's parameters;
        // a message without a command does nothing.
        public static void Dispatch(Message message, Item item)
        {
            Command command = CommandManager.GetCommand(message.Name);
            if (command == null)
            {
                return;
            }
            var context = new CommandContext(item);
            context.Parameters.Add(message.Arguments);
            command.Execute(context);
        }

        internal static Item GetItem(Message message)
        {
            string id = message["id"];
            return ID.IsID(id) ? Context.ContentDatabase.GetItem(ID.Parse(id)) : null;
        }
    }

    public static class Windows
    {
        // Opens the application item's page (core /sitecore/content/Applications/<name>).
        public static void RunApplication(string name, string parameters)
        {
            Item application = Database.GetDatabase("core").GetItem("/sitecore/content/Applications/" + name);
            string url = application?["Application"] ?? string.Empty;
            if (!string.IsNullOrEmpty(parameters))
            {
                url += (url.Contains("?") ? "&" : "?") + parameters.TrimStart('?');
            }
            Context.ClientPage.ClientResponse.Add("RunApplication", url, "application", name);
        }

        public static void Close()
        {
            SheerResponse.CloseWindow();
        }
    }

    public static class History
    {
        // The template last used to add an item.
        public static string Template { get; set; }
    }

    public static class Items
    {
        // The transfer wizard is Sitecore's own dialog: the response carries its URL.
        public static void TransferToDatabase(Item item)
        {
            SheerResponse.ShowModalDialog("/sitecore/shell/default.aspx?xmlcontrol=TransferToDatabase&id=" + item.ID + "&la=" + item.Language + "&db=" + item.Database.Name, true);
        }
    }

    // Builds the menu from the core items of the content editor's default context menu: a "Menu
    // item" gives Header, Icon and Message ($Target is the item's ID), its children a submenu; a
    // "Menu divider" a divider. Commands that are registered and hidden for the item are left out;
    // each menu item is rendered in the state of its command (see MenuItem.CommandContext).
    public class ContextMenu
    {
        public string ID { get; set; }

        public Menu Build(CommandContext context)
        {
            var menu = new Menu { ID = ID };
            Item root = Database.GetDatabase("core").GetItem("/sitecore/content/Applications/Content Editor/Context Menues/Default");
            if (root != null)
            {
                AddItems(menu, root, context);
            }
            return menu;
        }

        private static void AddItems(System.Web.UI.Control parent, Item folder, CommandContext context)
        {
            string target = context.Items.Length > 0 ? context.Items[0].ID.ToString() : string.Empty;
            foreach (Item child in folder.Children)
            {
                if (child.TemplateName == "Menu divider")
                {
                    parent.Controls.Add(new MenuDivider());
                    continue;
                }
                string click = child["Message"].Replace("$Target", target);
                Command command = click.Length > 0 ? CommandManager.GetCommand(click) : null;
                if (command != null)
                {
                    var commandContext = new CommandContext(context.Items);
                    commandContext.Parameters.Add(new Message(click).Arguments);
                    if (command.QueryState(commandContext) == CommandState.Hidden)
                    {
                        continue;
                    }
                }
                var menuItem = new MenuItem { ID = "M" + child.ID.ToShortID(), Header = child["Header"], Icon = child["Icon"], Click = click, CommandContext = new CommandContext(context.Items) };
                menuItem.CommandContext.Parameters.Add(new Message(click).Arguments);
                parent.Controls.Add(menuItem);
                AddItems(menuItem, child, context);
            }
        }
    }
}
