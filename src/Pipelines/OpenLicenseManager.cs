/*
 * Two client-pipeline steps that open modal dialogs. ShowEula shows the license agreement unless
 * SettingsManager.EulaAgree is already set, and aborts the pipeline unless the dialog answers
 * "agreed". ShowLicenseManager opens the license management dialog. Both dialogs use a fixed 750
 * by 670 size and make the pipeline wait for their response.
 */
using System.Web;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Utility;
using Sitecore;
using Sitecore.IO;
using Sitecore.Shell.Framework;
using Sitecore.Text;
using Sitecore.Web.UI.Sheer;


namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Pipelines
{
  public class OpenLicenseManager
  {
    public void ShowEula(ClientPipelineArgs args)
    {
      // When the dialog returns, any answer other than "agreed" aborts, and IsPostBack is cleared
      // in both cases so the next step starts fresh.
      if (args.IsPostBack)
      {
        if (args.Result != "agreed")
        {
          SheerResponse.Alert("Please agree to the EULA before using Avtor.");
          args.AbortPipeline();
        }
        args.IsPostBack = false;
        return;
      }
      
      if (!SettingsManager.EulaAgree)
      {

        var url = new UrlString("/sitecore/shell/~/xaml/Sitecore.Shell.Applications.Pivot.Eula.aspx");
        var options = new ModalDialogOptions(url.ToString())
        {
          Width = "750",
          Height = "670",
          MinWidth = "750",
          MinHeight = "670",
          Response = true
        };

        SheerResponse.ShowModalDialog(options);
        args.WaitForPostBack();
      }
    }

    /// <summary>Launches the Avtor License Manager</summary>
    public void ShowLicenseManager(ClientPipelineArgs args)
    {
      Sitecore.Diagnostics.Assert.ArgumentNotNull(args, "args");

      // Only the first pass opens the dialog; on the postback the result is ignored and the
      // pipeline simply continues.
      if (!args.IsPostBack)
      {
        var url = new UrlString("/sitecore/shell/~/xaml/Sitecore.Shell.Applications.Pivot.ManageLicenses.aspx");
        var options = new ModalDialogOptions(url.ToString())
                        {
                          Width = "750",
                          Height = "670",
                          MinWidth = "750",
                          MinHeight = "670",
                          Response = true
                        };

        SheerResponse.ShowModalDialog(options);
        args.WaitForPostBack();
      }
    }

  }
}
