using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using Sitecore.Data;
using Sitecore.Resources;
using Sitecore.Shell.Applications.ContentEditor;
using Sitecore.Web.UI.Sheer;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Editors
{
    /// <summary>
    /// Example of creating Pivot Form field editor.
    /// </summary>
    public class Text : EditBox
    {
        #region Constructors
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="viewState">The view state.</param>
        public Text(StateBag viewState) : base(viewState)
        {
        }
        #endregion
        #region Overrides
        /// <summary>
        /// Gets a value indicating whether this field type should be counted when rendering the character count statistics.
        /// </summary>
        protected override bool SupportCharCount
        {
            get
            {
                // Plain text fields count toward the character count statistics.
                return true;
            }
        }
        /// <summary>
        /// Gets a list of all datatypes supported by this control
        /// </summary>
        /// <returns>List of datatypes</returns>
        public override ID[] GetTypesForControl()
        {
            return new[] { new ID("{CFF818DA-95C1-4564-9C1C-54E6A93E1231}"), new ID("{FCC20882-937C-4667-885D-2C9FEB599A37}") };
        }
        #endregion
    }
}
