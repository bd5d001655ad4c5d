/*
 * Ribbon panel that renders the saved field sets as a gallery list of links, followed by the panel
 * buttons that open the full FieldSetsGallery. Each link calls hhPivot.selectFieldSetName with its
 * name, and the link whose name equals the currently selected field set gets an extra highlight
 * class. When no field sets are saved, a short instruction text is shown instead. The expand click
 * carries the gallery width and height taken from GalleryManager.
 */
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Utility;
using Sitecore.Data.Items;
using Sitecore.Shell.Applications.ContentEditor.Galleries;
using Sitecore.Shell.Framework.Commands;
using Sitecore.Shell.Web.UI.WebControls;
using Sitecore.StringExtensions;
using Sitecore.Web.UI.WebControls.Ribbons;
using System.Linq;
using System.Web;
using System.Web.UI;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Panels
{
	public class FieldSets : RibbonPanel
	{
		public override void Render(HtmlTextWriter writer, Ribbon ribbon, Item button, CommandContext context)
		{
			var personalFieldSets = FieldSetManager.LoadFieldSets();

			writer.AddAttribute(HtmlTextWriterAttribute.Id, "FieldSetsHolder");
			writer.AddAttribute(HtmlTextWriterAttribute.Class, "scRibbonGallery");
			writer.RenderBeginTag(HtmlTextWriterTag.Div);

			writer.AddAttribute(HtmlTextWriterAttribute.Id, "FieldSetsList");
			writer.AddAttribute(HtmlTextWriterAttribute.Class, "scRibbonGalleryList");
			writer.RenderBeginTag(HtmlTextWriterTag.Div);

			RenderOptions(writer, personalFieldSets);

			writer.RenderEndTag(); // gallery list

			// The panel buttons target the FieldSetsList div by ID, so that ID must match the one
			// written above.
			RenderPanelButtons(writer, "FieldSetsList", GetClick());

			writer.RenderEndTag(); // holder
		}

		#region Private Methods

		private void RenderOptions(HtmlTextWriter writer, System.Collections.Generic.List<Models.PivotFieldSet> fieldSets)
		{
			if (!fieldSets.Any())
			{
				writer.AddStyleAttribute(HtmlTextWriterStyle.Padding, "4px");
				writer.AddStyleAttribute(HtmlTextWriterStyle.Color, "#333333");
				writer.AddStyleAttribute(HtmlTextWriterStyle.WhiteSpace, "normal");
				writer.AddStyleAttribute(HtmlTextWriterStyle.Width, "200px");
				writer.RenderBeginTag(HtmlTextWriterTag.Div);
				writer.Write("To create a Field Set, Right-click on an item and select \"Add field Set\"");
				writer.RenderEndTag();
				return;
			}

			var selectedFieldSet = FieldSetManager.GetSelectedFieldSetName();

			foreach (var fieldSet in fieldSets)
			{
				writer.AddAttribute(HtmlTextWriterAttribute.Href, "#");

				if (fieldSet.FieldSetName == selectedFieldSet)
				{
					writer.AddAttribute(HtmlTextWriterAttribute.Class, "scRibbonToolbarSmallButton hhSelectedFieldSet");
				}
				else
				{
					writer.AddAttribute(HtmlTextWriterAttribute.Class, "scRibbonToolbarSmallButton");
				}

				// The title is quote-escaped, the onclick name is JavaScript-encoded and the
				// visible text is HTML-encoded; a null name becomes empty in the first two.
				writer.AddAttribute(HtmlTextWriterAttribute.Title, Sitecore.StringUtil.EscapeQuote(fieldSet.FieldSetName ?? ""));
                writer.AddAttribute(HtmlTextWriterAttribute.Onclick, "javascript:hhPivot.selectFieldSetName(this,event,'{0}');".FormatWith(HttpUtility.JavaScriptStringEncode(fieldSet.FieldSetName ?? "")));
				writer.RenderBeginTag(HtmlTextWriterTag.A);
				writer.Write(HttpUtility.HtmlEncode(fieldSet.FieldSetName));
				writer.RenderEndTag();
			}
		}

		private string GetClick()
		{
			var width = "";
			var height = "250";

			// Width and height start at these defaults and are passed by ref so GetGallerySize can
			// replace them before they fill the two size placeholders.
			GalleryManager.GetGallerySize("FieldSetsGallery", ref width, ref height);

			return "javascript:return scContent.showGallery(scForm.browser.getControl('FieldSetsHolder'), event, 'FieldSetsGallery','Gallery.FieldSets','','{0}','{1}','expanding')"
				.FormatWith(width, height);
		}

		#endregion
	}
}
