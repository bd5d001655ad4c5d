/*
 * Adjusts a name so it begins with a letter or underscore and contains no spaces, as XML element
 * names require.
 */
namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Utility
{
    internal static class ImportExport
    {
        internal static string MakeXmlName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return "_Empty";
            }

            var ch = name[0];
            if (!char.IsLetter(ch) && ch != '_')
            {
                // For example, "1 Col" becomes "_1_Col", and a null or empty name becomes
                // "_Empty".
                name = "_" + name;
            }

            return name.Replace(" ", "_");
        }
    }
}
