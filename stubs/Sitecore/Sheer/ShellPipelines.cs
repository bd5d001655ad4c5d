// Stand-in for Sitecore's own client pipeline processors (Sitecore.Shell.Framework.Pipelines) that
// the add-on derives from or registers: rename, add from template, duplicate. Their parameters are
// the ones the add-on's context-menu commands pass: database, id, parentId, language, version.
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Data.Validators;
using Sitecore.Data.Validators.ItemValidators;
using Sitecore.Globalization;
using Sitecore.Web.UI.Sheer;

namespace Sitecore.Shell.Framework.Pipelines
{
    public abstract class RenameItem
    {
        public abstract void CheckPermissions(ClientPipelineArgs args);

        public abstract void CheckShadows(ClientPipelineArgs args);

        public abstract void GetNewName(ClientPipelineArgs args);

        public abstract void Execute(ClientPipelineArgs args);

        protected static Item GetItem(ClientPipelineArgs args) => PipelineItems.Get(args);

        protected static string GetCheckShadowsMessage(Item item)
        {
            if (item.RuntimeSettings.IsVirtual || item.Database.DataManager.HasShadows(item))
            {
                return Translate.Text("This item also occurs in other locations. If you rename it,\nit will also be renamed in the other locations.\n\nAre you sure you want to rename '{0}'?", item.Name);
            }
            return string.Empty;
        }

        // Returns the reason the name is refused, or an empty string once the item is renamed.
        protected static string Rename(Item item, string newName)
        {
            if (ItemNameValidator.Evaluate(newName, out string message) != ValidatorResult.Valid)
            {
                return message;
            }
            item.Editing.BeginEdit();
            item.Name = newName;
            item.Editing.EndEdit();
            return string.Empty;
        }
    }

    // Sitecore's delete pipeline; the add-on's own processors do the work and name this type in
    // their audit entries.
    public class DeleteItems
    {
    }

    public class AddFromTemplate
    {
        // The add-from-template dialog answers "{template ID}" or "{template ID},name"; the new
        // item goes under the item in the parameters and takes the template's name if none is given.
        public void Execute(ClientPipelineArgs args)
        {
            if (!args.HasResult)
            {
                return;
            }
            string[] parts = args.Result.Split(new[] { ',' }, 2);
            Item parent = PipelineItems.Get(args);
            TemplateItem template = ID.IsID(parts[0]) ? parent?.Database.GetTemplate(ID.Parse(parts[0])) : null;
            if (parent == null || template == null)
            {
                SheerResponse.Alert("Item not found.");
                args.AbortPipeline();
                return;
            }
            string name = parts.Length > 1 && parts[1].Trim().Length > 0 ? parts[1].Trim() : template.Name;
            if (ItemNameValidator.Evaluate(name, out string message) != ValidatorResult.Valid)
            {
                SheerResponse.Alert(message);
                args.AbortPipeline();
                return;
            }
            History.Template = template.ID.ToString();
            parent.Add(name, template);
        }
    }

    // Asks for the copy's name (proposing "Copy of ..."), then duplicates the item beside itself
    // and leaves its parent as "destination" for the add-on's tree refresh step.
    public class DuplicateItem
    {
        public void GetName(ClientPipelineArgs args)
        {
            Item item = PipelineItems.Get(args);
            if (item == null)
            {
                SheerResponse.Alert("Item not found.");
                args.AbortPipeline();
                return;
            }
            if (!args.IsPostBack)
            {
                SheerResponse.Input("Enter a name for the new item:", ItemUtil.GetCopyOfName(item.Parent, item.Name), Settings.ItemNameValidation, "'$Input' is not a valid name.", Settings.MaxItemNameLength, "Duplicate");
                args.WaitForPostBack();
                return;
            }
            if (!args.HasResult || args.Result == "null")
            {
                args.AbortPipeline();
                return;
            }
            if (ItemNameValidator.Evaluate(args.Result, out string message) != ValidatorResult.Valid)
            {
                SheerResponse.Alert(message);
                SheerResponse.Input("Enter a name for the new item:", args.Result, Settings.ItemNameValidation, "'$Input' is not a valid name.", Settings.MaxItemNameLength, "Duplicate");
                args.WaitForPostBack();
                return;
            }
            args.Parameters["name"] = args.Result;
            args.IsPostBack = false;
        }

        public void Execute(ClientPipelineArgs args)
        {
            Item item = PipelineItems.Get(args);
            item.Duplicate(args.Parameters["name"]);
            args.Parameters["destination"] = item.ParentID.ToString();
            args.Parameters["destinationHasChildren"] = bool.TrueString;
        }
    }

    internal static class PipelineItems
    {
        internal static Item Get(ClientPipelineArgs args)
        {
            Database database = Factory.GetDatabase(args.Parameters["database"]);
            string language = args.Parameters["language"];
            ID id = ID.Parse(args.Parameters["id"]);
            return string.IsNullOrEmpty(language) ? database.GetItem(id) : database.GetItem(id, Language.Parse(language));
        }
    }
}
