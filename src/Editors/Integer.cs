/*
 * Edits whole-number fields in an edit box. Text from the client is parsed in the current
 * language's culture and may carry a sign and thousands separators. Valid input is written back
 * without separators and the field is marked modified; invalid input restores the old value and
 * shows an alert. The client change event carries the box's value, and ProcessEvent reports the
 * change to hhPivot only while no invalid value has been flagged.
 */
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
using Sitecore;
using Sitecore.Globalization;
using Sitecore.Shell.Applications.Dialogs.Rename;
using System;
using System.Net.Http;
using System.Web;

using System.Web.UI;
using Sitecore.Web.UI.XmlControls;
using Sitecore.Text;
using Sitecore.Resources;
using Sitecore.Shell.Applications.ContentEditor;
using Sitecore.Web.UI.Sheer;
using System.Globalization;


namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Editors
{
    /// <summary>
    /// Defines a integer.
    /// </summary>
    public class Integer : EditBox
    {
        /// <summary>
        /// SetValueFromClient sets this when parsing fails, and ProcessEvent reads it.
        /// </summary>
        private bool _invalidValue = false;

        public Integer(StateBag viewState) : base(viewState)
        {

        }

        protected override bool SupportCharCount { get { return false; } }

        /// <summary>
        /// Returns an array of type IDs that this control is compatible with.
        /// </summary>
        public override Sitecore.Data.ID[] GetTypesForControl()
        {
            return new Sitecore.Data.ID[] { new Sitecore.Data.ID("{30AE3F98-E357-4E72-B95A-0FADA2C4AC23}") };
        }

        public override string[] GetHandledEvents()
        {
            return new string[] { "hhinteger:changed" };
        }

        public override void SetValueFromClient(string clientValue)
        {
            // Empty input is neither checked nor written back.
            if (!string.IsNullOrEmpty(clientValue))
            {
                // Format the value according to the current culture.
                CultureInfo cultureInfo = LanguageUtil.GetCultureInfo();

                long parsedValue;
                // With English culture, "1,234" parses to 1234 and goes back as "1234". "12.5",
                // plain text or a number beyond the long range fails.
                bool parseSuccess = long.TryParse(clientValue, NumberStyles.Integer | NumberStyles.AllowThousands, cultureInfo, out parsedValue);

                if (!parseSuccess)
                {
                    _invalidValue = true;
                    SheerResponse.SetAttribute(ID, "value", Value);
                    SheerResponse.Alert(Translate.Text("\"{0}\" is not a valid number", clientValue));
                    
                }
                else
                {
                    SheerResponse.SetAttribute(ID, "value", parsedValue.ToString("0", cultureInfo));
                    SheerResponse.SetModified(true);
                }

            }
        }

        protected override void AddChangedEvent(HtmlTextWriter writer)
        {
            // The value sent is read by hhPivot.getFieldValueFromControl for this control's id.
            writer.AddAttribute(HtmlTextWriterAttribute.Onchange, Context.ClientPage.GetClientEvent("hhinteger:changed(id=" + this.ID + ",value=' + hhPivot.getFieldValueFromControl('" + this.ID + "') +')"));            
        }

        public override void ProcessEvent(FrontEndEvent message)
        {

            if (message.EventHandler == "hhinteger:changed")
            {
                if (!_invalidValue)
                {
                    SheerResponse.Eval("hhPivot.changed('#" + ID + "', null)");
                }
            }
            else  
            {
                // Other messages go to the base edit box.
                base.ProcessEvent(message);
            }

        }
    }
}
