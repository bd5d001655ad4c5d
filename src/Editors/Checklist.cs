/*
 * Renders a multi-select checklist as a fieldset of checkboxes, one per item from the field's
 * source lookup, and answers the select-all, deselect-all, invert and undo commands with client
 * script. Value is a pipe-separated list of item IDs: an ID that matches a source item checks that
 * item's box, and IDs left over are listed afterwards as extra checked boxes labelled as not in
 * the list or not found. Rendering reads from the context content database.
 */
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Globalization;
using Sitecore.StringExtensions;
using Sitecore.Web.UI.HtmlControls;
using Sitecore.Web.UI.HtmlControls.Data;
using Sitecore.Web.UI.Sheer;
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Editors
{
	public class Checklist : EditorBase
	{
		public Checklist(StateBag viewState) : base(viewState)
		{
			this.Class = "scContentControlChecklist";
		}

		public override ID[] GetTypesForControl()
		{
			return new ID[] { new ID("{E8D14B69-BC8C-4EE3-A16D-8FFFF3029878}") };
		}

		public override String[] GetHandledEvents()
		{
            return new String[] { "checklist:checkall", "checklist:uncheckall", "checklist:invert", "hhchecklist:undo" };
		}

		public override void RenderControl(System.Web.UI.HtmlTextWriter writer)
		{
			writer.AddAttribute(HtmlTextWriterAttribute.Class, Class);
			writer.AddAttribute(HtmlTextWriterAttribute.Id, ID);

            writer.AddAttribute(UNDO_EVENT_ATTRIBUTE, "hhchecklist:undo");

            if (ReadOnly)
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Disabled, "disabled");
            }

			writer.RenderBeginTag(HtmlTextWriterTag.Fieldset);

			writer.AddStyleAttribute(HtmlTextWriterStyle.Width, "100%");
			writer.AddStyleAttribute(HtmlTextWriterStyle.Height, "100%");
			writer.AddStyleAttribute(HtmlTextWriterStyle.Overflow, "auto");
			writer.RenderBeginTag(HtmlTextWriterTag.Div);

			Item editedItem = Sitecore.Context.ContentDatabase.GetItem(ItemID);
			Item[] items;
			// The lookup runs under the edited item's language so language-dependent sources
			// resolve in it; disposing the switcher restores the previous language.
			using (new LanguageSwitcher(ItemLanguage))
			{
				items = LookupSources.GetItems(editedItem, Source);
			}

			// Example: "{A}||{B}|{C}" gives three entries, with the empty segment dropped; each ID
			// matched below is removed, so only IDs with no source item remain for the second
			// loop. An ID stored twice is removed once, so its second copy also appears as a
			// leftover.
			var unmatchedValues = new List<string>(Value.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries));

			foreach (var item in items)
			{
				String itemID = item.ID.ToString();
				String checkboxUID = Sitecore.Web.UI.HtmlControls.Control.GetUniqueID("CB");
				writer.AddAttribute(HtmlTextWriterAttribute.Id, checkboxUID);
				writer.AddAttribute(HtmlTextWriterAttribute.Value, itemID);
				writer.AddAttribute(HtmlTextWriterAttribute.Type, "checkbox");

				if (ReadOnly)
				{
                    writer.AddAttribute(HtmlTextWriterAttribute.Disabled, "disabled");
				}
				else
				{
					// Only editable boxes get the handler, and it passes the enclosing fieldset
					// rather than the box itself to hhPivot.changed.
					writer.AddAttribute("onchange", "javascript:return hhPivot.changed($sc(this).parents('fieldset')[0],event)");
				}

				// Matching is an exact, case-sensitive comparison with the ID's string form, so a
				// stored ID in another casing or format ends up as a leftover.
				if (unmatchedValues.Contains(itemID))
				{
					writer.AddAttribute(HtmlTextWriterAttribute.Checked, "checked");
					unmatchedValues.Remove(itemID);
				}

				writer.RenderBeginTag(HtmlTextWriterTag.Input);
				writer.RenderEndTag();

				writer.AddAttribute(HtmlTextWriterAttribute.For, checkboxUID);
				writer.RenderBeginTag(HtmlTextWriterTag.Label);
				writer.Write(HttpUtility.HtmlEncode(item.DisplayName));
				writer.RenderEndTag();

				// WriteBeginTag writes only "<br", so the self-closing end is written by hand.
				writer.WriteBeginTag("br");
				writer.Write(" />");
			}

			foreach (var unmatchedValue in unmatchedValues)
			{
				string checkboxUID = Sitecore.Web.UI.HtmlControls.Control.GetUniqueID("CB");
				writer.AddAttribute(HtmlTextWriterAttribute.Id, checkboxUID);
				writer.AddAttribute(HtmlTextWriterAttribute.Value, unmatchedValue);
				writer.AddAttribute(HtmlTextWriterAttribute.Type, "checkbox");
				// Leftover boxes are always checked and get neither the onchange handler nor the
				// disabled attribute.
				writer.AddAttribute(HtmlTextWriterAttribute.Checked, "checked");
				writer.RenderBeginTag(HtmlTextWriterTag.Input);
				writer.RenderEndTag();

				writer.AddAttribute(HtmlTextWriterAttribute.For, checkboxUID);
				writer.RenderBeginTag(HtmlTextWriterTag.Label);

				Item item = Sitecore.Context.ContentDatabase.GetItem(unmatchedValue);

				if (item != null)
				{
					var text = Translate.Text("[Not in the selection List]");
					writer.Write(HttpUtility.HtmlEncode(item.DisplayName + " " + text));
				}
				else
				{
					var text = Translate.Text("[Item not found]");
					writer.Write(HttpUtility.HtmlEncode(unmatchedValue + " " + text));
				}

				writer.RenderEndTag();

				writer.WriteBeginTag("br");
				writer.Write(" />");
			}

			writer.RenderEndTag();
			writer.RenderEndTag();
		}

		public override void ProcessEvent(FrontEndEvent message)
		{
			if (message.EventHandler == "checklist:checkall")
			{
				// These commands only run client script against the editor ID; the server-side
				// Value is not touched.
				SheerResponse.Eval("hhPivot.checklistSelectAll('{0}')".FormatWith(ID));
			}
			else if (message.EventHandler == "checklist:uncheckall")
			{
				SheerResponse.Eval("hhPivot.checklistDeselectAll('{0}')".FormatWith(ID));
			}
			else if (message.EventHandler == "checklist:invert")
			{
				SheerResponse.Eval("hhPivot.checklistInvertSelection('{0}')".FormatWith(ID));
			}
			else if (message.EventHandler == "hhchecklist:undo")
			{
				UndoChanges();
			}
		}

		private void UndoChanges()
		{
			// Restores the checkboxes to the stored value string and clears the client change mark.
			SheerResponse.Eval("hhPivot.resetCheckList('{0}', '{1}')".FormatWith(ID, HttpUtility.JavaScriptStringEncode(Value ?? "")));
			ClearClientFieldChange();
		}
	}
}
