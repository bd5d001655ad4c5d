/*
 * Shared helpers for item pipelines: they load the database named by the "database" parameter and
 * the items named by "id" and "parentId". CheckPermissions aborts with an alert whenever the
 * subclass's GetCheckPermissionsMessage returns text.
 */
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Web.UI.Sheer;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Pipelines
{
  public abstract class PipelineBase
  {
    protected static Database GetDatabase(ClientPipelineArgs args)
    {
      return Factory.GetDatabase(args.Parameters["database"]);
    }

    protected static Item GetItem(ClientPipelineArgs args)
    {
      return GetDatabase(args).GetItem(new ID(args.Parameters["id"]));
    }

    protected static Item GetParentItem(ClientPipelineArgs args)
    {
      return GetDatabase(args).GetItem(new ID(args.Parameters["parentId"]));
    }

    public void CheckPermissions(ClientPipelineArgs args)
    {
      Item item = GetItem(args);
      string message = this.GetCheckPermissionsMessage(item);
      if (!string.IsNullOrEmpty(message))
      {
        SheerResponse.Alert(message);
        args.AbortPipeline();
      }
    }

    /// <summary>
    /// Return null or empty to allow the action; any other text is shown as the alert.
    /// </summary>
    protected abstract string GetCheckPermissionsMessage(Item item);

  }
}
