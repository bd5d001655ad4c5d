/*
 * Builds the HTML for an item and field grid: a header table of the selected field columns and a
 * body table with one row per item, all written through an HtmlTextWriter. Initialize must supply
 * the field columns and view state before any render call. User settings loaded at construction
 * decide whether a workflow column appears, and the header, the rows and the bucket search rows
 * all follow that same choice, so column counts line up. Rows come from a recursive walk of the
 * item tree, a flat list of IDs, or a partial refresh keyed by item ID, and a bucket parent may be
 * replaced by a search row. Each field cell holds a status line, optional command buttons and an
 * editor control chosen by field type.
 */
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Utility;

using Sitecore;
using Sitecore.Collections;
using Sitecore.Data;
using Sitecore.Data.Fields;
using Sitecore.Data.Items;
using Sitecore.Data.Managers;
using Sitecore.Data.Templates;
using Sitecore.Globalization;
using Sitecore.Resources;
using Sitecore.Shell;
using Sitecore.Shell.Framework.Commands;
using Sitecore.Workflows;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.UI;

using Constants = Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Utility.Constants;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Controls
{
	using Editors;

	using static Models.PivotFieldSet;

	/// <summary>
	/// Class creating the Field Table used to interact wth items
	/// and their fields.
	/// </summary>
	public class FieldTable
	{
		/// <summary>
		/// ID of a field read on each field definition item; when that item has a non-empty value
		/// for it, GetFieldDisplayName uses it ahead of the display name and name.
		/// </summary>
		private readonly ID TITLE_FIELD = new ID("{19A69332-A23E-4E70-8D16-B2640CB24CC8}");

		#region Private Fields

		private string _baseId;

		/// <summary>
		///    Current selected fields.
		/// </summary>
		private IEnumerable<PivotField> _fields;

		/// <summary>
		///    ViewState holder.
		/// </summary>
		private StateBag _viewState;

		/// <summary>
		/// User's settings.
		/// </summary>
		private UserSettings _userSettings;

		#endregion
		#region Constructor

		/// <summary>
		/// Settings are loaded once per instance, so ShowWorkflow stays the same for the header,
		/// every row and the bucket search colspan that this instance renders.
		/// </summary>
		public FieldTable()
		{
			_userSettings = UserSettingsManager.LoadUserSettings();
		}

		/// <summary>
		/// Must be called before any render method, because the header, each row and the bucket
		/// colspan all enumerate the columns given here, and editors are built against the supplied
		/// view state.
		/// </summary>
		public void Initialize(string baseId, IEnumerable<PivotField> columns, StateBag viewState)
		{
			_baseId = baseId;
			_fields = columns;
			_viewState = viewState;
		}

		#endregion
		#region Public Methods

		/// <summary>
		///    Builds Html code for a table control containing
		///    information pertaining to a specified item and
		///    fields. Depending on selected options and rights
		///    for the current user the table appears differently.
		/// </summary>
		/// <param name="writer">
		///    HTML output to append to.
		/// </param>
		/// <param name="treeRoot">
		///    The base item of the field table
		/// </param>
		/// <param name="levels">
		///    How many levels of children to render.
		/// </param>
		public void RenderTable(HtmlTextWriter writer, Item treeRoot, int levels)
		{
			// Set header as its own div to avoid scrolling issues for the row controls.
			writer.AddAttribute(HtmlTextWriterAttribute.Class, "hhFieldTableHeaderWrapper");
			writer.RenderBeginTag(HtmlTextWriterTag.Div);

			// Add needed classes for jQuery call
			writer.AddAttribute(HtmlTextWriterAttribute.Class, "hhFieldTableHeader");

			// Include field column headers
			writer.RenderBeginTag(HtmlTextWriterTag.Table);
			// Header and body are two separate tables, so their columns line up only because
			// RenderTableHeader and RenderTableRow emit them in the same order: version, then the
			// optional workflow column, then each field.
			RenderTableHeader(writer);
			writer.RenderEndTag();

			writer.RenderEndTag();

			// Add needed classes for jQuery call
			writer.AddAttribute(HtmlTextWriterAttribute.Class, "hhFieldTable");

			// Add onClick event
			writer.AddAttribute(
				HtmlTextWriterAttribute.Onclick,
				"javascript:return hhPivot.fieldTableClick(event);");

			// Create table object
			writer.RenderBeginTag(HtmlTextWriterTag.Table);

			// levels is passed straight to RenderTableRows; for example, 1 renders the root and
			// its visible children, each child without its own children.
			RenderTableRows(treeRoot, writer, levels);

			writer.RenderEndTag();
		}

		/// <summary>
		/// Returns rows for the direct children only, and never the item's own row. Each child is
		/// rendered with a level count of 0, so no grandchildren are included. A bucket parent
		/// yields only its search row instead, while the user setting hides bucket items.
		/// </summary>
		public string RenderChildRows(Item currentItem)
		{
			return RenderUtils.HtmlTextWriterWrapper(writer =>
			{
				// Special logic for Bucket Parents
				if (((CheckboxField)currentItem.Fields[Constants.IS_BUCKET_FIELD_ID]).Checked
					&& !UserSettingsManager.ShowBucketItems) {
					RenderBucketSearchRow(currentItem, writer);
					return;
				}

				var children = currentItem.GetChildren();

				foreach (var childItem in RenderUtils.FilterHiddenItems(children))
				{
					RenderTableRows(childItem, writer, 0);
				}
			});
		}

		/// <summary>
		/// Outputs the HTML for a list of items, primarily meant for rendering search results as part
		/// of the Bucket Search.
		/// </summary>
		/// <param name="itemIDs">The ids of the items to render.</param>
		/// <returns></returns>
		internal string RenderItemListRows(Database db, IEnumerable<ID> itemIDs, Language language)
		{
			return RenderUtils.HtmlTextWriterWrapper(writer =>
			{
				// Each ID is loaded in the requested language and rendered as a single row in the
				// order given, without any of its children; an ID that does not resolve is left out.
				foreach (var currentItem in itemIDs.Select(i => db.GetItem(i, language)).Where(i => i != null)) {
					RenderTableRows(currentItem, writer, 0);
				}
			});
		}

		internal string RenderRowsByIDList(Database db, ID rootItemID, Language language, Dictionary<ID, SoftRefreshRequest> refreshRequestItems)
		{
			return RenderUtils.HtmlTextWriterWrapper(writer =>
			{
				// With no refresh requests the result is an empty string; otherwise the root is
				// loaded in the requested language and the walk expands only branches whose IDs
				// are keys in the dictionary.
				if (refreshRequestItems.Any()) {
					var rootItem = db.GetItem(rootItemID, language);

					RenderRowsByIDList(writer, rootItem, refreshRequestItems);
				}
			});           
		}

		/// <summary>
		/// Renders what the writer action writes (one row) into a string.
		/// </summary>
		public string RenderRow(Action<HtmlTextWriter> op)
		{
			return RenderUtils.HtmlTextWriterWrapper(op);
		}

		internal string RenderTableHeader()
		{
			return RenderUtils.HtmlTextWriterWrapper(writer =>
			{
				// Header markup alone, returned as a string and built by the same routine that
				// RenderTable uses.
				RenderTableHeader(writer);
			});
		}

		#endregion
		#region Private Methods

		private void RenderRowsByIDList(HtmlTextWriter writer, Item currentItem, Dictionary<ID, SoftRefreshRequest> refreshRequestItems)
		{
			// Re-renders this item's row, then its children. A child whose ID is a key in
			// refreshRequestItems is expanded recursively; any other child gets only its own row
			// and no descendants. The walk therefore follows only unbroken paths of requested IDs
			// from the root.
			RenderTableRow(currentItem, writer);

			// Special logic for Bucket Parents
			if (((CheckboxField)currentItem.Fields[Constants.IS_BUCKET_FIELD_ID]).Checked
				&& !UserSettingsManager.ShowBucketItems) {
				RenderBucketSearchRow(currentItem, writer);

				// The indexer needs an entry for this bucket parent. Reaching here through a child
				// guarantees the key exists, but a bucket root must also be a key, or the
				// dictionary lookup throws.
				var request = refreshRequestItems[currentItem.ID];

				// Render all the Bucket rows
				foreach (var childItem in request.BucketItemIDs.Select(i => currentItem.Database.GetItem(i, currentItem.Language)).Where(i => i != null))
				{
					// Previously found bucket items are re-rendered from the IDs stored in the
					// request, in that order. IDs that no longer resolve are skipped, and each
					// found item gets only its own row.
					RenderTableRows(childItem, writer, 0);
				}
			}
			else
			{
				// Dig into the children of the current item.
				foreach (var childItem in RenderUtils.FilterHiddenItems(currentItem.Children))
				{
					if (refreshRequestItems.Keys.Contains(childItem.ID))
					{
						RenderRowsByIDList(writer, childItem, refreshRequestItems);
					}
					else
					{
						RenderTableRow(childItem, writer);
					}
				}
			}
		}

		private void RenderTableHeader(HtmlTextWriter writer)
		{
			// Each AddAttribute call attaches to the next RenderBeginTag, so the class and mouse
			// handlers added below belong to the header tr, not to the thead.
			writer.RenderBeginTag(HtmlTextWriterTag.Thead);

			// Add a class so we can style controls and apply interactivity
			writer.AddAttribute(HtmlTextWriterAttribute.Class, "hhFieldTableHeaderRow");

			// Attach the browser events
			writer.AddAttribute("onmousemove", "return hhPivot.headerMouseMove(this,event)");
			writer.AddAttribute("onmousedown", "return hhPivot.headerMouseDown(this,event)");
			writer.AddAttribute("onmouseout", "return hhPivot.headerMouseOut(this,event)");

			// Begin the row itself
			writer.RenderBeginTag(HtmlTextWriterTag.Tr);

			/***************
			 * VERSION
			 **************/

			RenderVersionColumnHead(writer);

			/***************
			 * WORKFLOW
			 **************/

			RenderWorkflowColumnHead(writer);

			/***************
			 * FIELDS
			 **************/

			// Iterate through the rest of the selected rows
			foreach (var fieldItem in _fields)
			{
				var id = new ID(fieldItem.FieldID);
				// The column's field definition item is looked up in the content database. A
				// definition that is missing still gets a th, so the header keeps the same column
				// count as the rows.
				var field = Context.ContentDatabase.GetItem(id);

				// The th id ends in the field's short ID, and data-width carries the column width
				// stored for this column.
				writer.AddAttribute(HtmlTextWriterAttribute.Id, $"FieldName_{id.ToShortID()}");
				writer.AddAttribute("data-width", fieldItem.ColumnWidth.ToString());

				if (field != null) {
					writer.AddAttribute(HtmlTextWriterAttribute.Title, field["__Long Description"]);
				}

				writer.RenderBeginTag(HtmlTextWriterTag.Th);

				// Header row contents

				if (field != null) {
					// With a short description the header reads 'Name - ShortDescription';
					// otherwise it reads 'Section.Name', taking the section from the field item's
					// parent. For example, a field named Title under a section Data, with no short
					// description, gives 'Data.Title'.
					if (!string.IsNullOrEmpty(field["__Short Description"])) {
						writer.WriteEncodedText($"{GetFieldDisplayName(field)} - {field["__Short Description"]}");
					}
					else {
						var section = field.Parent;

						writer.WriteEncodedText((section.DisplayName ?? section.Name) + ".");
						writer.WriteEncodedText(GetFieldDisplayName(field));
					}
				}
				else if (fieldItem.FieldID != Guid.Empty) {
					// A column with an empty field ID and no definition gets an empty header cell;
					// a non-empty ID that does not resolve shows this placeholder.
					writer.Write("[Field not found]");
				}

				writer.RenderEndTag();
			}
			writer.RenderEndTag();

			writer.RenderEndTag();
		}

		private string GetFieldDisplayName(Item fieldItem)
		{
			// Falls back in order: the TITLE_FIELD value, then the display name, then the item
			// name. An empty string counts as absent at each step.
			if (!string.IsNullOrEmpty(fieldItem[TITLE_FIELD]))
			{
				return fieldItem[TITLE_FIELD];
			}

			if (!string.IsNullOrEmpty(fieldItem.DisplayName))
			{
				return fieldItem.DisplayName;
			}

			return fieldItem.Name;
		}

		/// <summary>
		/// Renders a single Item's content in a row beneath the table headings and
		/// controls the recursive behavior of the switcher & children.
		/// </summary>
		/// <param name="currentItem">Item to render.</param>
		/// <param name="writer">Writer to render to.</param>
		/// <param name="levelsToRender">How many more levels to render. 0 to continue rendering until there are no children.</param>
		private void RenderTableRows(Item currentItem, HtmlTextWriter writer, int levelsToRender)
		{
			// The current item's row is always written; descent continues only while
			// levelsToRender is non-zero, and it drops by one per level. Traced: 2 renders the
			// item, its children (1) and its grandchildren (0), then stops; 0 renders the item
			// alone; a negative count never reaches zero and so renders the whole visible subtree.
			RenderTableRow(currentItem, writer);

			if (levelsToRender != 0)
			{
				// Special logic for Bucket Parents
				if (((CheckboxField)currentItem.Fields[Constants.IS_BUCKET_FIELD_ID]).Checked
					&& !UserSettingsManager.ShowBucketItems) {
					// While the user setting hides bucket items, a bucket parent's children are
					// replaced by one search row, and the descent ends here.
					RenderBucketSearchRow(currentItem, writer);
				}
				else
				{
					var children = currentItem.GetChildren();

					// Only children returned by RenderUtils.FilterHiddenItems are rendered, and a
					// child left out takes its whole subtree with it.
					foreach (var childItem in RenderUtils.FilterHiddenItems(children))
					{
						RenderTableRows(childItem, writer, levelsToRender - 1);
					}
				}
			}
		}

		private void RenderBucketSearchRow(Item currentItem, HtmlTextWriter writer)
		{
			// The search row's ids join the prefix 'bucket' to the item's short ID, giving
			// ItemFields_bucket… for the row and search_bucket… for the input, so they differ from
			// the item's own ItemFields_ row id.
			var searchHostingElementId = "bucket" + currentItem.ID.ToShortID();

			// Outer Wrappers around the Table and header
			writer.AddAttribute(HtmlTextWriterAttribute.Id, "ItemFields_" + searchHostingElementId);
			writer.AddAttribute(HtmlTextWriterAttribute.Class, "hhFieldTableRow");

			// Wrap into a row of the outer table
			writer.RenderBeginTag(HtmlTextWriterTag.Tr);

			// Wrap into a cell of the row
			writer.AddAttribute(HtmlTextWriterAttribute.Colspan, (_fields.Count() + 1 + (_userSettings.ShowWorkflow ? 1 : 0)).ToString());
			// The colspan above counts the version column, the workflow column when shown, and
			// every field column. For example, three fields with workflow shown give 3 + 1 + 1 =
			// 5, so the search cell spans the full row.
			writer.AddAttribute(HtmlTextWriterAttribute.Class, "hhBucketSearchFieldTableCell");

			// Create table object
			writer.RenderBeginTag(HtmlTextWriterTag.Td);

			// The label's for attribute matches the id given to the text input below.
			writer.AddAttribute(HtmlTextWriterAttribute.For, "search_" + searchHostingElementId);
			writer.RenderBeginTag(HtmlTextWriterTag.Label);
			writer.Write("Find in bucket:");
			writer.RenderEndTag();

			writer.AddAttribute(HtmlTextWriterAttribute.Id, "search_" + searchHostingElementId);
			writer.AddAttribute(HtmlTextWriterAttribute.Type, "text");
			writer.AddAttribute(HtmlTextWriterAttribute.Class, "hhBucketSearchText scIgnoreModified");
			// Key presses go to hhPivot.bucketSearchKeyPress, and the search and clear elements
			// below call their own hhPivot handlers; this method only emits the markup.
			writer.AddAttribute("onkeypress", "return hhPivot.bucketSearchKeyPress(this,event);");
			writer.RenderBeginTag(HtmlTextWriterTag.Input);
			writer.RenderEndTag();

			writer.AddAttribute(HtmlTextWriterAttribute.Class, "hhBucketSearchButtonContainer");
			writer.RenderBeginTag(HtmlTextWriterTag.Span);

			writer.AddAttribute(HtmlTextWriterAttribute.Class, "hhBucketSearchButton");
			writer.AddAttribute(HtmlTextWriterAttribute.Onclick, "return hhPivot.searchForBucketItems(this,event);");
			writer.RenderBeginTag(HtmlTextWriterTag.Div);
			writer.RenderEndTag();

			writer.AddAttribute(HtmlTextWriterAttribute.Class, "hhBucketSearchResultClear");
			writer.AddAttribute(HtmlTextWriterAttribute.Onclick, "return hhPivot.clearBucketSearchResults(this,event);");
			writer.RenderBeginTag(HtmlTextWriterTag.Div);
			writer.Write("Clear Results");
			writer.RenderEndTag();

			writer.RenderEndTag(); // End buton container span

			writer.RenderEndTag(); // End outer row
			writer.RenderEndTag(); // End Table.
		}

		/// <summary>
		/// Creates the header for an item entry and renders it to the specified output.
		/// </summary>
		/// <param name="currentItem">Item owning this header block.</param>
		/// <param name="writer">Target output for rendering.</param>
		public void RenderTableRow(Item currentItem, HtmlTextWriter writer)
		{
			// Outer Wrappers around the Table and header
			writer.AddAttribute(HtmlTextWriterAttribute.Id, $"ItemFields_{currentItem.ID.ToShortID()}");
			// The row id joins ItemFields_ to the item's short ID, and data-item-revision puts the
			// item's current revision on the row for client script.
			writer.AddAttribute(HtmlTextWriterAttribute.Class, "hhFieldTableRow");
			writer.AddAttribute("data-item-revision", currentItem.Statistics.Revision);

			// Wrap into a row of the outer table
			writer.RenderBeginTag(HtmlTextWriterTag.Tr);

			/***************
			 * VERSION & INLINE CHILDREN CELLS
			 **************/

			RenderVersionColumnContent(currentItem, writer);

			/***************
			 * WORKFLOW
			 **************/

			RenderWorkflowColumnContent(currentItem, writer);

			/***************
			 * FIELDS
			 **************/

			// Write each of the other selected fields
			foreach (var fieldItem in _fields)
			{
				// Every selected column gets a td even when it stays empty, which keeps the cells
				// aligned with the header.
				var id = new ID(fieldItem.FieldID);

				// Wrap into a cell of the row
				writer.AddAttribute(HtmlTextWriterAttribute.Id, $"Field_{currentItem.ID.ToShortID()}_{id.ToShortID()}");
				writer.AddAttribute(HtmlTextWriterAttribute.Class, "hhFieldTableFieldCell");

				// Create table object
				writer.RenderBeginTag(HtmlTextWriterTag.Td);

				// Only show fields when we have versions available for this item and the proper language version
				if (currentItem.Versions.Count > 0 && id != ID.Null)
				{
					// Content is written only when the item's template contains the field, so a
					// column for a field from another template leaves this item's cell empty.
					var template = TemplateManager.GetTemplate(currentItem);
					var thisfield = currentItem.Fields[id];

					if (thisfield != null && template.ContainsField(thisfield.ID))
					{
						// The status div is always written, holding a non-breaking space when
						// there is no status, so every filled field cell starts with the same
						// status line.
						string status = GetStatusText(thisfield);

						writer.AddAttribute(HtmlTextWriterAttribute.Class, "hhFieldStatusText");
						writer.RenderBeginTag(HtmlTextWriterTag.Div);

						if (!string.IsNullOrEmpty(status)) {
							writer.Write($"[{status}]");
						}
						else {
							writer.Write("&nbsp;");
						}

						writer.RenderEndTag();

						// An empty field type falls back to 'text' before the field type item is
						// looked up.
						string type = StringUtil.GetString(thisfield.Type, "text");
						var fieldTypeItem = FieldTypeManager.GetFieldTypeItem(type);

						// The same control id is handed to the menu buttons and to the editor, so
						// each button's click handler receives the id of the editor in its own
						// cell.
						var controlID = $"FieldEditor_{currentItem.ID.ToShortID()}_{thisfield.ID.ToShortID()}";
						var readOnly = GetReadOnly(currentItem, thisfield);

						// With raw values switched on in the Content Editor user options, every
						// field gets a plain Text editor and no menu buttons.
						if (Sitecore.Shell.UserOptions.ContentEditor.ShowRawValues)
						{
							RenderRawValuesControl(writer, currentItem, thisfield, fieldTypeItem, controlID, readOnly);
						}
						else
						{
							RenderMenus(writer, currentItem, thisfield, fieldTypeItem, controlID, readOnly);
							RenderFieldControl(writer, currentItem, thisfield, fieldTypeItem, controlID, readOnly);
						}
					}
				}

				// Close the field cell
				writer.RenderEndTag();
			}

			// Close the row
			writer.RenderEndTag();
		}

		private string GetStatusText(Field field)
		{
			// Appends each applicable flag, translated and followed by a comma, in a fixed order,
			// then trims the last comma. For example, a shared field holding its standard value
			// gives 'shared,standard value'; a field with no flags gives an empty string.
			StringBuilder statusLine = new StringBuilder();

			if (field.Unversioned)
			{
				statusLine.Append(Translate.Text("unversioned"));
				statusLine.Append(",");
			}

			if (field.Shared)
			{
				statusLine.Append(Translate.Text("shared"));
				statusLine.Append(",");
			}

			if (field.InheritsValueFromOtherItem)
			{
				statusLine.Append(Translate.Text("original value"));
				statusLine.Append(",");
			}

			if (field.ContainsStandardValue)
			{
				statusLine.Append(Translate.Text("standard value"));
				statusLine.Append(",");
			}

			if (statusLine.Length > 0)
			{
				statusLine.Length--;
			}

			return statusLine.ToString();
		}

		private bool GetReadOnly(Item currentItem, Field field)
		{
			// Read-only when any check fails: the item's state cannot save, the field is not
			// writable, the user cannot write in this language, or the item's appearance is marked
			// read-only.
			bool IsReadOnly = !currentItem.State.CanSave() || !field.CanWrite;

			// Make sure items state permits writing in the specified language.
			if (!currentItem.Access.CanWriteLanguage())
			{
				IsReadOnly = true;
			}
			else if (currentItem.Appearance.ReadOnly)
			{
				IsReadOnly = true;
			}
			return IsReadOnly;
		}

		private void RenderVersionColumnHead(HtmlTextWriter writer)
		{
			// Fixed width hint for the version column; field columns take their widths from the
			// stored column settings instead.
			writer.AddAttribute(HtmlTextWriterAttribute.Id, "FieldTable_Version");
			writer.AddAttribute(HtmlTextWriterAttribute.Class, "hhTableVersionHeader");
			writer.AddAttribute("data-width", "110");
			writer.RenderBeginTag(HtmlTextWriterTag.Th);

			writer.Write("Version");

			writer.RenderEndTag();
		}

		private void RenderVersionColumnContent(Item currentItem, HtmlTextWriter writer)
		{
			// The cell is always written, even for an item with no version, so the row keeps its
			// column count.
			writer.AddAttribute(HtmlTextWriterAttribute.Id, "FieldVersionCell_" + currentItem.ID.ToShortID());
			writer.AddAttribute(HtmlTextWriterAttribute.Class, "hhVersionColumn");
			writer.RenderBeginTag(HtmlTextWriterTag.Td);

			// The version picker and lock link appear only when the item has versions in its
			// current language.
			if (currentItem.Versions.Count > 0)
			{
				writer.AddAttribute(HtmlTextWriterAttribute.Id, "FieldVersion_" + currentItem.ID.ToShortID());
				writer.AddAttribute(HtmlTextWriterAttribute.Class, "hhItemVersions");
				writer.AddAttribute(HtmlTextWriterAttribute.Onchange, "javascript:return hhPivot.itemVersionChanged(this, event)");
				writer.AddAttribute("onfocus", "javascript:return hhPivot.activateVersionControl(this,event)");

				writer.RenderBeginTag(HtmlTextWriterTag.Select);

				// Versions are listed newest first, and the option matching the loaded version is
				// preselected.
				foreach (var version in currentItem.Versions.GetVersionNumbers().OrderByDescending(v => v.Number))
				{
					if (version == currentItem.Version)
					{
						writer.AddAttribute(HtmlTextWriterAttribute.Selected, "selected");
					}

					writer.AddAttribute(HtmlTextWriterAttribute.Value, version.Number.ToString());
					writer.RenderBeginTag(HtmlTextWriterTag.Option);
					writer.Write(version.Number.ToString());
					writer.RenderEndTag();
				}
				writer.RenderEndTag();

				if (!Context.User.IsAdministrator)
				{
					// Non-administrators see a lock link only when they may lock the item or
					// already hold its lock. Holding it gives a Check in link; otherwise the link
					// reads Lock and Edit.
					if (currentItem.Locking.CanLock() || currentItem.Locking.HasLock())
					{
						writer.AddAttribute(HtmlTextWriterAttribute.Id, "LockAndEdit_" + currentItem.ID.ToShortID());
						if (currentItem.Locking.HasLock())
						{
							writer.AddAttribute(HtmlTextWriterAttribute.Class, "hhLockAndEdit hhLocked");
							writer.AddAttribute(HtmlTextWriterAttribute.Title, "Check in");
							writer.AddAttribute(HtmlTextWriterAttribute.Onclick, "javascript:return hhPivot.checkinClicked(this, event)");
						}
						else
						{
							writer.AddAttribute(HtmlTextWriterAttribute.Class, "hhLockAndEdit hhUnlocked");
							writer.AddAttribute(HtmlTextWriterAttribute.Title, "Lock and Edit");
							writer.AddAttribute(HtmlTextWriterAttribute.Onclick, "javascript:return hhPivot.lockAndEditClicked(this, event)");
						}

						writer.RenderBeginTag(HtmlTextWriterTag.A);
						writer.RenderEndTag();
					}
				}
				else if (currentItem.Locking.IsLocked()) // Only show if locked for admins
				{
					// Administrators see the link only when the item is locked. Both titles call
					// the same check-in handler, and the title names the lock owner when the lock
					// is not their own.
					writer.AddAttribute(HtmlTextWriterAttribute.Id, "LockAndEdit_" + currentItem.ID.ToShortID());
					writer.AddAttribute(HtmlTextWriterAttribute.Class, "hhLockAndEdit hhLocked");
					if (currentItem.Locking.HasLock())
					{
						writer.AddAttribute(HtmlTextWriterAttribute.Title, "Check in");
					}
					else
					{
						writer.AddAttribute(HtmlTextWriterAttribute.Title, "Unlock item locked by '" + currentItem.Locking.GetOwnerWithoutDomain() + "'");
					}
					writer.AddAttribute(HtmlTextWriterAttribute.Onclick, "javascript:return hhPivot.checkinClicked(this, event)");

					writer.RenderBeginTag(HtmlTextWriterTag.A);
					writer.RenderEndTag();
				}
			}

			// Admins can always add a version, and anyone can add one of
			// no version exists.
			if (currentItem.Versions.Count == 0
				|| Context.User.IsAdministrator) {
				writer.AddAttribute(HtmlTextWriterAttribute.Class, "hhAddVersion");
				// When there is no version, the tooltip names the item's language.
				if (currentItem.Versions.Count == 0) {
					writer.AddAttribute(
						HtmlTextWriterAttribute.Title,
						"Item has no version for " + currentItem.Language.CultureInfo.DisplayName + ". Click to Add a version.");
				}
				else
				{
					writer.AddAttribute(
						HtmlTextWriterAttribute.Title,
						"Click to Add a version.");
				}

				writer.AddAttribute(HtmlTextWriterAttribute.Onclick, "javascript:return hhPivot.addVersionClicked(this, event)");
				writer.AddAttribute(HtmlTextWriterAttribute.Id, "AddVersion_" + currentItem.ID.ToShortID());

				writer.RenderBeginTag(HtmlTextWriterTag.A);
				writer.Write("Add Version");
				writer.RenderEndTag();
			}
			writer.RenderEndTag();
		}

		private void RenderWorkflowColumnHead(HtmlTextWriter writer)
		{
			// The workflow heading and each row's workflow cell are both gated on ShowWorkflow, so
			// they appear or disappear together.
			if (_userSettings.ShowWorkflow)
			{
				writer.AddAttribute(HtmlTextWriterAttribute.Id, "FieldTable_Workflow");
				writer.AddAttribute(HtmlTextWriterAttribute.Class, "hhTableWorkflowHeader");
				writer.AddAttribute("data-width", "150");
				writer.RenderBeginTag(HtmlTextWriterTag.Th);

				writer.Write("Workflow on Save");

				writer.RenderEndTag();
			}
		}

		private void RenderWorkflowColumnContent(Item currentItem, HtmlTextWriter writer)
		{
			if (_userSettings.ShowWorkflow)
			{
				writer.AddAttribute(HtmlTextWriterAttribute.Id, $"FieldWorkflowCell_{currentItem.ID.ToShortID()}");
				writer.AddAttribute(HtmlTextWriterAttribute.Class, "hhWorkflowColumn");
				writer.RenderBeginTag(HtmlTextWriterTag.Td);

				// The cell is written even when there is no provider, no workflow or no visible
				// command, so the row keeps its columns.
				var workflowProvider = currentItem.Database.WorkflowProvider;

				if (workflowProvider != null)
				{
					var workflow = workflowProvider.GetWorkflow(currentItem);

					if (workflow != null)
					{
						var commands = workflow.GetCommands(currentItem);
						var filteredCommands = WorkflowFilterer.FilterVisibleCommands(commands, currentItem);

						foreach (var filteredCommand in filteredCommands)
						{
							writer.RenderBeginTag(HtmlTextWriterTag.Div);

							// All radios for one item share the name WF_ plus the item's short ID,
							// so at most one command can be chosen per item. Each id also adds the
							// command's short ID, so the label's for attribute points at its own
							// radio.
							writer.AddAttribute(HtmlTextWriterAttribute.Type, "radio");
							writer.AddAttribute(HtmlTextWriterAttribute.Value, filteredCommand.CommandID);

							var commandId = new ID(filteredCommand.CommandID);
							var labelFor = $"WF_{currentItem.ID.ToShortID()}_{commandId.ToShortID()}";

							writer.AddAttribute(HtmlTextWriterAttribute.Id, labelFor);
							writer.AddAttribute(HtmlTextWriterAttribute.Name, "WF_" + currentItem.ID.ToShortID());
							writer.AddAttribute("onclick", "javascript:return hhPivot.workflowButtonClick(this, event)");

							writer.RenderBeginTag(HtmlTextWriterTag.Input);
							writer.RenderEndTag();

							writer.AddAttribute(HtmlTextWriterAttribute.For, labelFor);
							writer.RenderBeginTag(HtmlTextWriterTag.Label);

							// A 16 by 16 icon, with the command name as alt text, comes before the
							// encoded name inside the label.
							var image = new ImageBuilder();
							image.Alt = filteredCommand.DisplayName;
							image.Src = filteredCommand.Icon;
							image.Height = 16;
							image.Width = 16;
							image.ToString(writer);

							writer.WriteEncodedText(filteredCommand.DisplayName);

							writer.RenderEndTag();

							writer.RenderEndTag();
						}
					}
				}

				writer.RenderEndTag();
			}
		}

		private void RenderMenus(HtmlTextWriter writer, Item currentItem, Field currentItemField, Item fieldTypeItem, string controlId, bool readOnly)
		{
			// Buttons come from the children of a child item named Menu under the field type item.
			// With no Menu child, or one without children, no button container is written.
			ChildList children = fieldTypeItem.Children;
			Item menu = children["Menu"];

			if (menu != null)
			{
				if (menu.HasChildren)
				{
					writer.AddAttribute(HtmlTextWriterAttribute.Class, "scContentButtons");
					writer.RenderBeginTag(HtmlTextWriterTag.Div);

					foreach (Item messageItem in menu.Children)
					{
						string message = messageItem["Message"];
						Command command = CommandManager.GetCommand(message);
						bool hideCommand = false;
						bool disableCommand = false;
						if (command != null)
						{
							// Each command's state is queried in the context of the current item:
							// Hidden drops the button and Disabled shows it greyed. A message with
							// no registered command is shown as enabled.
							CommandState state = CommandManager.QueryState(command, new CommandContext(currentItem));
							hideCommand = state == CommandState.Hidden;
							disableCommand = state == CommandState.Disabled;
						}
						if (hideCommand == false)
						{
							// The click handler receives the command message and the control id of
							// the editor in this cell.
							string clickJS = "return hhPivot.contentButtonClicked(this, event,'" + message + "','" + controlId + "');";

							// Read-only fields and disabled commands get a plain span with the
							// label and no click handler, so the command cannot be started from
							// this button.
							if (readOnly || disableCommand)
							{
								writer.AddAttribute(HtmlTextWriterAttribute.Class, "scContentButtonDisabled");
								writer.RenderBeginTag(HtmlTextWriterTag.Span);

								writer.WriteEncodedText(messageItem["Display Name"]);

								writer.RenderEndTag();
							}
							else
							{
								writer.AddAttribute(HtmlTextWriterAttribute.Href, "#");
								writer.AddAttribute(HtmlTextWriterAttribute.Class, "scContentButton");
								writer.AddAttribute(HtmlTextWriterAttribute.Onclick, clickJS);

								writer.RenderBeginTag(HtmlTextWriterTag.A);

								writer.WriteEncodedText(messageItem["Display Name"]);

								writer.RenderEndTag();
							}
						}
					}

					writer.RenderEndTag();
				}
			}
		}

		private void RenderFieldControl(HtmlTextWriter writer, Item currentItem, Field currentItemField, Item fieldTypeItem, string controlId, bool readOnly)
		{
			// The editor comes from MessageProcessor by field type ID. Any result that is not an
			// EditorBase renders nothing, which leaves the cell with only its status line and any
			// menu buttons.
			EditorBase editorControl = MessageProcessor.GetEditorForFieldType(fieldTypeItem.ID, _viewState) as EditorBase;
			if (editorControl != null)
			{
				editorControl.ReadOnly = readOnly;
				editorControl.ID = controlId;
				editorControl.ItemID = currentItemField.Item.ID;
				editorControl.ItemVersion = currentItemField.Item.Version;
				editorControl.ItemLanguage = currentItemField.Item.Language;
				editorControl.FieldID = currentItemField.ID;
				editorControl.Source = currentItemField.Source;
				// The value is read through the item indexer by field ID, and the editor carries
				// the item ID, version, language and field ID, so it identifies exactly which item
				// version and field it shows.
				editorControl.Value = currentItem[currentItemField.ID];

				editorControl.RenderControl(writer);
			}
		}

		private void RenderRawValuesControl(HtmlTextWriter writer, Item currentItem, Field currentItemField, Item fieldTypeItem, string controlId, bool readOnly)
		{
			// Raw mode always uses the Text editor whatever the field type, and sets the same
			// identifying properties as RenderFieldControl.
			EditorBase editorControl = new Text(_viewState);
			if (editorControl != null)
			{
				editorControl.ReadOnly = readOnly;
				editorControl.ID = controlId;
				editorControl.ItemID = currentItemField.Item.ID;
				editorControl.ItemVersion = currentItemField.Item.Version;
				editorControl.ItemLanguage = currentItemField.Item.Language;
				editorControl.FieldID = currentItemField.ID;
				editorControl.Source = currentItemField.Source;
				editorControl.Value = currentItem[currentItemField.ID];

				editorControl.RenderControl(writer);
			}
		}

		#endregion

	}
}
