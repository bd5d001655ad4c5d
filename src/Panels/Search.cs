/*
 * Renders a search ribbon panel with two text boxes (contents, edited by) and two date pickers
 * (edited after, edited before), and handles the server events behind the pickers' calendar
 * pop-ups. Clicking a picker's drop-down image raises "hhpivotsearch:click", and DoShowPopup
 * answers it by rendering a DatePickerDropdown below that picker's text box. Later events whose
 * names start with "hhpivotsearchdate" are replayed against a DatePickerDropdown rebuilt with the
 * same settings. The calendar's position is carried between requests in the session under
 * CALENDAR_POPUP_DATE. _newPopupValue is set through UpdateClientValue and read right after
 * popup.ProcessEvent receives this panel as its owner; when it has a value, both of the picker's
 * inputs are updated.
 */
using System;
using System.Web;
using System.Web.UI;
using Sitecore;
using Sitecore.Configuration;
using Sitecore.Data.Items;
using Sitecore.Resources;
using Sitecore.Shell.Framework.Commands;
using Sitecore.Shell.Web.UI.WebControls;
using Sitecore.Web.UI.Sheer;
using Sitecore.Web.UI.WebControls.Ribbons;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Contracts;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Editors;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Utility;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Panels
{
  public class Search : RibbonPanel, IMessageProcessor, IPopupOwner
  {
    #region Constants and Fields

    /// <summary>
    /// This session key holds the date the open calendar is positioned on, so navigation carries
    /// over between separate event requests.
    /// </summary>
    private const string CALENDAR_POPUP_DATE = "CalendarPopupDate";
    /// <summary>
    /// The suffix is appended to a picker id to form the calendar's id, e.g.
    /// "hhSearchEditedAfter_calendar"; ProcessEvent strips it again.
    /// </summary>
    private const string CALENDAR_SUFFIX = "_calendar";
    /// <summary>
    /// This value is set only by UpdateClientValue, and ProcessEvent treats null or empty as no
    /// date chosen.
    /// </summary>
    private String _newPopupValue;

    #endregion

    #region Constructors and Destructors

    public Search()
    {
    }

    public Search(StateBag viewstate)
    {
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// ProcessEvent matches calendar events by the "hhpivotsearchdate" prefix, not by exact name,
    /// so the second entry stands for that whole family.
    /// </summary>
    public String[] GetHandledEvents()
    {
      return new[] { "hhpivotsearch:click", "hhpivotsearchdate:click" };
    }

    /// <summary>
    /// Builds a two-row table: Contents and Edited After in the first row, Edited By and Edited
    /// Before in the second, which is padded with two empty cells so both rows have the same cell
    /// count. Each picker id passed to RenderDatePicker also names the hidden input that
    /// ProcessEvent later updates.
    /// </summary>
    public override void Render(System.Web.UI.HtmlTextWriter writer, Ribbon ribbon, Item button, CommandContext context)
    {
      writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Class, "scRibbonGallery hhSearchRibbonGallery");
      writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Div);

      writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Class, "hhSearchTable");
      writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Table);

      //Row 1
      {
        writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Tr);

        writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Class, "hhSearchTableSplitter");
        writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Td);

        writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Label);
        writer.Write("Contents:");
        writer.RenderEndTag();

        writer.RenderEndTag(); // Td
        writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Td);

        writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Type, "text");
        writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Class, "hhSearchTextBox scIgnoreModified");
        writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Id, "hhSearchByContents");
        // Each key press goes to hhPivot.searchRibbonTextKeyPress along with the input element and
        // the browser event.
        writer.AddAttribute("onkeypress", "javascript:return hhPivot.searchRibbonTextKeyPress(this,event);");
        writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Input);
        writer.RenderEndTag();

        writer.RenderEndTag();
        writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Class, "hhSearchTableSplitter");
        writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Td);
        writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Label);
        writer.Write("Edited After:");
        writer.RenderEndTag();
        writer.RenderEndTag();

        writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Td);
        RenderDatePicker(writer, "hhSearchEditedAfter");
        writer.RenderEndTag();
        writer.RenderEndTag();
      }

      //Row 2
      {
        writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Tr);

        writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Class, "hhSearchTableSplitter");
        writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Td);
        writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Label);
        writer.Write("Edited By:");
        writer.RenderEndTag();
        writer.RenderEndTag();

        writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Td);

        writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Type, "text");
        writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Class, "hhSearchTextBox scIgnoreModified");
        writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Id, "hhSearchEditedBy");
        writer.AddAttribute("onkeypress", "javascript:return hhPivot.searchRibbonTextKeyPress(this,event);");
        writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Input);
        writer.RenderEndTag();

        writer.RenderEndTag();
        writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Class, "hhSearchTableSplitter");
        writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Td);
        writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Label);
        writer.Write("Edited Before:");
        writer.RenderEndTag();
        writer.RenderEndTag();

        writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Td);
        RenderDatePicker(writer, "hhSearchEditedBefore");
        writer.RenderEndTag();

        writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Class, "hhSearchTableSplitter");
        writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Td);
        writer.Write("&nbsp;");
        writer.RenderEndTag();

        writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Td);
        writer.Write("&nbsp;");
        writer.RenderEndTag();

        writer.RenderEndTag();
      }
      writer.RenderEndTag();
      writer.RenderEndTag();
    }

    /// <summary>
    /// Writes a one-row table: a visible text box, a hidden input and a drop-down image. For id
    /// "hhSearchEditedAfter" this yields hhSearchEditedAfter_holder, the visible
    /// hhSearchEditedAfter_text and the hidden hhSearchEditedAfter. ProcessEvent and DoShowPopup
    /// address the inputs by these same derived ids.
    /// </summary>
    private void RenderDatePicker(System.Web.UI.HtmlTextWriter writer, string id)
    {
      writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Class, "hhRibonDatePicker");
      writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Id, id + "_holder");
      writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Cellpadding, "0");
      writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Cellspacing, "0");
      writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Border, "0");
      writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Table);
      writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Tr);
      writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Width, "100%");
      writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Td);

      writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Id, id + "_text");
      writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Class, "scComboboxEdit scIgnoreModified");
      writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Type, "text");
      writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Value, "");
      writer.AddAttribute("onblur", "javascript:return hhPivot.ribbonDatePickerDeactivate(this,event)");
      writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Input);
      writer.RenderEndTag();

      // The hidden input keeps the bare id, which is the selector the click handler below reads
      // with $sc.
      writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Id, id);
      writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Type, "hidden");
      writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Value, "");
      writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Input);
      writer.RenderEndTag();

      writer.RenderEndTag();

      writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Td);

      ImageBuilder image = new ImageBuilder();

      image.Src = "Images/ribbondropdown.gif";
      image.Class = "scComboboxDropDown";
      image.Align = "absmiddle";
      image.RollOver = true;

      // The quotes in this event string splice a client-side expression into it, so at click time
      // the server receives the id plus the hidden input's current value, which DoShowPopup reads
      // as the "value" parameter.
      image.OnClick = Context.ClientPage.GetClientEvent("hhpivotsearch:click(id=" + id + ",value=' + $sc('#" + id + "').val() +')");
      writer.Write(image.ToString());
      writer.RenderEndTag();

      writer.RenderEndTag();
      writer.RenderEndTag();
    }

    /// <summary>
    /// The drop-down click goes to DoShowPopup, any name starting with "hhpivotsearchdate" is
    /// handled as a calendar event, and all other events fall through untouched.
    /// </summary>
    public void ProcessEvent(FrontEndEvent message)
    {
      if (message.EventHandler == "hhpivotsearch:click")
      {
        DoShowPopup(message);
        return;
      }

      if (message.EventHandler.StartsWith("hhpivotsearchdate"))
      {
        String id = message.HandlerParameters["id"];

        // Both the picker id and the calendar id are accepted, and both reduce to the picker id
        // before the inputs are addressed.
        if (id.EndsWith(CALENDAR_SUFFIX))
        {
          // Cutting the suffix turns "hhSearchEditedAfter_calendar" back into
          // "hhSearchEditedAfter".
          id = id.Substring(0, id.Length - CALENDAR_SUFFIX.Length);
        }

        // When the session holds no date, e.g. before any popup was shown in this session, the
        // calendar starts at the current time.
        DateTime date = HttpContext.Current.Session[CALENDAR_POPUP_DATE] as DateTime? ?? DateTime.Now;

        // These settings must match the ones in DoShowPopup, because the calendar is rebuilt from
        // scratch on every event.
        var popup = new DatePickerDropdown
        {
          ID = id + CALENDAR_SUFFIX,
          ParentID = id,
          ShowDays = true,
          ShowToday = true,
          ShowYear = true,
          ClientCommandPrefix = "hhpivotsearchdate",
          Current = date
        };

        popup.ProcessEvent(message, this);
        // The calendar's new position is saved here so the next navigation step starts from it
        // rather than from the popup's opening date.
        HttpContext.Current.Session[CALENDAR_POPUP_DATE] = popup.Current;

        if (!String.IsNullOrEmpty(_newPopupValue))
        {
          SheerResponse.EnableOutput();
          var culture = Context.Culture;

          // A neutral culture such as "fr" is replaced by a specific one built from its name
          // before it is used for date formatting.
          if (culture.IsNeutralCulture)
          {
            culture = Sitecore.Globalization.Language.CreateSpecificCulture(culture.Name);
          }

          // The reported value is an ISO date string, and "d" formats it with the culture's short
          // date pattern.
          string newValue = DateUtil.IsoDateToDateTime(_newPopupValue).ToString("d", culture);
          SheerResponse.SetAttribute(id + "_text", "value", newValue);
          // Both inputs receive the formatted date, so the next drop-down click sends it back as
          // "value" and the calendar reopens on it.
          SheerResponse.SetAttribute(id, "value", newValue);
        }
      }
    }

    /// <summary>
    /// The session date is reset to now for each new popup and then replaced by the parsed "value"
    /// parameter when one is usable, so stale navigation from an earlier popup is discarded.
    /// </summary>
    private void DoShowPopup(FrontEndEvent message)
    {
      SheerResponse.ShowPopup(message.HandlerParameters["id"] + "_text", "below-right", RenderUtils.HtmlTextWriterWrapper(writer =>
      {
        string id = message.HandlerParameters["id"];

        HttpContext.Current.Session[CALENDAR_POPUP_DATE] = DateTime.Now;

        var popup = new DatePickerDropdown
        {
          ID = id + CALENDAR_SUFFIX,
          ParentID = id,
          ShowDays = true,
          ShowToday = true,
          ShowYear = true,
          ClientCommandPrefix = "hhpivotsearchdate",
          Current = DateTime.Now
        };

        //Parse the  date passed in, if any...
        string dateString = message.HandlerParameters["value"];
        // An empty value or one beginning with "$" leaves the calendar on now; a value that fails
        // DateTime.TryParse also falls back to now.
        if (dateString.Length > 0 && !dateString.StartsWith("$", StringComparison.InvariantCulture))
        {
          DateTime controlDate;

          if (!DateTime.TryParse(dateString, out controlDate))
          {
            controlDate = DateTime.Now;
          }

          // Setting the session date, DateTime and Current together makes both the highlighted
          // date and later navigation start at the parsed date.
          HttpContext.Current.Session[CALENDAR_POPUP_DATE] = controlDate;
          popup.DateTime = controlDate;
          popup.Current = popup.DateTime;
        }

        popup.DoRender(writer);
      }));
    }

    /// <summary>
    /// The stored string must be an ISO date, because ProcessEvent converts it with
    /// DateUtil.IsoDateToDateTime.
    /// </summary>
    public void UpdateClientValue(string value)
    {
      _newPopupValue = value;
    }
    #endregion
  }
}
