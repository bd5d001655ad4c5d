using System;
using System.Web.UI;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Utility;
using Sitecore;
using Sitecore.Data;
using Sitecore.Globalization;
using Sitecore.Web.UI.Sheer;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Editors
{
    /// <summary>
    /// Date box of the date editors: a combo box holding an ISO date, picked from a calendar popup.
    /// </summary>
    internal class InternalDatePicker : ComboBoxBase
    {
        private const string CALENDAR_SUFFIX = "_calendar";

        public InternalDatePicker(StateBag viewState) : base(viewState)
        {
            // The date is only picked (calendar, today, clear), never typed.
            SelectOnly = true;
            ClientCommandPrefix = "hhdate";
        }

        public override string UndoEventName
        {
            get { return "hhdate:undo"; }
        }

        // Not an editor of its own: DatePicker creates it.
        public override ID[] GetTypesForControl()
        {
            return new ID[0];
        }

        public override string[] GetHandledEvents()
        {
            return new[] { "hhdate:click", "hhdate:undo" };
        }

        public override void ProcessEvent(FrontEndEvent message)
        {
            // The calendar's clicks carry the calendar's id; the box's id is its stem.
            bool fromCalendar = ID.EndsWith(CALENDAR_SUFFIX);
            if (fromCalendar)
            {
                ID = ID.Substring(0, ID.Length - CALENDAR_SUFFIX.Length);
            }

            // The stored value is the whole date and time; the box holds its date only, as
            // DatePicker renders it.
            SheerResponse.DisableOutput();
            DateTime stored = DateUtil.ToServerTime(DateUtil.IsoDateToDateTime(Value));
            Value = stored == DateTime.MinValue ? string.Empty : DateUtil.ToIsoDate(stored.Date);
            SheerResponse.EnableOutput();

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

            var culture = Context.Culture;
            if (culture.IsNeutralCulture)
            {
                culture = Language.CreateSpecificCulture(culture.Name);
            }

            return DateUtil.FormatDateTime(date, "d", culture);
        }
    }
}
