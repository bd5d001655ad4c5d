/*
 * Renders date and date-time field editors and the calendar drop-down they use. DatePickerDropdown
 * draws one month as an HTML table and handles its own clicks: the month arrows change Current and
 * redraw the table in place, while a day cell passes an ISO date to the owning popup control and
 * closes the popups. DatePicker wraps an inner date box and, when ShowTime is set, a time box;
 * both share the editor's view state and its item and field IDs. Its ProcessEvent answers the
 * clear and today commands by pushing new values to both boxes, then hands the message to the base
 * class.
 */
namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Editors
{
    using Sitecore.Web.UI;
    using System;
    using System.ComponentModel;
    using System.Globalization;
    using System.Web.UI;

    using Sitecore.Web.UI.Sheer;
    using Sitecore;
    using Sitecore.Globalization;
    using System.Web;
    using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Contracts;
    using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
    /// <summary>
    /// Current is the month being shown and DateTime is the chosen date; they are kept apart. ID
    /// and ParentID must be set before DoRender, because the table id and the click script use
    /// them. ClientCommandPrefix must be the same at render time and in ProcessEvent.
    /// </summary>
    public class DatePickerDropdown
    {


        [Description("The class of the control.")]
        public string Class { get; set; }

        [Description("The current date and time.")]
        public DateTime Current { get; set; }

        [Description("The date and time of the calendar.")]
        public DateTime DateTime { get; set; }

        [Description("Determines if the screen displays the days of the week.")]
        public bool ShowDays { get; set; }

        [Description("Determines if the screen displays the current date and time.")]
        public bool ShowToday { get; set; }

        [Description("Determines if the screen displays the year.")]
        public bool ShowYear { get; set; }

        public string ClientCommandPrefix { get; set; }

        public DatePickerDropdown()
        {
           
            // Class is the prefix of every CSS class that DoRender writes, such as
            // scCalendarYearRow or scCalendarCell.
            Class = "scCalendar";
        }

        public void DoRender(HtmlTextWriter writer)
        {
            
            writer.AddAttribute(HtmlTextWriterAttribute.Class, this.Class);
            writer.AddAttribute(HtmlTextWriterAttribute.Id, this.ID);
            writer.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "0");
            writer.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
            writer.AddAttribute(HtmlTextWriterAttribute.Border, "0");
            // One click handler on the whole table sends prefix:click with this table's id and the
            // current value of the parent element. ProcessEvent then tells the arrows and the day
            // cells apart by the message's Source.
            writer.AddAttribute(HtmlTextWriterAttribute.Onclick, Context.ClientPage.GetClientEvent(ClientCommandPrefix + ":click(id=" + this.ID + ",value=' + $sc('#" + this.ParentID + "').val() +')"));
            writer.RenderBeginTag(HtmlTextWriterTag.Table);

            DateTimeFormatInfo formatInfo = DateTimeFormatInfo.GetInstance(Context.User.Profile.Culture);

            if (this.ShowYear)
            {
                // The header spans seven columns: a left arrow cell, a five-column middle cell and
                // a right arrow cell. Month is 1-based, so Month - 1 indexes MonthNames; March
                // gives index 2.
                string monthAndYear = formatInfo.MonthNames[this.Current.Month - 1] + " " + this.Current.Year;
                writer.AddAttribute(HtmlTextWriterAttribute.Class, this.Class + "YearRow");
                writer.RenderBeginTag(HtmlTextWriterTag.Tr);
                // The _PrevMonth and _NextMonth id suffixes are what ProcessEvent looks for.
                writer.AddAttribute(HtmlTextWriterAttribute.Id, this.ID + "_PrevMonth");
                writer.AddAttribute(HtmlTextWriterAttribute.Class, this.Class + "YearLeftCell");
                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                writer.Write(Sitecore.Resources.Images.GetImage("Office/16x16/navigate_left.png", 16, 16, "absmiddle"));
                writer.RenderEndTag();
                writer.AddAttribute(HtmlTextWriterAttribute.Colspan, "5");
                writer.AddAttribute(HtmlTextWriterAttribute.Class, this.Class + "YearMiddleCell");
                writer.AddAttribute(HtmlTextWriterAttribute.Align, "center");
                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                writer.Write(monthAndYear);
                writer.RenderEndTag();
                writer.AddAttribute(HtmlTextWriterAttribute.Id, this.ID + "_NextMonth");
                writer.AddAttribute(HtmlTextWriterAttribute.Align, "right");
                writer.AddAttribute(HtmlTextWriterAttribute.Class, this.Class + "YearRightCell");
                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                writer.Write(Sitecore.Resources.Images.GetImage("Office/16x16/navigate_right.png", 16, 16, "absmiddle"));
                writer.RenderEndTag();
                writer.RenderEndTag();
            }
            int firstDayOfWeek = (int)formatInfo.FirstDayOfWeek;
            if (this.ShowDays)
            {
                string[] abbreviatedDayNames = formatInfo.AbbreviatedDayNames;
                writer.RenderBeginTag(HtmlTextWriterTag.Tr);
                // The day names are rotated so the row starts at FirstDayOfWeek. With Monday (1),
                // the first loop writes indices 1 to 6 and the second writes index 0, giving Mon
                // to Sun.
                for (int i = firstDayOfWeek; i < abbreviatedDayNames.Length; i++)
                {
                    writer.AddAttribute(HtmlTextWriterAttribute.Class, this.Class + "Day");
                    writer.RenderBeginTag(HtmlTextWriterTag.Td);
                    writer.Write(abbreviatedDayNames[i]);
                    writer.RenderEndTag();
                }
                for (int j = 0; j < firstDayOfWeek; j++)
                {
                    writer.AddAttribute(HtmlTextWriterAttribute.Class, this.Class + "Day");
                    writer.RenderBeginTag(HtmlTextWriterTag.Td);
                    writer.Write(abbreviatedDayNames[j]);
                    writer.RenderEndTag();
                }
                writer.RenderEndTag();
            }
            DateTime current = this.Current;
            int month = current.Month;
            // The month is kept before current moves back to the grid start, so cells from the
            // months on either side can be told apart.
            current = GetStartDate(current);
            // Today is taken in server time, the same conversion DatePicker applies to stored
            // values.
            DateTime now = DateUtil.ToServerTime(DateTime.UtcNow);
            writer.AddAttribute(HtmlTextWriterAttribute.Class, this.Class + "Row");
            writer.RenderBeginTag(HtmlTextWriterTag.Tr);
            // Forty-two cells give six full weeks, which is enough for any month: at most six
            // leading days from the month before plus 31 days makes 37.
            for (int k = 0; k < 42; k++)
            {
                string cellClass = this.Class + "Cell";
                bool inShownMonth = true;
                // A day outside the shown month always gets CellOtherMonth, even if it is the
                // selected date or today. Inside the month, Selected wins over Today.
                if (current.Month != month)
                {
                    cellClass = this.Class + "CellOtherMonth";
                    inShownMonth = false;
                }
                else if (current.Date == this.DateTime.Date)
                {
                    cellClass = this.Class + "Selected";
                }
                else if (current.Date == now.Date)
                {
                    cellClass = this.Class + "Today";
                }
                if (inShownMonth)
                {
                    // Only days of the shown month get an id of the form ID_Cell plus the day
                    // number, so only those cells carry the marker that ProcessEvent parses into a
                    // day.
                    writer.AddAttribute(HtmlTextWriterAttribute.Id, this.ID + "_Cell" + current.Day.ToString("#"));
                }
                writer.AddAttribute(HtmlTextWriterAttribute.Class, cellClass);
                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                writer.Write(current.Day.ToString("#"));
                writer.RenderEndTag();
                // After every seventh cell (k = 6, 13, ..., 41) the row is closed and a new one is
                // opened. The row opened after the last cell is closed after the loop.
                if ((k % 7) == 6)
                {
                    writer.RenderEndTag();
                    writer.AddAttribute(HtmlTextWriterAttribute.Class, this.Class + "Row");
                    writer.RenderBeginTag(HtmlTextWriterTag.Tr);
                }
                current = current.AddDays(1.0);
            }
            writer.RenderEndTag();
            if (this.ShowToday)
            {
                // The today row spans all seven columns and shows the server-time date in the
                // culture's long date pattern.
                string today = DateUtil.FormatDateTime(now, "D", Context.User.Profile.Culture);
                writer.AddAttribute(HtmlTextWriterAttribute.Class, this.Class + "TodayRow");
                writer.RenderBeginTag(HtmlTextWriterTag.Tr);
                writer.AddAttribute(HtmlTextWriterAttribute.Id, this.ID + "_Today");
                writer.AddAttribute(HtmlTextWriterAttribute.Class, this.Class + "TodayCell");
                writer.AddAttribute(HtmlTextWriterAttribute.Colspan, "7");
                writer.RenderBeginTag(HtmlTextWriterTag.Td);
                writer.Write(Translate.Text("Today is") + " " + today);
                writer.RenderEndTag();
                writer.RenderEndTag();
            }
            writer.RenderEndTag();
        }

        /// <summary>
        /// Returns the first cell of the grid: the day on or before the 1st of the month that falls
        /// on the culture's first day of the week. With a Monday start and a month that begins on a
        /// Sunday, dayOfWeek 0 &lt; 1 gives AddDays(-7 + 1), six days back. A month that begins on
        /// a Wednesday gives AddDays(1 - 3), two days back. The result never lies after the 1st.
        /// </summary>
        private static DateTime GetStartDate(DateTime date)
        {
            DateTimeFormatInfo formatInfo = DateTimeFormatInfo.GetInstance(Context.User.Profile.Culture);
            if (formatInfo == null)
            {
                return date;
            }
            int firstDayOfWeek = (int)formatInfo.FirstDayOfWeek;
            // Day 17 becomes AddDays(-16), the 1st of the same month.
            date = date.AddDays(1 - date.Day);
            int dayOfWeek = (int)date.DayOfWeek;
            if (dayOfWeek < firstDayOfWeek)
            {
                date = date.AddDays(-7 + (firstDayOfWeek - dayOfWeek));
                return date;
            }
            date = date.AddDays(firstDayOfWeek - dayOfWeek);
            return date;
        }

        /// <summary>
        /// Handles only prefix:click messages. The arrows move Current by one month and redraw the
        /// table. A day cell builds a date from Current's year and month and the parsed day, hands
        /// its ISO form to the owner and closes the popups; the DateTime property is not changed
        /// here.
        /// </summary>
        public void ProcessEvent(FrontEndEvent message, IPopupOwner parentControl)
        {
            if (message.EventHandler == ClientCommandPrefix + ":click")
            {
                bool reload = false;
                if (message.Source.EndsWith("_PrevMonth"))
                {
                    this.Current = this.Current.AddMonths(-1);
                    reload = true;
                    
                }
                else if (message.Source.EndsWith("_NextMonth"))
                {
                    this.Current = this.Current.AddMonths(1);
                    reload = true;
                }
                else
                {
                int day;
                // Everything after the 5-character _Cell marker is parsed as the day, so
                // cal_Cell17 gives 17. A Source without the marker, or with a non-numeric tail,
                // does nothing.
                if (message.Source.Contains("_Cell") && int.TryParse(message.Source.Substring(message.Source.IndexOf("_Cell") + 5), out day))
                {
                    DateTime selectedDay = new DateTime(this.Current.Year, this.Current.Month, day);
                    parentControl.UpdateClientValue(DateUtil.ToIsoDate(selectedDay.Date));
                    SheerResponse.ClosePopups(true);
                }
                
                }

                if (reload)
                {

                    // The table is rendered again under its own ID and replaces the old markup, so
                    // the drop-down shows the new month without rebuilding the popup.
                    SheerResponse.SetOuterHtml(this.ID, Utility.RenderUtils.HtmlTextWriterWrapper(writer =>
                    {
                        DoRender(writer);
                    }));
                    SheerResponse.ClosePopups(false);
                }
            }
            

        }

        /// <summary>
        /// ID is also the prefix of every element id inside the table. ParentID names the element
        /// whose value the click script reads.
        /// </summary>
        public string ID { get; set; }
        public string ParentID { get; set; }

    }


    /// <summary>
    /// Defines a date.
    /// </summary>
    public class DatePicker : EditorBase
    {
        /// <summary>
        /// Indicates whether the control renders the time.
        /// </summary>
        protected bool ShowTime { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="DatePicker"/> class.
        /// </summary>
        public DatePicker(StateBag viewState) : base(viewState)
        {
            
            this.Class = "scDateTimePickerContainer";
        }

        /// <summary>
        /// Returns an array of type IDs that this control is compatible with.
        /// </summary>
        public override Sitecore.Data.ID[] GetTypesForControl()
        {
            return new Sitecore.Data.ID[] { new Sitecore.Data.ID("{9AA8E334-49E7-4A30-B06B-9A3C31795385}") };
        }

        /// <summary>
        /// Provides an instruction to the server on which events handled by this control to route back.
        /// </summary>
        /// <returns>
        /// The event names that will be sent to this control instance for processing.
        /// </returns>
        public override string[] GetHandledEvents()
        {
            // These names must match the strings compared in ProcessEvent.
            return new string[] { "contentdate:today", "contentdate:clear" };
        } 

        /// <summary>
        /// Renders the control.
        /// </summary>
        public override void RenderControl(HtmlTextWriter writer)
        {
            
            InternalDatePicker datePicker;
            InternalTimePicker timePicker;

            // The inner boxes are built fresh on each render and share this editor's view state.
            // Their ids are this ID plus _date and _time, the same ids ProcessEvent gives them.
            datePicker = new InternalDatePicker(_viewState);
            writer.AddAttribute(HtmlTextWriterAttribute.Class, this.Class);
            writer.AddAttribute(HtmlTextWriterAttribute.Id, this.ID );
            writer.RenderBeginTag(HtmlTextWriterTag.Div);
            // The stored value is an ISO date-time string converted to server time. A result of
            // DateTime.MinValue is treated as no date and leaves the date box empty.
            DateTime dtm = DateUtil.ToServerTime(DateUtil.IsoDateToDateTime(this.Value));

            datePicker.ID = this.ID + "_date";
            datePicker.ItemID = this.ItemID;
            datePicker.FieldID = this.FieldID;
            datePicker.ReadOnly = this.ReadOnly;

            if (dtm == DateTime.MinValue)
            {
                datePicker.Value = "";
            }
            else
            {
                // Only the date part goes to the date box; the time goes to the time box.
                datePicker.Value = DateUtil.ToIsoDate(dtm.Date);
            }
            datePicker.RenderControl(writer);

            if (this.ShowTime)
            {
                // An 8-pixel-wide blank image puts a gap between the date box and the time box.
                writer.AddAttribute(HtmlTextWriterAttribute.Src, "/sitecore/images/blank.gif");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Width, "8px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.Height, "1px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.VerticalAlign, "middle");
                writer.RenderBeginTag(HtmlTextWriterTag.Img);
                writer.RenderEndTag();

                timePicker = new InternalTimePicker(_viewState);
                timePicker.ID = this.ID + "_time";
                timePicker.ReadOnly = this.ReadOnly;
                timePicker.ItemID = this.ItemID;
                timePicker.FieldID = this.FieldID;
                // With no date the time is empty too, as the date box is.
                timePicker.Value = dtm == DateTime.MinValue ? "" : DateUtil.ToIsoTime(dtm);
                timePicker.RenderControl(writer);
            }

            writer.RenderEndTag();
        }

        public override void ProcessEvent(FrontEndEvent message)
        {
            // The boxes are rebuilt with the ids and the item and field IDs that RenderControl
            // used, so the client updates address the rendered inputs.
            InternalDatePicker datePicker = new InternalDatePicker(_viewState);
            datePicker.ID = this.ID + "_date";
            datePicker.ItemID = this.ItemID;
            datePicker.FieldID = this.FieldID;
            
            InternalTimePicker timePicker = new InternalTimePicker(_viewState);
            timePicker.ID = this.ID + "_time";
            timePicker.ItemID = this.ItemID;
            timePicker.FieldID = this.FieldID;

            // Clear empties both boxes, and today fills them with the current server date and
            // time. Every message, these two included, then goes on to the base class.
            if (message.EventHandler == "contentdate:clear")
            {
                SheerResponse.EnableOutput();
                datePicker.UpdateClientValue("");
                timePicker.UpdateClientValue("");
            }else if (message.EventHandler == "contentdate:today")
            {

                SheerResponse.EnableOutput();
                // "Today" is worked out in server time, the same conversion used for display.
                DateTime now = DateUtil.ToServerTime(DateTime.UtcNow);
                datePicker.UpdateClientValue(DateUtil.ToIsoDate(now.Date));
                timePicker.UpdateClientValue(DateUtil.ToIsoTime(now));
                
            }
            
            base.ProcessEvent(message);
        }
    }
}
