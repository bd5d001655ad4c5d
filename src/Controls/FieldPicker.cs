/*
 * Renders a picker for a template's fields, built from the fields the template's `GetFields(true)`
 * returns and grouped by section name. The output has three parts inside one `div`: every
 * available field, with the picked ones marked; the picked fields in their chosen order; and a
 * hidden input holding the picked IDs. Field lists are loaded once per template ID into a static
 * cache under a lock, and that cache is shared by every instance and request until
 * `ClearFieldCache` empties it. `Value` prefers an array set in code and otherwise parses the
 * posted hidden input, so a postback re-renders the selection the browser sent. A picked ID that
 * is not among the template's fields is looked up in the database so it can still be shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using Sitecore.Data;
using Sitecore.Data.Items;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Controls
{
    /// <summary>
    /// Lets the user pick fields of a template, grouped by section and including inherited ones.
    /// The picked field IDs travel in order, "|"-separated, in the hidden input "hhSelectedFields".
    /// </summary>
    public class FieldPicker : Sitecore.Web.UI.HtmlControls.Control
    {
        /// <summary>
        /// Used as both the id and the name of the hidden input, and `Value` reads the posted form
        /// back under this same name.
        /// </summary>
        public const string SELECTED_FIELDS_INPUT = "hhSelectedFields";

        // Field lists per template ID, in display order; cleared when a field definition is saved.
        private static readonly Dictionary<Guid, List<PickerField>> FieldCache = new Dictionary<Guid, List<PickerField>>();

        /// <summary>
        /// Null means nothing was set in code; once the setter runs it is never null again, so even
        /// assigning null makes `Value` empty and ignores the posted input.
        /// </summary>
        private Guid[] _value;

        /// <summary>
        /// When null, no fields are available and `FindField` falls back to the context content
        /// database.
        /// </summary>
        public TemplateItem TemplateItem { get; set; }

        /// <summary>
        /// The picked field IDs in order: the value set in code, else the posted hidden input.
        /// </summary>
        public new Guid[] Value
        {
            get
            {
                // A value set in code wins over anything posted.
                if (_value != null)
                {
                    return _value;
                }

                // Outside a post the null goes to `ParseIds`, which turns it into an empty array.
                var posted = IsPost ? HttpContext.Current.Request.Form[SELECTED_FIELDS_INPUT] : null;
                return ParseIds(posted);
            }
            set
            {
                _value = value ?? new Guid[0];
            }
        }

        public static void ClearFieldCache()
        {
            lock (FieldCache)
            {
                FieldCache.Clear();
            }
        }

        /// <summary>
        /// Splits on "|", trims each part, drops parts that are not GUIDs and keeps only the first
        /// of any duplicate, in order. For example, "{A}| |junk|{B}|{A}" gives [A, B]. The braced
        /// form that `Render` writes parses back here.
        /// </summary>
        private static Guid[] ParseIds(string value)
        {
            var ids = new List<Guid>();
            foreach (var part in (value ?? string.Empty).Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Guid id;
                if (Guid.TryParse(part.Trim(), out id) && !ids.Contains(id))
                {
                    ids.Add(id);
                }
            }

            return ids.ToArray();
        }

        /// <summary>
        /// The returned list is the cached instance itself, so callers must only read it. The lock
        /// is held while loading, so a first load of one template blocks lookups for every other
        /// template.
        /// </summary>
        private List<PickerField> GetFields()
        {
            if (TemplateItem == null)
            {
                return new List<PickerField>();
            }

            var key = TemplateItem.ID.ToGuid();
            lock (FieldCache)
            {
                List<PickerField> fields;
                if (!FieldCache.TryGetValue(key, out fields))
                {
                    // An empty result, for example from a template with no fields, is cached too.
                    FieldCache[key] = fields = LoadFields(TemplateItem);
                }

                return fields;
            }
        }

        // Sections with the same name are merged; the template's own sections come before those of
        // its base templates, then by section sort order and name; fields by sort order and name.
        private static List<PickerField> LoadFields(TemplateItem templateItem)
        {
            var template = templateItem.Template;
            if (template == null)
            {
                return new List<PickerField>();
            }

            var fields = template.GetFields(true);
            // Each template's index is the position where it first appears in `GetFields`' result.
            // For example, if fields come from T, then B1, then B2, a section whose fields come
            // from B1 and B2 sorts at index 1.
            var templateOrder = fields.Select(f => f.Template.ID.ToGuid()).Distinct().ToList();

            // Sections are ordered by the smallest template index among their fields, then by the
            // smallest section sort order, then by name ignoring case. Each `PickerField`'s
            // `Section` is the group key, so it holds the section name.
            return fields
                .GroupBy(f => f.Section.Name)
                .OrderBy(g => g.Min(f => templateOrder.IndexOf(f.Template.ID.ToGuid())))
                .ThenBy(g => g.Min(f => f.Section.Sortorder))
                .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                .SelectMany(g => g.OrderBy(f => f.Sortorder).ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(f => new PickerField { ID = f.ID.ToGuid(), Name = f.Name, Title = f.Title, Section = g.Key }))
                .ToList();
        }

        protected override void Render(HtmlTextWriter writer)
        {
            var fields = GetFields();
            // Read once, so both lists and the hidden input agree on the same selection.
            var selected = Value;

            if (!string.IsNullOrEmpty(ID)) writer.AddAttribute(HtmlTextWriterAttribute.Id, ID);
            if (!string.IsNullOrEmpty(Style)) writer.AddAttribute(HtmlTextWriterAttribute.Style, Style);
            // When `Class` is null, "hhFieldPicker " trims down to just "hhFieldPicker".
            writer.AddAttribute(HtmlTextWriterAttribute.Class, ("hhFieldPicker " + Class).Trim());
            writer.RenderBeginTag(HtmlTextWriterTag.Div);

            writer.AddAttribute(HtmlTextWriterAttribute.Class, "hhFieldPickerAvailable");
            writer.RenderBeginTag(HtmlTextWriterTag.Div);
            // Each section name forms one contiguous run in the cached list, and `GroupBy` keeps
            // first-occurrence order, so sections render in load order.
            foreach (var section in fields.GroupBy(f => f.Section))
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Class, "hhFieldPickerSection");
                writer.RenderBeginTag(HtmlTextWriterTag.Div);

                writer.AddAttribute(HtmlTextWriterAttribute.Class, "hhFieldPickerSectionName");
                writer.RenderBeginTag(HtmlTextWriterTag.Div);
                writer.WriteEncodedText(section.Key);
                writer.RenderEndTag();

                foreach (var field in section)
                {
                    // Picked fields stay in the available list and are only marked with
                    // "hhPicked".
                    RenderField(writer, field, selected.Contains(field.ID) ? "hhFieldPickerField hhPicked" : "hhFieldPickerField", field.Title);
                }

                writer.RenderEndTag();
            }
            writer.RenderEndTag();

            // The picked fields in order; a field not among the template's is looked up by ID.
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "hhFieldPickerSelected");
            writer.RenderBeginTag(HtmlTextWriterTag.Div);
            foreach (var id in selected)
            {
                // `FindField` never returns null. An ID it cannot resolve gets a null `Title` and
                // is shown as "[Field not found]" but stays selected.
                var field = fields.FirstOrDefault(f => f.ID == id) ?? FindField(id);
                RenderField(writer, field, "hhFieldPickerField", field.Title == null ? "[Field not found]" : field.Section + "." + field.Title);
            }
            writer.RenderEndTag();

            writer.AddAttribute(HtmlTextWriterAttribute.Type, "hidden");
            writer.AddAttribute(HtmlTextWriterAttribute.Id, SELECTED_FIELDS_INPUT);
            writer.AddAttribute(HtmlTextWriterAttribute.Name, SELECTED_FIELDS_INPUT);
            // Written as `ID` strings joined by "|", which `ParseIds` reads back on the next post.
            // An empty selection writes an empty value.
            writer.AddAttribute(HtmlTextWriterAttribute.Value, string.Join("|", selected.Select(id => new ID(id).ToString())));
            writer.RenderBeginTag(HtmlTextWriterTag.Input);
            writer.RenderEndTag();

            writer.RenderEndTag();
        }

        /// <summary>
        /// Not cached; each call loads the item. The title falls back to the item's name, and the
        /// section is the parent item's name.
        /// </summary>
        private PickerField FindField(Guid id)
        {
            var item = (TemplateItem?.Database ?? Sitecore.Context.ContentDatabase).GetItem(new ID(id));
            var field = new PickerField { ID = id, Name = item?.Name };
            if (item != null)
            {
                field.Title = string.IsNullOrEmpty(item["Title"]) ? item.Name : item["Title"];
                field.Section = item.Parent?.Name;
            }

            return field;
        }

        private static void RenderField(HtmlTextWriter writer, PickerField field, string cssClass, string text)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Class, cssClass);
            // `data-id` carries the field's ID and the tooltip shows the field's name; the visible
            // text is HTML-encoded.
            writer.AddAttribute("data-id", new ID(field.ID).ToString());
            writer.AddAttribute(HtmlTextWriterAttribute.Title, field.Name ?? string.Empty);
            writer.RenderBeginTag(HtmlTextWriterTag.Div);
            writer.WriteEncodedText(text);
            writer.RenderEndTag();
        }

        private class PickerField
        {
            public Guid ID;
            public string Name;
            public string Title;
            public string Section;
        }
    }
}
