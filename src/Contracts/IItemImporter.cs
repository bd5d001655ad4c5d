using Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Contracts
{	
	/// <summary>
	/// Provides methods for importing item definitions from a file
	/// </summary>
	public interface IItemImporter
	{
		/// <summary>
		/// Import all items in the given file
		/// </summary>
		/// <param name="filename">The file path and filename</param>
		/// <param name="updateStats">An optional (null allowed) object for which statistics will be returned in.</param>
		void ImportFile(string filename, ItemUpdateStats updateStats, System.Uri requestUrl);
	}
}
