using System;
using System.Collections.Generic;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models
{
	/// <summary>
	/// Represents a field set in the pivot table
	/// </summary>
	[Serializable]
	public class PivotFieldSet
	{
		/// <summary>
		/// Serializable so field sets can be stored with the user profile data.
		/// </summary>
		[Serializable]
		public class PivotField
		{
			public Guid FieldID;
			public int ColumnWidth;
		}

		/// <summary>
		/// A list of all the fields in the field set
		/// </summary>
		public List<PivotField> Fields;

		/// <summary>
		/// The name of the field set
		/// </summary>
		public string FieldSetName;

	}
}
