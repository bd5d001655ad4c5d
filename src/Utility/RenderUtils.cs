/*
 * Small helpers for server-side rendering. They capture HtmlTextWriter output as a string, write a
 * clickable 16-pixel navigation icon, and drop hidden items unless the user's view option shows
 * them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.UI;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;
using Sitecore.Resources;
using Sitecore.SecurityModel;
using Sitecore.Shell;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Utility
{
    internal static class RenderUtils
    {
        // call rendering functions and return a string
        public static string HtmlTextWriterWrapper(Action<HtmlTextWriter> op)
        {
            using (var sw = new StringWriter())
            {
                using (var tw = new HtmlTextWriter(sw))
                {
                    op(tw);
                }
                // Read only after the inner writer is disposed, so anything it buffered has been
                // flushed into the StringWriter.
                return sw.GetStringBuilder().ToString();
            }
        }

        internal static void RenderButton(HtmlTextWriter writer, string iconString, string clickEventString)
        {
            Assert.ArgumentNotNull(writer, "output");
            Assert.ArgumentNotNull(iconString, "icon");
            Assert.ArgumentNotNull(clickEventString, "click");
            var imageBuilder = new ImageBuilder
                {
                    Src = iconString,
                    Class = "scNavButton",
                    Width = 16,
                    Height = 16,
                    Margin = "2px",
                    OnClick = clickEventString
                };

            // ImageBuilder produces the image markup, with the click string as its onclick
            // handler.
            writer.Write(imageBuilder.ToString());
        }

        internal static IEnumerable<Item> FilterHiddenItems(IEnumerable<Item> items)
        {
            foreach (var item in items)
            {
                // With the user's ShowHiddenItems option on, every item passes; otherwise items
                // marked hidden are dropped. The check is made lazily, item by item, during
                // enumeration.
                if (Sitecore.Shell.UserOptions.View.ShowHiddenItems || !item.Appearance.Hidden)
                {
                    yield return item;
                }
            }
        }
    }
}
