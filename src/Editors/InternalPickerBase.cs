using System;
using System.Globalization;
using System.Web.UI;
using Sitecore;
using Sitecore.Data;
using Sitecore.Globalization;
using Sitecore.Web.UI.Sheer;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Editors
{
    /// <summary>
    /// Base of the date box and the time box of the date editors: a combo box whose value is only
    /// picked (popup, today, clear), never typed, with its own client command prefix.
    /// </summary>
    public abstract class InternalPickerBase : ComboBoxBase
    {
        protected InternalPickerBase(StateBag viewState, string clientCommandPrefix) : base(viewState)
        {
            SelectOnly = true;
            ClientCommandPrefix = clientCommandPrefix;
        }

        public override string UndoEventName
        {
            get { return ClientCommandPrefix + ":undo"; }
        }

        // Not an editor of its own: DatePicker creates it.
        public override ID[] GetTypesForControl()
        {
            return new ID[0];
        }

        public override string[] GetHandledEvents()
        {
            return new[] { ClientCommandPrefix + ":click", UndoEventName };
        }

        /// <summary>
        /// Opens ProcessEvent. The popup's clicks carry the popup's id; the box's id is its stem.
        /// The stored value is the whole date and time; the box holds its part only, as
        /// DatePicker renders it. Answers whether the event came from the popup.
        /// </summary>
        protected bool BeginEvent(string suffix, Func<DateTime, string> boxValue)
        {
            bool fromPopup = ID.EndsWith(suffix);
            if (fromPopup)
            {
                ID = ID.Substring(0, ID.Length - suffix.Length);
            }
            SheerResponse.DisableOutput();
            Value = boxValue(DateUtil.ToServerTime(DateUtil.IsoDateToDateTime(Value)));
            SheerResponse.EnableOutput();
            return fromPopup;
        }

        // The box shows its value in the user's culture, made specific when it is neutral.
        protected static CultureInfo DisplayCulture()
        {
            var culture = Context.Culture;
            return culture.IsNeutralCulture ? Language.CreateSpecificCulture(culture.Name) : culture;
        }
    }
}
