/*
 * Base for commands that start a named client pipeline with a given parameter collection and point
 * the Sheer response at it. It inherits the EulaAgree check from SitecoreCommandBase.
 */
using System.Collections.Specialized;
using Sitecore.Pipelines;
using Sitecore.Web.UI.Sheer;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Commands
{
    public abstract class PipelineCommandBase : SitecoreCommandBase
    {
        protected void StartPipeline(string pipelineName, NameValueCollection parameters)
        {
            Pipeline pipeline = Sitecore.Context.ClientPage.Start(pipelineName, parameters);
            SheerResponse.SetPipeline(pipeline.ID);
        }
    }
}
