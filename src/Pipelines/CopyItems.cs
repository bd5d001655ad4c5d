/*
 * Copies one item into a destination chosen in a dialog, through a chain of client pipeline steps.
 * GetDestination opens the dialog. CheckDestination verifies create rights and stores the choice
 * in "destination". CheckLanguage asks for confirmation for language items, and Execute copies.
 * Execute also stores "destinationHasChildren", which RefreshDestinationTree parses, so Execute
 * must run before RefreshDestinationTree.
 */
namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Pipelines
{
    using global::Sitecore.Text;
    using global::Sitecore.Web.UI.Sheer;
    using Sitecore;
    using Sitecore.Data;
    using Sitecore.Data.Items;
    using Sitecore.Diagnostics;
    using System;
    using System.Linq;

    public class CopyItems : PipelineBase
    {
        public void GetDestination(ClientPipelineArgs args)
        {
            if (Default.CheckModified())
            {
                Database db = GetDatabase(args);
                UrlString url = new UrlString("/sitecore/shell/Applications/Dialogs/Copy to.aspx");
                Item item = GetItem(args);

                if (item != null)
                {
                    // The dialog receives the source item's ID, database name and language. If
                    // GetItem returns null, none of these are added.
                    url.Append("fo", item.ID.ToString());
                    url.Append("sc_content", item.Database.Name);
                    url.Append("la", args.Parameters["language"]);
                }

                SheerResponse.ShowModalDialog(url.ToString(), "1200px", "700px", string.Empty, true);
                args.WaitForPostBack(false);
            }
        }


        public void CheckDestination(ClientPipelineArgs args)
        {
            if (!args.HasResult)
            {
                args.AbortPipeline();
                return;
            }

            Database db = GetDatabase(args);

            // An empty result or the string "undefined" leaves "destination" unset, and the
            // pipeline still continues.
            if (args.Result != null && args.Result.Length > 0 && args.Result != "undefined")
            {
                Item item = db.GetItem(args.Result);
                if (!item.Access.CanCreate())
                {
                    SheerResponse.Alert("You do not have permission to create items here.");
                    args.AbortPipeline();
                    return;
                }
                else
                {
                    args.Parameters["destination"] = args.Result;
                }
            }
            // Clears the flag so a later step that tests IsPostBack does not take the dialog's
            // answer as its own. Otherwise CheckLanguage would compare the destination ID with
            // "yes" and abort.
            args.IsPostBack = false;
        }

        public void CheckLanguage(ClientPipelineArgs args)
        {
            // On the postback after the confirm box, any answer other than "yes" aborts. Items of
            // other templates pass through without a prompt.
            if (args.IsPostBack)
            {
                if (args.Result != "yes")
                {
                    args.AbortPipeline();
                    return;
                }
            }
            else
            {
                Item itemToCopy = GetItem(args);
                if (itemToCopy.TemplateID == TemplateIDs.Language)
                {
                    SheerResponse.Confirm("You are coping a language.\n\nA language item must have a name that is a valid ISO-code.\n\nPlease rename the copied item afterward.\n\nAre you sure you want to continue?");
                    args.WaitForPostBack();
                }
            }
        }

        public void Execute(ClientPipelineArgs args)
        {
            Database db = GetDatabase(args);
            Item item = db.GetItem(args.Parameters["destination"]);

            // This is read before the copy, because the copy itself adds a child to the
            // destination.
            args.Parameters["destinationHasChildren"] = item.HasChildren.ToString();

            Item itemToCopy = GetItem(args);

            if (itemToCopy != null)
            {
                CopyItem(item, itemToCopy);
            }
        }

        protected Item CopyItem(Item target, Item itemToCopy)
        {
            string targetUri = target.Uri.ToString();

            Log.Audit(this, "Copy item: {0}", new string[]{
                AuditFormatter.FormatItem(itemToCopy),
                targetUri});

            string newName = ItemUtil.GetCopyOfName(target, itemToCopy.Name);
            return Context.Workflow.CopyItem(itemToCopy, target, newName);
        }

        protected void RefreshDestinationTree(ClientPipelineArgs args)
        {
            Database db = GetDatabase(args);
            Item item = db.GetItem(args.Parameters["destination"]);

            // A destination that already had children is collapsed itself. A previously childless
            // destination has its parent collapsed instead.
            if (bool.Parse(args.Parameters["destinationHasChildren"]))
            {
                SheerResponse.Eval("hhPivot.collapseTreeNode('Tree_Glyph_" + item.ID.ToShortID().ToString() + "', true)");
            }
            else
            {
                SheerResponse.Eval("hhPivot.collapseTreeNode('Tree_Glyph_" + item.Parent.ID.ToShortID().ToString() + "', true)");
            }
        }

        protected override string GetCheckPermissionsMessage(Item item)
        {
            return string.Empty;
        }
    }
}
