using Sitecore.Data;
using Sitecore.Data.Items;
using System.Net.Http;
using System.Web;
using System.Web.UI;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Editors
{
    /// <summary>
    /// Defines a GroupedDroplist.
    /// </summary>
    public class GroupedDroplist : GroupedDroplink
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GroupedDroplist"/> class.
        /// </summary>
        public GroupedDroplist(StateBag viewState) : base(viewState)
        {
            
        }

        /// <summary>
        /// Returns an array of type IDs that this control is compatible with.
        /// </summary>
        public override Sitecore.Data.ID[] GetTypesForControl()
        {
            return new Sitecore.Data.ID[] { new Sitecore.Data.ID("{32AADB49-2FC6-4462-8FA2-64A7B28EB3A1}") };
        }

        /// <summary>
        /// Stores the item name instead of the value the base class gives, so matching against the
        /// stored value is by name.
        /// </summary>
        protected override string GetItemValue(Sitecore.Data.Items.Item dataSourceItem)
        {
            return dataSourceItem.Name;
        }
    }
}
