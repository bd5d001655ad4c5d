// Stand-in for Sitecore's image resources (Sitecore.Resources): themed icon paths and <img> markup.
using System.IO;
using System.Web.UI;

namespace Sitecore.Resources
{
    public static class Images
    {
        public const string ThemeFolder = "/sitecore/shell/themes/standard/";

        public static string GetThemedImageSource(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }
            if (path.StartsWith("/") || path.StartsWith("~") || path.Contains("://") || path.StartsWith("-/"))
            {
                return path;
            }
            return ThemeFolder + path;
        }

        public static string GetImage(string path, int width, int height, string align)
        {
            return new ImageBuilder { Src = path, Width = width, Height = height, Align = align, Border = "0" }.ToString();
        }

        public static string GetSpacer(int width, int height)
        {
            return new ImageBuilder { Src = "/sitecore/images/blank.gif", Width = width, Height = height, Border = "0" }.ToString();
        }
    }

    public class ImageBuilder
    {
        public string ID { get; set; }
        public string Src { get; set; }
        public string Alt { get; set; }
        public string Class { get; set; }
        public string Align { get; set; }
        public string Border { get; set; }
        public string Margin { get; set; }
        public string OnClick { get; set; }
        public bool RollOver { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }

        public void ToString(HtmlTextWriter writer)
        {
            writer.Write(ToString());
        }

        public override string ToString()
        {
            var sw = new StringWriter();
            using (var w = new HtmlTextWriter(sw))
            {
                if (!string.IsNullOrEmpty(ID)) w.AddAttribute(HtmlTextWriterAttribute.Id, ID);
                w.AddAttribute(HtmlTextWriterAttribute.Src, Images.GetThemedImageSource(Src));
                if (Width > 0) w.AddAttribute(HtmlTextWriterAttribute.Width, Width.ToString());
                if (Height > 0) w.AddAttribute(HtmlTextWriterAttribute.Height, Height.ToString());
                if (!string.IsNullOrEmpty(Class)) w.AddAttribute(HtmlTextWriterAttribute.Class, Class);
                if (!string.IsNullOrEmpty(Align)) w.AddAttribute(HtmlTextWriterAttribute.Align, Align);
                if (!string.IsNullOrEmpty(Border)) w.AddAttribute(HtmlTextWriterAttribute.Border, Border);
                if (!string.IsNullOrEmpty(Margin)) w.AddStyleAttribute(HtmlTextWriterStyle.Margin, Margin);
                if (!string.IsNullOrEmpty(OnClick)) w.AddAttribute(HtmlTextWriterAttribute.Onclick, OnClick);
                if (RollOver)
                {
                    w.AddAttribute("onmouseover", "javascript:return scForm.rollOver(this,event)");
                    w.AddAttribute("onmouseout", "javascript:return scForm.rollOver(this,event)");
                }
                w.AddAttribute(HtmlTextWriterAttribute.Alt, Alt ?? string.Empty);
                w.RenderBeginTag(HtmlTextWriterTag.Img);
                w.RenderEndTag();
            }
            return sw.ToString();
        }
    }
}

namespace Sitecore.Resources.Media
{
    // src only imports this namespace; no member of it is called.
    public static class MediaManager
    {
    }
}
