/*
 * Renders a single checkbox input editor and restores its stored value when an undo event arrives.
 * The box is checked only when Value is exactly "1"; any other value, including null or "true",
 * renders it unchecked. The undo event name written as an attribute on the input is the same
 * string ProcessEvent matches, so the two must stay identical.
 */
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
using Sitecore.Data;
using Sitecore.StringExtensions;
using Sitecore.Web.UI.Sheer;
using System.Web;
using System.Web.UI;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Editors
{
	public class Checkbox : EditorBase
	{
		public Checkbox(StateBag viewState) : base(viewState)
		{
			this.Class = "scContentControlCheckbox";
		}

		public override ID[] GetTypesForControl()
		{
			// Exactly one ID is returned, and the string is parsed into a new ID on each call.
			return new ID[] { new ID("{7B8C6C47-D1CC-4FB3-9BC3-F4390DF58B47}") };
		}

		public override string[] GetHandledEvents()
		{
			return new string[] { "hhcheckbox:undo" };
		}

		public override void RenderControl(HtmlTextWriter writer)
		{
			writer.AddAttribute(HtmlTextWriterAttribute.Class, Class);
			writer.AddAttribute(UNDO_EVENT_ATTRIBUTE, "hhcheckbox:undo");
			writer.AddAttribute(HtmlTextWriterAttribute.Id, ID);

			if (this.ReadOnly)
			{
				writer.AddAttribute(HtmlTextWriterAttribute.Disabled, "disabled");
				writer.AddAttribute(HtmlTextWriterAttribute.ReadOnly, "readonly");

			}
			AddTableEditorEvents(writer);

			if (Value == "1")
			{
				writer.AddAttribute(HtmlTextWriterAttribute.Checked, "checked");
			}

			writer.AddAttribute(HtmlTextWriterAttribute.Type, "Checkbox");

			writer.RenderBeginTag(HtmlTextWriterTag.Input);
			writer.RenderEndTag();
		}

		public override void ProcessEvent(FrontEndEvent message)
		{
			if (message.EventHandler == "hhcheckbox:undo")
			{
				UndoChange();
			}
		}

		#region Private Functions

		protected void UndoChange()
		{
			// The stored value is JavaScript-encoded so quotes or backslashes in it cannot break
			// the evaluated call; null is sent as an empty string.
			SheerResponse.Eval("hhPivot.setCheckboxValue('{0}', '{1}')".FormatWith(ID, HttpUtility.JavaScriptStringEncode(Value ?? "")));
			ClearClientFieldChange();
		}
		#endregion
	}
}
