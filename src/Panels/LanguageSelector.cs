/*
 * Renders a ribbon panel with a "Selected Language:" label and a drop-down listing every language
 * that LanguageManager returns for the content database. Render opens the gallery div and asks the
 * hosting page, cast to Default, for the selected language. It writes the label, then
 * RenderLanguageDropdown writes the select and marks the matching option. Changing the selection
 * calls the client-side hhPivot.selectLanguage handler, and the panel keeps no state of its own.
 */
using System.Web;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Shell.Framework.Commands;
using Sitecore.Web.UI.WebControls.Ribbons;
using System.Globalization;
using Sitecore.Data.Managers;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Panels
{
  public class LanguageSelector : Sitecore.Shell.Web.UI.WebControls.RibbonPanel
  {

    /// <summary>Avtor: This renders our custom language selector button.</summary>
    public override void Render(System.Web.UI.HtmlTextWriter writer, Sitecore.Web.UI.WebControls.Ribbons.Ribbon ribbon, Item button, CommandContext context)
    {
      //Render The Enclosing Container
      writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Class, "scRibbonGallery");
      writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Div);

      // The cast throws InvalidCastException when the ribbon sits on any page type other than
      // Default.
      Default hhPage = (Default)ribbon.Page;
      Sitecore.Globalization.Language selectedLanguage = hhPage.GetSelectedLanguage();

      //Render the label
      writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Class, "hhPivotSelectLanguageLabel");
      writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Label);
      writer.Write("Selected Language:");
      writer.RenderEndTag();

      //Render the aggregate language selector
      RenderLanguageDropdown(writer, selectedLanguage);

      //Close The Enclosing Container
      writer.RenderEndTag();
    }

    /// <summary>Render the HTML part of the custom language selector button</summary>
    private void RenderLanguageDropdown(System.Web.UI.HtmlTextWriter writer, Sitecore.Globalization.Language selectedLanguage)
    {
      //Render Languages Dropdown
      writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Class, "hhPivotSelectLanguage");
      writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Onchange, "javascript:return hhPivot.selectLanguage(this)");
      writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Select);
      var languages = LanguageManager.GetLanguages(Sitecore.Context.ContentDatabase);

      // A null list still produces an empty select, because the closing tag below is written
      // either way.
      if (languages != null)
      {
        foreach (Sitecore.Globalization.Language l in languages)
        {
          CultureInfo cultureInfo = l.CultureInfo;

          // AddAttribute queues attributes for the next RenderBeginTag, so the value and the
          // optional selected flag both land on this option; the value is the language name.
          writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Value, l.Name);
          // If no language equals the selected one, no option is marked and the browser shows the
          // first.
          if (l == selectedLanguage)
          {
            writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Selected, "selected");
          }
          writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Option);
          // The option text joins the native and display names, e.g. "Deutsch : German".
          writer.Write(cultureInfo.NativeName + " : " + cultureInfo.DisplayName);
          writer.RenderEndTag();
        }
      }
      writer.RenderEndTag();
    }
  }
}
