namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Editors
{
    using Sitecore;
    using System;
    using System.Web.UI;

    using Sitecore.Web.UI;
    using Sitecore.Data;

    /// <summary>
    /// Defines a DateTime.
    /// </summary>
    public class DateTimePicker : DatePicker
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DateTimePicker"/> class.
        /// </summary>
        public DateTimePicker(StateBag viewState) : base (viewState)
        {
            // Reuses the date rendering and adds the time picker after it.
            ShowTime = true;
        }


        /// <summary>
        /// Returns an array of type IDs that this control is compatible with.
        /// </summary>
        public override Sitecore.Data.ID[] GetTypesForControl()
        {
            return new Sitecore.Data.ID[] { new Sitecore.Data.ID("{F1F38C54-3A8A-4D03-B8F3-55F2240FA0FA}") };
        }
    }
}
