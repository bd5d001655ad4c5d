using System;
using System.Globalization;
using System.Web.UI;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Utility;
using Sitecore;
using Sitecore.Web.UI.Sheer;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Editors
{
    /// <summary>
    /// Time box of the date and time editor: a combo box holding an ISO time (HHmmss), picked from
    /// a list of half hours.
    /// </summary>
    public class InternalTimePicker : InternalPickerBase
    {
        private const string LIST_SUFFIX = "_times";

        public InternalTimePicker(StateBag viewState) : base(viewState, "hhtime")
        {
        }

        public override void ProcessEvent(FrontEndEvent message)
        {
            bool fromList = BeginEvent(LIST_SUFFIX, stored => stored == DateTime.MinValue ? string.Empty : DateUtil.ToIsoTime(stored));

            var list = new TimePickerDropdown { ID = ID + LIST_SUFFIX, ParentID = ID, ClientCommandPrefix = ClientCommandPrefix };
            if (message.EventHandler == "hhtime:undo")
            {
                UndoChanges();
            }
            else if (!fromList)
            {
                SheerResponse.ShowPopup(ID + "_text", "below-right", RenderUtils.HtmlTextWriterWrapper(list.DoRender));
            }
            else if (message.Source != null && message.Source.StartsWith("#"))
            {
                // Only a click on an entry ("#HHmmss") picks a time.
                list.ProcessEvent(message, this);
            }
        }

        // The box shows the time in the user's culture; the hidden input keeps HHmmss.
        protected override string GetDisplayValue()
        {
            DateTime time;
            if (!DateTime.TryParseExact(Value, "HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out time))
            {
                return Value;
            }

            return DateUtil.FormatDateTime(time, "t", DisplayCulture());
        }
    }
}
