/*
 * Variant of LookupEx that serves one template ID and overrides GetItemValue to return the
 * data-source item's name.
 */
using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Web;
using Sitecore.Web.UI.Sheer;
using System.Web;
using System.Web.UI;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Editors
{
    public class ValueLookupEx : LookupEx
    {
        public ValueLookupEx(StateBag viewState) : base(viewState)
        {
        }
        
        public override ID[] GetTypesForControl()
        {
            return new[] { new ID("{532AEE71-1825-4511-83A6-127EC5FAD870}") };
        }

        /// <summary>
        /// Items that share a name produce the same value.
        /// </summary>
        protected override string GetItemValue(Item dataSourceItem)
        {
            return dataSourceItem.Name;
        }
    }
}
