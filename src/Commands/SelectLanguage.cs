/*
 * Run, started as a client pipeline by Execute, returns without any change when
 * Default.CheckModified returns false. Otherwise it passes the command's language parameter to
 * SetLanguage on the current Default page.
 */
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Utility;
using Sitecore.Diagnostics;
using Sitecore.Globalization;
using Sitecore.Pipelines;
using Sitecore.Shell.Framework.Commands;
using Sitecore.Web.UI.Sheer;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Commands
{
    public class SelectLanguage : SitecoreCommandBase
    {
        public override void Execute(CommandContext context)
        {
            Pipeline pipeline = Sitecore.Context.ClientPage.Start(this, "Run", new ClientPipelineArgs(context.Parameters));
            SheerResponse.SetPipeline(pipeline.ID);
        }

        public void Run(ClientPipelineArgs args)
        {
            if (!Default.CheckModified())
                return;

            var p = Sitecore.Context.Page.Page as Default;
            p.SetLanguage(args.Parameters["language"]);
        }
    }
}
