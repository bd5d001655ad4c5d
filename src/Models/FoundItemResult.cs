/*
 * Holds a found ID string plus an array of parent strings.
 */
namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models
{
    public class FoundItemResult
    {
        public string FoundID { get; set; }
        public string[] FoundItemParents { get; set; }
    }
}
