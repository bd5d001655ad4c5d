/*
 * Abstract base for combo box editors. It renders a one-row table holding a visible text input
 * that shows GetDisplayValue, a hidden input that carries the raw Value under the editor ID, and,
 * when editable, a dropdown image that calls hhPivot.comboBoxClicked. Subclasses supply
 * UndoEventName and may override GetDisplayValue and UndoChanges. UpdateClientValue stores a new
 * value and pushes both the display text and the raw value to the browser; UndoChanges pushes the
 * stored ones back.
 */
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Contracts;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
using Sitecore.Diagnostics;
using Sitecore.Resources;
using Sitecore.Web.UI.Sheer;
using System;
using System.Web.UI;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Editors
{
	public abstract class ComboBoxBase : EditorBase , IPopupOwner
	{
		public abstract String UndoEventName { get; }

		/// <summary>
		/// Whether a user can only select a value in the dropdown (INPUT readonly=readonly)
		/// </summary>
		public bool SelectOnly { get; set; }

		/// <summary>
		/// The dropdown icon. This can be changed for combo boxes that don't display pop ups(scCombobox ... ) not ( scCombobox{Large,Small} ... )
		/// </summary>
		public string Glyph { get; set; }
        
        protected string ClientCommandPrefix { get; set; }

		public ComboBoxBase(StateBag viewState) : base(viewState)
		{
             // These are defaults that a subclass constructor can replace after base runs;
             // ClientCommandPrefix names the commands sent by the click and dropdown handlers.
             Glyph = "Images/ribbondropdown.gif";
             Class = "scContentControl";
             ClientCommandPrefix = "hhcombobox";
		}

		public override void RenderControl(HtmlTextWriter writer)
		{
			writer.AddAttribute(HtmlTextWriterAttribute.Class, Class);
            // The table takes an "_holder" suffix so the bare ID stays free for the hidden input
            // that holds the raw value.
            writer.AddAttribute(HtmlTextWriterAttribute.Id, ID + "_holder");
			writer.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "0");
			writer.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
			writer.AddAttribute(HtmlTextWriterAttribute.Border, "0");

			writer.RenderBeginTag(HtmlTextWriterTag.Table);
			writer.RenderBeginTag(HtmlTextWriterTag.Tr);

			writer.AddAttribute(HtmlTextWriterAttribute.Width, "100%");
			writer.RenderBeginTag(HtmlTextWriterTag.Td);

			if (SelectOnly || ReadOnly)
			{
				writer.AddAttribute(HtmlTextWriterAttribute.ReadOnly, "readonly");
			}

            // In select-only mode a click on the text box posts a <prefix>:click command carrying
            // the editor ID and the hidden input's value, which is read at click time.
            if (SelectOnly && !ReadOnly)
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Onclick, Sitecore.Context.ClientPage.GetClientEvent(ClientCommandPrefix + ":click(id=" + ID + ",value=' + $sc('#" + ID + "').val() +')"));
            }
		
			writer.AddAttribute(HtmlTextWriterAttribute.Id, ID + "_text");

			if (ReadOnly)
			{
				writer.AddAttribute(HtmlTextWriterAttribute.Class, "scComboboxEdit hhComboDisabled");
			}
			else
			{
                writer.AddAttribute(UNDO_EVENT_ATTRIBUTE, UndoEventName);
				writer.AddAttribute(HtmlTextWriterAttribute.Class, "scComboboxEdit");
			}

			writer.AddAttribute(HtmlTextWriterAttribute.Type, "text");
			// This shows the display form, not the raw value; with the default GetDisplayValue the
			// two are the same.
			writer.AddAttribute(HtmlTextWriterAttribute.Value, Sitecore.StringUtil.EscapeQuote(GetDisplayValue()));

			if (ReadOnly)
			{
				writer.AddAttribute(HtmlTextWriterAttribute.ReadOnly, "readonly");
				writer.AddAttribute(HtmlTextWriterAttribute.Disabled, "disabled");
			}

			// Table editor events are attached only when the text can be typed into, so neither
			// select-only nor read-only boxes get them.
			if (!SelectOnly && !ReadOnly)
			{
				AddTableEditorEvents(writer);
			}

			writer.RenderBeginTag(HtmlTextWriterTag.Input);
			writer.RenderEndTag();
            
            writer.AddAttribute(HtmlTextWriterAttribute.Id, ID);
            writer.AddAttribute(HtmlTextWriterAttribute.Type, "hidden");
            writer.AddAttribute(HtmlTextWriterAttribute.Value, Sitecore.StringUtil.EscapeQuote(Value));
            writer.AddAttribute(UNDO_EVENT_ATTRIBUTE, UndoEventName);
            writer.RenderBeginTag(HtmlTextWriterTag.Input);
            writer.RenderEndTag();
            
			writer.RenderEndTag();

			writer.RenderBeginTag(HtmlTextWriterTag.Td);
			ImageBuilder imageBuilder = new ImageBuilder();
			imageBuilder.Src = Glyph;

			if (ReadOnly)
			{
				imageBuilder.Class = "scComboboxDropDown hhComboDisabled";
			}
			else
			{
				imageBuilder.Class = "scComboboxDropDown";
			}

			imageBuilder.Align = "absmiddle";

			if (!ReadOnly)
			{
				imageBuilder.RollOver = true;
                imageBuilder.OnClick = "return hhPivot.comboBoxClicked(this, event, '" + ClientCommandPrefix + "', '" + ID + "')";
			}

			writer.Write(imageBuilder.ToString());
			writer.RenderEndTag();
			writer.RenderEndTag();
			writer.RenderEndTag();
		}

		public void UpdateClientValue(string value)
		{
			// Output is disabled while Value is assigned so the assignment adds nothing to the
			// Sheer response; the two explicit SetAttribute calls then update the display and raw
			// inputs.
			SheerResponse.DisableOutput();
			Value = value;
			SheerResponse.EnableOutput();

			SheerResponse.SetAttribute(ID + "_text", "value", GetDisplayValue());
			SheerResponse.SetAttribute(ID, "value", value);

			// After notifying the client, the form is also flagged as modified.
			this.NotifyClientOfChange();
			SheerResponse.SetModified(true);
		}

		#region Private Functions

		protected virtual void UndoChanges()
		{
			SheerResponse.SetAttribute(ID + "_text", "value", GetDisplayValue());
			SheerResponse.SetAttribute(ID, "value", Value);
			ClearClientFieldChange();
		}
		#endregion

		protected virtual string GetDisplayValue()
		{
			return Value;
		}
	}
}
