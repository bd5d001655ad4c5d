/*
 * Numeric editor that reuses Integer's rendering but raises its own hhnumber:changed event,
 * carrying the value read by hhPivot.getFieldValueFromControl. SetValueFromClient parses input as
 * a float in the culture from LanguageUtil. On failure it puts the previous value back on the
 * client, shows an alert and sets _invalidValue, which makes ProcessEvent skip the hhPivot change
 * notice. On success it writes the number back in "g" format and marks the page modified.
 */
namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Editors
{
    using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
    using Sitecore;
    using Sitecore.Globalization;
    using Sitecore.Resources;
    using Sitecore.Web.UI.Sheer;
    using System.Globalization;
    using System.Web.UI;

    public class Number : Integer
    {
        /// <summary>
        /// Set when client input fails to parse; ProcessEvent reads it to decide whether to send
        /// the change notice.
        /// </summary>
        private bool _invalidValue = false;

        public Number(StateBag viewState)
            : base(viewState)
        {
        }

        public override Sitecore.Data.ID[] GetTypesForControl()
        {
            return new Sitecore.Data.ID[]
            {
                new Sitecore.Data.ID("{821C7C49-BB35-4E38-9426-CF788660E881}") // number
            };
        }

        public override string[] GetHandledEvents()
        {
            return new string[] { "hhnumber:changed" };
        }

        public override void SetValueFromClient(string clientValue)
        {
            // Null or empty input is ignored: no reset, no alert and no modified flag.
            if (!string.IsNullOrEmpty(clientValue))
            {
                CultureInfo cultureInfo = LanguageUtil.GetCultureInfo();
                double result = 0;
                // NumberStyles.Float allows a sign, exponent, decimal point and surrounding
                // whitespace but not group separators. Under an en-US culture "1e3" parses and is
                // written back as "1000", while "1,000" fails and takes the alert path.
                if (!double.TryParse(clientValue, NumberStyles.Float, cultureInfo, out result))
                {
                    // its messing with the history buffer which sucks, and disabling the changed events causes an error
                    _invalidValue = true;
                    // The control is reset to the last accepted Value rather than cleared.
                    SheerResponse.SetAttribute(this.ID, "value", this.Value);
                    SheerResponse.Alert(Translate.Text("\"{0}\" is not a valid number", clientValue));
                }
                else
                {
                    // Reformatting with "g" in the same culture shows the client the parsed form
                    // of what was entered, such as "2.50" coming back as "2.5".
                    SheerResponse.SetAttribute(this.ID, "value", result.ToString("g", cultureInfo));
                    SheerResponse.SetModified(true);
                }
            }
        }

        /// <summary>
        /// Replaces Integer's onchange so the control raises hhnumber:changed. The value is spliced
        /// into the event string by closing and reopening a JavaScript string literal around the
        /// hhPivot.getFieldValueFromControl call.
        /// </summary>
        protected override void AddChangedEvent(HtmlTextWriter writer)
        {
            // the edit veers off into the integer versuion, so call the right method
            writer.AddAttribute(
                "onchange",
                Context.ClientPage.GetClientEvent("hhnumber:changed(id=" + this.ID + ",value=' + hhPivot.getFieldValueFromControl('" + this.ID + "') + ')"));
        }

        public override void ProcessEvent(FrontEndEvent message)
        {
            if (message.EventHandler == "hhnumber:changed")
            {
                if (!_invalidValue)
                {
                    SheerResponse.Eval("hhPivot.changed('#" + this.ID + "', null)");
                }
            }
            else
            {
                // Every other event name is handled by Integer.
                base.ProcessEvent(message);
            }
        }
    }
}
