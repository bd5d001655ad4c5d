namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models
{
	/// <summary>
	/// Contains the fieldID, field value for each field changed in the pivot table 
	/// so it can be processed and passed forward.
	/// </summary>
	public class ChangedFieldInfo
	{
		public string FieldID { get; set; }
		public string Value { get; set; }
	}
}
