// Stand-in for Telerik.Web.UI's RadEditor: only its RemoveScripts content filter.
using System.Text.RegularExpressions;

namespace Telerik.Web.UI
{
    /// <summary>
    /// Keeps only the RemoveScripts filter, which each read of Content applies to the stored HTML
    /// once enabled.
    /// </summary>
    public enum EditorFilters
    {
        None = 0,
        RemoveScripts = 1
    }

    public class RadEditor
    {
        private EditorFilters _filters;
        private string _content;

        public string Content
        {
            get { return (_filters & EditorFilters.RemoveScripts) != 0 ? RemoveScripts(_content) : _content; }
            set { _content = value; }
        }

        public void EnableFilter(EditorFilters filter)
        {
            _filters |= filter;
        }

        private static string RemoveScripts(string html)
        {
            if (html == null) return null;
            html = Regex.Replace(html, @"<script\b[^>]*>.*?</script\s*>", string.Empty, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            html = Regex.Replace(html, @"<script\b[^>]*/?>", string.Empty, RegexOptions.IgnoreCase);
            return Regex.Replace(html, @"\s+on[a-z]+\s*=\s*(""[^""]*""|'[^']*'|[^\s>]+)", string.Empty, RegexOptions.IgnoreCase);
        }
    }
}
