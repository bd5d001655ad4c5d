using System.Collections.Generic;
using System.Web.UI;
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
using Sitecore.Data;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Editors
{
    /// <summary>
    /// Example of creating Pivot Form field editor.
    /// </summary>
    public class Password : EditBox
    {
        #region Constructors
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="viewState">The view state.</param>
        public Password(StateBag viewState) : base(viewState)
        {
            // Renders as a password input; it inherits Text, which here reads the base EditBox
            // property.
            Password = true;
        }
        #endregion
        #region Overrides
        /// <summary>
        /// Gets a value indicating whether this field type should be counted when rendering the character count statistics.
        /// </summary>
        protected override bool SupportCharCount
        {
            // Password values are left out of the character count statistics.
            get
            {
                return false;
            }
        }
        /// <summary>
        /// Gets a list of all datatypes supported by this control
        /// </summary>
        /// <returns>List of datatypes</returns>
        public override ID[] GetTypesForControl()
        {
            return new[] { new ID("{718AAFBD-6AA2-425B-B20A-8026DF0B11E2}") };
        }

        #endregion
    }
}
