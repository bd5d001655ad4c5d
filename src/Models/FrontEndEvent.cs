/*
 * Parses a Sheer client request's parameter string of the form name(key=value,...) into
 * EventHandler and HandlerParameters, and keeps the request's source. "checklist:invert" becomes
 * EventHandler as a whole and leaves HandlerParameters null; "hhcombobox:click(id=X,value=Y)"
 * yields handler "hhcombobox:click" with id and value entries. A string that contains "(" but does
 * not end in ")" throws.
 */
using Sitecore.Diagnostics;
using Sitecore.Web;
using Sitecore.Web.UI.Sheer;
using System;
using System.Collections.Specialized;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models
{
	public class FrontEndEvent
	{
		public String EventHandler { get; set; }

		public NameValueCollection HandlerParameters { get; set; }

		public string Source { get; set; }

		public FrontEndEvent(ClientRequest request)
		{
			ParseParameters(request.Parameters);
			Source = request.Source;
		}

		#region Private Methods

		private void ParseParameters(string parameters)
		{
			int index = parameters.IndexOf('(');
			if (index == -1)
			{
				EventHandler = parameters;
				return;
			}

			if (!parameters.EndsWith(")"))
				throw new ApplicationException("Invalid front end message");

			this.EventHandler = parameters.Substring(0, index);
			this.HandlerParameters = WebUtil.ParseUrlParameters(parameters.Substring(index + 1, parameters.Length - index - 2), ',');
		}

		#endregion
	}

}
