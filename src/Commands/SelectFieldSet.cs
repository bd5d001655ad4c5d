/*
 * Makes the field set named in the name parameter the selected one and moves it to the front of
 * the stored list. Run goes on only when Default.CheckModified allows it; it then reorders and
 * saves the list and soft-refreshes the page. An unknown name changes nothing.
 */
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Utility;
using Sitecore.Diagnostics;
using Sitecore.Pipelines;
using Sitecore.Shell.Framework.Commands;
using Sitecore.Web.UI.Sheer;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI.WebControls;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Commands
{
    public class SelectFieldSet : SitecoreCommandBase
    {
        public override void Execute(CommandContext context)
        {
            Pipeline pipeline = Sitecore.Context.ClientPage.Start(this, "Run", new ClientPipelineArgs(context.Parameters));
            SheerResponse.SetPipeline(pipeline.ID);
        }

        protected void Run(ClientPipelineArgs args)
        {
            if(Default.CheckModified())
            { 

                string selectedFieldSetName = args.Parameters["name"];
                var currentSettings = FieldSetManager.LoadFieldSets();
                var item = currentSettings.Where(cs => cs.FieldSetName == selectedFieldSetName).FirstOrDefault();
                if (item != null)
                {
                    // Moving the chosen set to index 0 keeps the latest choice first; for example,
                    // choosing C from A, B, C stores C, A, B.
                    currentSettings.Remove(item);
                    currentSettings.Insert(0, item);
                    FieldSetManager.SelectFieldSet(selectedFieldSetName);
                    FieldSetManager.SaveFieldSets(currentSettings);
                    var p = Sitecore.Context.Page.Page as Default;
                    if (p == null)
                        return;
                    p.SoftRefreshPage();
                }
            }
        }
    }
}
