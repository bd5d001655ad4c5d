/*
 * Data holder pairing a Sitecore ID with a display name string.
 */
using Sitecore.Data;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models
{
	public class BucketSearchResultItem
	{
		public ID Id { get; set; }
		public string DisplayName { get; set; }
	}

}
