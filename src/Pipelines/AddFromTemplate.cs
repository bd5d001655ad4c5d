/*
 * Opens a modal dialog for adding an item beneath the node given by the "id" parameter. Execute
 * then passes the same args to the standard AddFromTemplate processor.
 */
namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Pipelines
{
    using global::Sitecore.Text;
    using global::Sitecore.Web.UI.Sheer;
    using Sitecore;
    using Sitecore.Data;
    using Sitecore.Shell.Framework;

    public class AddFromTemplate
    {
        public void GetTemplate(ClientPipelineArgs args)
        {
            if (Default.CheckModified())
            {
                string rootID = new ID(args.Parameters["id"]).ToShortID().ToString();

                // Collapses the target node in the client tree before the dialog opens. The node
                // is addressed by its short ID.
                SheerResponse.Eval("hhPivot.collapseTreeNode('Tree_Glyph_" + rootID + "', true)");

                UrlString url = new UrlString(UIUtil.GetUri("control:AddFromTemplate"));
                string lastTemplate = global::Sitecore.Shell.Framework.History.Template;

                if (lastTemplate != null)
                {
                    if (lastTemplate.Length > 0)
                    {
                        // Passes the last template recorded in History as the "fo" query value. A
                        // null or empty value adds nothing.
                        url.Append("fo", lastTemplate);
                    }
                }

                SheerResponse.ShowModalDialog(url.ToString(), "1200px", "700px", "", true);
                args.WaitForPostBack(false);
            }
        }

        public void Execute(ClientPipelineArgs args)
        {
            new global::Sitecore.Shell.Framework.Pipelines.AddFromTemplate().Execute(args);
        }
    }
}
