/*
 * Ribbon command that starts the hhPivot.uiExportItems pipeline for the page's current item and
 * selected field set. It passes the item's database name, id and culture name and the field set
 * name. It does nothing when no field set is selected, and QueryState disables it in that case
 * before the base checks.
 */
using System.Collections.Specialized;
using Sitecore.Shell.Framework.Commands;
using Sitecore.Web.UI.Sheer;
using Sitecore.Collections;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Utility;
using Sitecore.Pipelines;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Commands
{
    public class ExportItems : PipelineCommandBase
    {
        
        public override void Execute(CommandContext context)
        {
            var p = Sitecore.Context.ClientPage as Default;
            // The null-conditional keeps a page without a field set from throwing, and the
            // empty-name check then returns.
            string currentFieldSet = p.CurrentFieldSet?.FieldSetName;
            if (string.IsNullOrEmpty(currentFieldSet))
                return;
            var parameters = new NameValueCollection();
            Item item = p.CurrentItem;
            parameters.Add("db", item.Database.Name);
            parameters.Add("id", item.ID.ToString());
            // The language is sent as its culture name, for example de-DE.
            parameters.Add("la", item.Language.CultureInfo.Name);
            parameters.Add("fs", currentFieldSet);
            base.StartPipeline("hhPivot.uiExportItems", parameters);
        }

        public override CommandState QueryState(CommandContext context)
        {
            var p = Sitecore.Context.ClientPage as Default;
            if( p.CurrentFieldSet == null)
            {
                return CommandState.Disabled;
            }

            return base.QueryState(context);
        }

    }
}
