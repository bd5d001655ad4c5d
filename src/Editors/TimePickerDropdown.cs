/*
 * Renders a popup list of 48 times, 30 minutes apart from midnight, and reports the clicked time
 * to an InternalTimePicker. DoRender writes a ul whose onclick raises ClientCommandPrefix +
 * ":click" with the parent input's current value. ProcessEvent matches that event, strips the "#"
 * from the source id, passes the time to the parent's UpdateClientValue and closes popups. ID,
 * ParentID and ClientCommandPrefix must be set before DoRender, and the same prefix must be in
 * place when ProcessEvent runs.
 */
using System;
using System.Globalization;
using System.Web.UI;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
using Sitecore;
using Sitecore.Globalization;
using Sitecore.Web.UI.Sheer;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Editors
{
    public class TimePickerDropdown
    {
        #region Constructors
        /// <summary>
        /// Constructor
        /// </summary>
        public TimePickerDropdown()
        {
            Class = "scTimePicker";
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets or sets the CSS class.
        /// </summary>
        /// <value>The CSS class.</value>
        public string Class { get; set; }

        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        /// <value>The id.</value>
        public string ID { get; set; }

        /// <summary>
        /// Gets or sets the parent id.
        /// </summary>
        /// <value>The parent id.</value>
        public string ParentID { get; set; }

        public string ClientCommandPrefix { get; set; }
        #endregion
        #region Methods

        /// <summary>
        /// Renders control
        /// </summary>
        /// <param name="writer"></param>
        public void DoRender(HtmlTextWriter writer)
        {
            var timeSpan = new TimeSpan(0, 0, 0);
            writer.AddAttribute("id", ID);
            writer.AddAttribute("class", Class);
            // The server builds the event string, but $sc('#ParentID').val() is evaluated in the
            // browser at click time, so the event carries the parent's current value.
            writer.AddAttribute("onclick", Context.ClientPage.GetClientEvent(ClientCommandPrefix + ":click(id=" + ID +",value=' + $sc('#" + ParentID + "').val() +')"));
            writer.RenderBeginTag("ul");

            // 48 steps of 30 minutes cover one day; the last entry is 23:30.
            for (var i = 0; i < 48; i++)
            {
                writer.RenderBeginTag("li");
                // For 01:30 the anchor id is "#013000"; ProcessEvent drops the "#", so the parent
                // receives "013000".
                writer.AddAttribute("id", "#" + timeSpan.ToString("hhmmss"));
                writer.AddAttribute("onclick", "javascript:return false");
                writer.AddAttribute("href", "#");
                writer.RenderBeginTag("a");

                CultureInfo currentCulture = Context.Culture;
                // A specific culture is derived because formatting dates and times needs one; a
                // neutral culture cannot supply a date-time format.
                if (currentCulture.IsNeutralCulture)
                {
                    currentCulture = Language.CreateSpecificCulture(currentCulture.Name);
                }

                writer.Write(DateUtil.FormatTime(timeSpan, "t", currentCulture));
                writer.RenderEndTag();
                writer.RenderEndTag();
                timeSpan = timeSpan.Add(TimeSpan.FromMinutes(30));
            }
            writer.RenderEndTag();
        }

        /// <summary>
        /// Handle a client page event
        /// </summary>
        /// <param name="message">The client page event message</param>
        public void ProcessEvent(FrontEndEvent message, InternalTimePicker parentControl)
        {
            if (message.EventHandler == ClientCommandPrefix + ":click")
            {
                parentControl.UpdateClientValue(message.Source.Substring(1));
                SheerResponse.ClosePopups(true);
            }
        }
        #endregion
    }
}
