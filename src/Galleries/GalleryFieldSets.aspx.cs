/*
 * Gallery page that lists the saved field sets as toolbar buttons and routes hhpivot: commands to
 * this form. On the initial load, but not on Sheer events, it renders one link per field set into
 * the Options border, marking the one whose name matches the selected field set. A click shows the
 * parent window's busy indicator and posts hhpivot:selectFieldSet with the name; HandleMessage
 * invokes the matching method here and stops the message from bubbling or being dispatched
 * further.
 */
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Utility;
using Sitecore.Diagnostics;
using Sitecore.StringExtensions;
using Sitecore.Web.UI.HtmlControls;
using Sitecore.Web.UI.Sheer;
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Galleries
{
	using Sitecore.Shell.Applications.ContentManager.Galleries;

	public class GalleryFieldSets : GalleryForm
	{
		protected Border Options;

		public override void HandleMessage(Message message)
		{
			if (message.Name.StartsWith("hhpivot:"))
			{
				Invoke(message, true);
				message.CancelBubble = true;
				message.CancelDispatch = true;
			}
		}

		protected override void OnLoad(EventArgs e)
		{
			Assert.ArgumentNotNull(e, "e");
			base.OnLoad(e);

			if (!Sitecore.Context.ClientPage.IsEvent)
			{
				RenderFieldSets();
			}
		}

		private void RenderFieldSets()
		{
			var currentFieldSet = FieldSetManager.GetSelectedFieldSetName();

			Options.Controls.Add(new LiteralControl(RenderUtils.HtmlTextWriterWrapper(writer =>
		   {
			   var personalFieldSets = FieldSetManager.LoadFieldSets();
			   foreach (var fieldSet in personalFieldSets)
			   {

				   // The name is JavaScript-encoded, and null becomes empty, so it stays a valid
				   // literal inside the posted command.
				   var jsFieldSetSelection = "javascript:window.parent.hhPivot.showBusyIndicator(); scForm.postEvent(this,event,'hhpivot:selectFieldSet(name={0})')".FormatWith(HttpUtility.JavaScriptStringEncode(fieldSet.FieldSetName ?? ""));
				   var className = currentFieldSet == fieldSet.FieldSetName ? "scRibbonToolbarSmallButtonDown" : "scRibbonToolbarSmallButton";

				   writer.AddAttribute(HtmlTextWriterAttribute.Href, "#");
				   writer.AddAttribute(HtmlTextWriterAttribute.Class, className);
				   writer.AddAttribute(HtmlTextWriterAttribute.Title, fieldSet.FieldSetName);
				   writer.AddAttribute(HtmlTextWriterAttribute.Onclick, jsFieldSetSelection);
				   writer.RenderBeginTag(HtmlTextWriterTag.A);

				   writer.AddAttribute(HtmlTextWriterAttribute.Class, "header");
				   writer.RenderBeginTag(HtmlTextWriterTag.Span);
				   // Long names are clipped to 50 characters for display, while the full name
				   // stays in the title attribute.
				   writer.Write(HttpUtility.HtmlEncode(Sitecore.StringUtil.Clip(fieldSet.FieldSetName, 50, true)));
				   writer.RenderEndTag();

				   writer.RenderEndTag();
			   }
		   })));
		}
	}
}
