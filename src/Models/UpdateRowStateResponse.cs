/*
 * Carries one string of row HTML back to the caller.
 */
namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models
{
	public class UpdateRowStateResponse
	{
		public string RowHtml { get; set; }
	}
}
