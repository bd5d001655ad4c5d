/*
 * Client-pipeline steps that move one item. GetDestination gets a target from a modal dialog,
 * CheckPermissions (inherited) and CheckShadows validate the move, Execute moves the item,
 * RepairLinks starts a background link update, and RefreshTree collapses client tree nodes. The
 * steps share state through args.Parameters: "database" and "id" name the item, GetDestination
 * writes "target" for the later steps, Execute writes "destinationHasChildren", and "parentId"
 * names the former parent. Execute must run before RefreshTree, which parses the flag Execute
 * stores.
 */
using System;
using System.Web;
using Sitecore;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;
using Sitecore.Globalization;
using Sitecore.Jobs;
using Sitecore.Links;
using Sitecore.Resources;
using Sitecore.Sites;
using Sitecore.Web.UI.Sheer;
using Sitecore.Text;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Pipelines
{
  public class MoveItems : PipelineBase
  {
    public void GetDestination(ClientPipelineArgs args)
    {
      var database = GetDatabase(args);

      // The literal text "undefined" aborts, while null or empty opens the dialog in the else
      // branch.
      if (args.Result == "undefined")
      {
        args.AbortPipeline();
        return;
      }

      // A non-empty result is the chosen destination, kept as "target" for every later step.
      if (args.Result != null && args.Result.Length > 0)
      {
        args.Parameters["target"] = args.Result;
        Item item = database.GetItem(args.Result);
        // Assert throws when the destination cannot be loaded, which ends the pipeline with an
        // error instead of an alert.
        Assert.IsNotNull(item, typeof(Item), "ID: {0}", args.Result);

        if (!item.Access.CanCreate())
        {
          SheerResponse.Alert("You do not have permission to create items here.");
          args.AbortPipeline();
        }

        // CheckShadows branches on IsPostBack, so the flag is cleared here to make that step start
        // with its first pass.
        args.IsPostBack = false;
      }
      else
      {
        Item itemToMove = GetItem(args);
        Assert.IsNotNull(itemToMove, typeof(Item), "ID: {0}", args.Parameters["ItemID"]);

        // The dialog receives the item's ID as "fo", its database name as "sc_content" and the
        // pipeline's language as "la".
        var url = new UrlString("/sitecore/shell/Applications/Dialogs/Move to.aspx");

        url.Append("fo", itemToMove.ID.ToString());
        url.Append("sc_content", itemToMove.Database.Name);
        url.Append("la", args.Parameters["language"]);

        SheerResponse.ShowModalDialog(url.ToString(), "1200px", "700px", string.Empty, true);
        // The dialog's answer comes back as args.Result when this step runs again on the postback.
        args.WaitForPostBack();
      }
    }

    public void CheckShadows(ClientPipelineArgs args)
    {
      Assert.ArgumentNotNull(args, "args");

      // On the postback, "yes" clears Result and IsPostBack so Execute proceeds, "no" aborts, and
      // any other answer lets the pipeline continue.
      if (args.IsPostBack)
      {
        if (args.Result == "yes")
        {
          args.Result = string.Empty;
          args.IsPostBack = false;
        }
        else if (args.Result == "no")
        {
          args.AbortPipeline();
        }
      }
      else
      {
        var database = GetDatabase(args);
        var targetItem = GetTarget(args);
        var item = GetItem(args);
        
        if (item == null)
        {
          SheerResponse.Alert("Item not found.");
          args.AbortPipeline();
          return;
        }

        if (!this.IsSameDatabases(targetItem, item, database))
        {
          SheerResponse.Alert("One or more items are from another database, and you cannot move\nthese items outside their database.");
          args.AbortPipeline();
          return;
        }

        // Virtual items and items with shadows need confirmation; the answer arrives through the
        // postback branch above.
        string message = GetCheckShadowsMessage(item);
        if (!string.IsNullOrEmpty(message))
        {
          SheerResponse.Confirm(message);
          args.WaitForPostBack();
        }
      }
    }

    public void Execute(ClientPipelineArgs args)
    {
      Item item = GetItem(args);
      // "target" is parsed with ID.Parse here, so the destination stored by GetDestination must be
      // ID text by this step.
      Item target = GetDatabase(args).GetItem(ID.Parse(args.Parameters["target"]));
      // The flag is recorded before the move, so it reflects the target as it was; bool.ToString
      // gives "True" or "False", which RefreshTree parses back.
      args.Parameters["destinationHasChildren"] = target.HasChildren.ToString();
      this.Move(item, target);
    }

    public void RepairLinks(ClientPipelineArgs args)
    {
      Item item = GetItem(args);
      SiteContext site = Context.Site;
      // The link update runs as a job under the current site's name and user, so this step returns
      // without waiting for it.
      var linkUpdaterJob = new LinkUpdaterJob(item);

      var options = new JobOptions("LinkUpdater", "LinkUpdater", site.Name, linkUpdaterJob, "Update")
      {
        ContextUser = Context.User
      };

      JobManager.Start(options);
    }

    public void RefreshTree(ClientPipelineArgs args)
    {
      Database database = GetDatabase(args);
      // The move destination, stored under "target".
      var targetItem = database.GetItem(args.Parameters["target"]);

      //If we moved the top level item down, we have to collapse the folder that we moved from (will always be formerparent).
      //If we moved the top level item into the first sub item, we need to only collapse the new parent and the moved parent. The newly moved item's children are already collapsed.

      if (bool.Parse(args.Parameters["destinationHasChildren"]))
      {
        // When the target already had children its own node is collapsed; otherwise the target's
        // parent node is collapsed.
        SheerResponse.Eval("hhPivot.collapseTreeNode('Tree_Glyph_" + targetItem.ID.ToShortID() + "', true)");
      }
      else
      {
        SheerResponse.Eval("hhPivot.collapseTreeNode('Tree_Glyph_" + targetItem.Parent.ID.ToShortID() + "', true)");
      }

      // The former parent, which the command passes as "parentId".
      SheerResponse.Eval("hhPivot.collapseTreeNode('Tree_Glyph_" + GetParentItem(args).ID.ToShortID() + "', true)");
      
    }

    /// <summary>
    /// A move is refused for protected items and for items the user cannot delete; an empty string
    /// lets CheckPermissions continue.
    /// </summary>
    protected override string GetCheckPermissionsMessage(Item item)
    {
      if (item.Appearance.ReadOnly)
      {
        return Translate.Text("You cannot move \"{0}\" because it is protected.", item.DisplayName);
      }

      if (!item.Access.CanDelete())
      {
        return Translate.Text("You do not have permission to move \"{0}\".", item.DisplayName);
      }

      return string.Empty;
    }

    private static Item GetTarget(ClientPipelineArgs args)
    {
      var targetID = ID.Parse(args.Parameters["target"]);
      Database database = GetDatabase(args);

      return database.GetItem(targetID);
    }

    /// <summary>
    /// This returns false only when both items are present and their owner database names differ;
    /// the database parameter is not read.
    /// </summary>
    private bool IsSameDatabases(Item targetItem, Item item, Database database)
    {
      if (item != null && targetItem != null && targetItem.RuntimeSettings.OwnerDatabase.Name != item.RuntimeSettings.OwnerDatabase.Name)
      {
        return false;
      }

      return true;
    }

    private static string GetCheckShadowsMessage(Item item)
    {
      if (item.RuntimeSettings.IsVirtual || item.Database.DataManager.HasShadows(item))
      {
        return Translate.Text("This item also occurs in other locations. If you move it,\nit maybe deleted from the other locations.\n\nAre you sure you want to move '{0}'?", item.Name);
      }

      return string.Empty;
    }

    private void Move(Item item, Item targetItem)
    {
      string targetUri = targetItem.Uri.ToString();

      // The audit entry is written before MoveTo, so it is logged even if the move throws.
      Log.Audit(typeof(MoveItems), "Move item: {0} to {1}", new[] { AuditFormatter.FormatItem(item), targetUri });

      item.MoveTo(targetItem);
    }
  }
}
