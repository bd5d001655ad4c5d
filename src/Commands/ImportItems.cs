/*
 * Ribbon command that starts the hhPivot.uiImportItems pipeline with an empty parameter
 * collection; its state comes from the base class checks.
 */
using Sitecore.Shell.Framework.Commands;
using Sitecore.Pipelines;
using System.Collections.Specialized;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Commands
{
    public class ImportItems : PipelineCommandBase
    {
        
        public override void Execute(CommandContext context)
        {
            var args = new NameValueCollection();
            StartPipeline("hhPivot.uiImportItems", args);
        }
    }
}
