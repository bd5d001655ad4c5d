using System;
using System.Web.UI;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Utility;
using Sitecore;
using Sitecore.Web.UI.Sheer;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Editors
{
    /// <summary>
    /// Date box of the date editors: a combo box holding an ISO date, picked from a calendar popup.
    /// </summary>
    internal class InternalDatePicker : InternalPickerBase
    {
        private const string CALENDAR_SUFFIX = "_calendar";

        public InternalDatePicker(StateBag viewState) : base(viewState, "hhdate")
        {
        }

        public override void ProcessEvent(FrontEndEvent message)
        {
            bool fromCalendar = BeginEvent(CALENDAR_SUFFIX, stored => stored == DateTime.MinValue ? string.Empty : DateUtil.ToIsoDate(stored.Date));

            if (message.EventHandler == "hhdate:undo")
            {
                UndoChanges();
                return;
            }

            // The posted value is the box's hidden value, which may hold an unsaved pick.
            DateTime selected = DateUtil.IsoDateToDateTime(message.HandlerParameters["value"] ?? Value);
            DateTime shown = selected == DateTime.MinValue ? DateTime.Now : selected;

            if (fromCalendar)
            {
                // The month on display is kept between clicks, so the arrows page from it.
                var calendar = CreateCalendar(selected, _viewState?[ID + CALENDAR_SUFFIX] as DateTime? ?? shown);
                calendar.ProcessEvent(message, this);
                SaveShownMonth(calendar.Current);
            }
            else
            {
                var calendar = CreateCalendar(selected, shown);
                SaveShownMonth(shown);
                SheerResponse.ShowPopup(ID + "_text", "below-right", RenderUtils.HtmlTextWriterWrapper(calendar.DoRender));
            }
        }

        private DatePickerDropdown CreateCalendar(DateTime selected, DateTime shown)
        {
            return new DatePickerDropdown
            {
                ID = ID + CALENDAR_SUFFIX,
                ParentID = ID,
                ShowDays = true,
                ShowToday = true,
                ShowYear = true,
                ClientCommandPrefix = ClientCommandPrefix,
                DateTime = selected,
                Current = shown
            };
        }

        private void SaveShownMonth(DateTime shown)
        {
            if (_viewState != null)
            {
                _viewState[ID + CALENDAR_SUFFIX] = shown;
            }
        }

        // The box shows the date in the user's culture; the hidden input keeps the ISO date.
        protected override string GetDisplayValue()
        {
            DateTime date = DateUtil.IsoDateToDateTime(Value);
            if (date == DateTime.MinValue)
            {
                return string.Empty;
            }

            return DateUtil.FormatDateTime(date, "d", DisplayCulture());
        }
    }
}
