using Sitecore.Data;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models
{
	/// <summary>Information about a particular field. Used during an export.</summary>
	public class ExportFieldInfo
	{
		/// <summary>
		/// Both the display name and the internal name are kept so an export can label columns
		/// either way.
		/// </summary>
		public string DisplayName { get; set; }
		public string Name { get; set; }
		public string Value { get; set; }
		public ID FieldID { get; set; }
	}
}
