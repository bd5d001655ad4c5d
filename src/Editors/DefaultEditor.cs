/*
 * Stands in for fields that have no matching editor. It writes a notice naming FieldType inside a
 * div with the hhPivotMissingEditor class, then renders the ordinary edit box below it with no
 * character count.
 */
using Sitecore.Web.UI.XmlControls;
using System;
using System.Net.Http;
using System.Web;
using System.Web.UI;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Editors
{
    /// <summary>
    /// For the fields without a editor.
    /// </summary>
    public class DefaultEditor : EditBox
    {
        public DefaultEditor(StateBag viewState) : base(viewState)
        {
            Class = "hhPivotMissingEditor";
        }

        protected override bool SupportCharCount  { get { return false; } }

        public string FieldType { get; set; } /* Display Type of Field, for example, "Unknown", "Single Line Text", "multi line" */

        public override Sitecore.Data.ID[] GetTypesForControl()
        {
            // An empty array ties this editor to no field type ID.
            return new Sitecore.Data.ID[] { };
        }

        public override void RenderControl(HtmlTextWriter writer)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Class, Class);
            writer.RenderBeginTag(HtmlTextWriterTag.Div);
            writer.Write("Missing editor for field type " + FieldType);
                       
            writer.RenderEndTag();
            // The base edit box is written after the notice, outside its div.
            base.RenderControl(writer);
        }

      

    }
}
