/*
 * Dialog for creating, editing or copying a named field set (a list of field IDs with column
 * widths) stored through FieldSetManager. Each request resolves the context item from "cid" so the
 * field picker offers that item's template fields, and looks up the set named by "name". In copy
 * mode the loaded set's name gets "_copy" appended. The first load registers client scripts and
 * fills the controls; later event requests without a pipeline are dispatched as Sheer messages. OK
 * validates the name, a field count of 1 to 8, and a unique name when copying, then saves the set
 * and selects it.
 */
using System;
using System.Linq;
using System.Web.UI.WebControls;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Controls;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Utility;
using Sitecore;
using Sitecore.Controls;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Web;
using Sitecore.Web.UI.Sheer;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Dialogs
{
    public class ManageFieldSet : DialogPage
    {
        protected TextBox FieldSetName;
        protected FieldPicker SelectedFields;

        /// <summary>
        /// Null when "name" is absent or matches no stored set.
        /// </summary>
        private PivotFieldSet _editingFieldSet;
        private Item _currentItem;

        protected override void OnLoad(EventArgs e)
        {

            base.OnLoad(e);

            string contextId = Context.Request.Params["cid"];
            if (!string.IsNullOrEmpty(contextId))
            {
                ID id = Sitecore.Data.ID.Parse(contextId);
                _currentItem = Sitecore.Context.ContentDatabase.GetItem(id);

                // Limits the picker to fields of the context item's template.
                SelectedFields.TemplateItem = _currentItem.Template;
            }

            // Runs on every request, because SaveFieldSetInSettings relies on it during OK.
            LoadEditingFieldSet();

            if (!Sitecore.Context.ClientPage.IsEvent)
            {
                LoadClientScripts();
                LoadControlValues();
            }
            else
            {
                // A client message that is not part of a running pipeline is dispatched to this
                // page's handlers, with output enabled so their responses reach the client.
                if (String.IsNullOrEmpty(Sitecore.Context.ClientPage.ClientRequest.Pipeline))
                {
                    SheerResponse.EnableOutput();
                    MessageProcessor.DispatchMessage(Sitecore.Context.ClientPage.ClientRequest, ViewState);
                }
            }


        }

        private void LoadControlValues()
        {
            if (_editingFieldSet != null)
            {
                FieldSetName.Text = _editingFieldSet.FieldSetName;
                // The picker's value is the array of field IDs in the set's order.
                SelectedFields.Value = _editingFieldSet.Fields.Select(c => c.FieldID).ToArray();
            }
        }

        private void LoadEditingFieldSet()
        {

            string fieldSetToEdit = Page.Request.Params["name"];
            if (!string.IsNullOrEmpty(fieldSetToEdit))
            {
                var existingFieldSets = FieldSetManager.LoadFieldSets();
                // The name match is exact and case-sensitive, and the first match wins.
                _editingFieldSet = existingFieldSets.Where(cs => cs.FieldSetName == fieldSetToEdit).FirstOrDefault();
            }

            if (Page.Request.Params["mode"] == "copy")
            {
                // Renames only the loaded object, e.g. "Basic" becomes "Basic_copy", which then
                // shows as the default name.
                _editingFieldSet.FieldSetName += "_copy";
            }
        }

        private void LoadClientScripts()
        {
            Page.ClientScript.RegisterClientScriptInclude("Jquery", "/sitecore/shell/Controls/Lib/jQuery/jquery-1.10.2.min.js");

            // Defines the $sc alias only if it is missing; noConflict hands $ back to whatever
            // owned it before.
            Page.ClientScript.RegisterClientScriptBlock(GetType(), "JQueryNoConflict", "<script>if (!window.$sc) $sc = jQuery.noConflict();</script>");

            Page.ClientScript.RegisterClientScriptInclude("ManageFieldSet", "/sitecore/shell/Applications/Pivot/Dialogs/ManageFieldSet.js");
        }

        protected override void OK_Click()
        {
            var editedFieldSet = CreateFieldSetFromRequest();

            if (string.IsNullOrEmpty(editedFieldSet.FieldSetName))
            {
                SheerResponse.Alert("Please specify a field set name.");
                return;
            }

            // Nine or more fields are rejected.
            if (editedFieldSet.Fields.Count > 8)
            {
                SheerResponse.Alert("You can have a maximum of 8 fields in a fieldset.");
                return;
            }

            if (!editedFieldSet.Fields.Any())
            {
                SheerResponse.Alert("Please add at least one field to the fieldset.");
                return;
            }

            // Only copy mode checks for duplicates, and the check ignores case, so "basic" clashes
            // with an existing "Basic".
            if (Page.Request.Params["mode"] == "copy" && 
                FieldSetManager.LoadFieldSets().Where(fs => fs.FieldSetName.ToLower() == editedFieldSet.FieldSetName.ToLower()).Any())
            {
                SheerResponse.Alert("Please specify a unique field set name.");
                return;
            }

            SaveFieldSetInSettings(editedFieldSet);

            base.OK_Click();
        }


        private void SaveFieldSetInSettings(PivotFieldSet editedFieldSet)
        {
            string dictionaryKey;
            // When editing, the key is the old lower-cased name, so a renamed set replaces its own
            // entry. A new set or a copy uses its own lower-cased name.
            if (_editingFieldSet == null || Page.Request.Params["mode"] == "copy")
                dictionaryKey = editedFieldSet.FieldSetName.ToLower();
            else
                dictionaryKey = _editingFieldSet.FieldSetName.ToLower();

            FieldSetManager.SaveFieldSet(dictionaryKey, editedFieldSet);
            // Marks the saved set as the selected one, by its display name.
            FieldSetManager.SelectFieldSet(editedFieldSet.FieldSetName);

        }

        private PivotFieldSet CreateFieldSetFromRequest()
        {
            // Every field gets a fixed column width of 400; widths from the loaded set are not
            // carried over.
            return new PivotFieldSet
            {
                FieldSetName = FieldSetName.Text,
                Fields = SelectedFields.Value.Select(id =>
                                                         new PivotFieldSet.PivotField { FieldID = id, ColumnWidth = 400 })
                                                  .ToList(),
            };
        }
    }
}
