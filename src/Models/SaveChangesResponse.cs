/*
 * Save result data; RevisionDifference can be set only inside this assembly, and the other members
 * can be set anywhere.
 */
namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models
{
	public class SaveChangesResponse
	{
		public bool Success { get; set; }
		public bool UnlockItem { get; set; }
		public string SavedItemID { get; set; }
		public string ErrorMessage { get; set; }
		public string NewRevision { get; set; }
		public bool RevisionDifference { get; internal set; }
		public string SavedRowHtml { get; set; }
	}
}
