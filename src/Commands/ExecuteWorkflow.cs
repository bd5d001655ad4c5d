/*
 * Runs a workflow command on one item version, then redraws that item's row in the grid. Execute
 * starts a client pipeline that calls Run with the id, ver, la and cmd parameters. Run loads the
 * item into _changedItem and passes the command to WorkflowUIHelper with a processor that calls
 * WorkflowCompleteCallback. The callback re-renders the row and swaps it into the element named
 * ItemFields_ plus the item's short id.
 */
using Sitecore.Pipelines;
using Sitecore.Shell.Framework.Commands;
using Sitecore.Web.UI.Pages;
using Sitecore.Web.UI.Sheer;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Utility;
using Sitecore.Collections;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;
using Sitecore.Globalization;
using Sitecore.Workflows;
using Sitecore.Workflows.Simple;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Commands
{
    public class ExecuteWorkflow : Command
    {
        public override void Execute(CommandContext context)
        {
			Pipeline pipeline = Sitecore.Context.ClientPage.Start(this, "Run", context.Parameters);
			SheerResponse.SetPipeline(pipeline.ID);
        }

        /// <summary>
        /// Set by Run and read by WorkflowCompleteCallback, so the item is carried across the
        /// workflow execution.
        /// </summary>
        private Item _changedItem;
        public void Run(ClientPipelineArgs args)
        {
            ID itemID = new ID(args.Parameters["id"]);
            Version version = Version.Parse(args.Parameters["ver"]);
            Language language = Language.Parse(args.Parameters["la"]);
            string commandName = args.Parameters["cmd"];

            _changedItem = Sitecore.Client.ContentDatabase.GetItem(itemID, language, version);
            // A missing item or an empty command name ends the pipeline quietly, with no workflow
            // call.
            if (_changedItem == null || string.IsNullOrEmpty(commandName))
                return;

            IWorkflow workflow = _changedItem.Database.WorkflowProvider.GetWorkflow(_changedItem);
            var processor = new Processor("Workflow completed callback", this, "WorkflowCompleteCallback");
            WorkflowUIHelper.ExecuteCommand(_changedItem.Uri, workflow.WorkflowID, commandName, new StringDictionary(), processor);
        }

        public void WorkflowCompleteCallback(WorkflowPipelineArgs args)
        {
            var p = Sitecore.Client.Page.Page as Default;
            PivotFieldSet fieldSet = FieldSetManager.GetCurrentFieldSet();
            var table = new Controls.FieldTable();
            // Without a current field set, the table is built with no field columns.
            table.Initialize("Fields_", fieldSet == null ? new System.Collections.Generic.List<PivotFieldSet.PivotField>() : fieldSet.Fields, p.CurrentViewState());

            SheerResponse.DisableOutput();
            // Reload picks up the values the workflow command changed before the row is drawn.
            _changedItem.Reload();
            string outHtml = RenderUtils.HtmlTextWriterWrapper(writer => {
                table.RenderTableRow(_changedItem, writer);
            });
            SheerResponse.EnableOutput();

            SheerResponse.SetOuterHtml(string.Format("ItemFields_{0}", _changedItem.ID.ToShortID()), outHtml);
        }
    }
}
