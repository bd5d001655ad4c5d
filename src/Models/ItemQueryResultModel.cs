using Sitecore.ContentSearch;
using Sitecore.ContentSearch.SearchTypes;
using Sitecore.ContentSearch.Utilities;
using Sitecore.Data;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models
{
	/// <summary>A class that is turned into JSON for sending over the wire</summary>
	public class ItemQueryResultModel : SearchResultItem
	{
	}
}
