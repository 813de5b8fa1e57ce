// Stand-in for the HTML-to-XAML converter sample that the note editor uses (namespace
// HTMLConverter), which is not available as a package. It is a small working converter:
// paragraphs, line breaks, list items, bold and italic become a XAML Section (or FlowDocument)
// that TextRange.Load reads as DataFormats.Xaml; entities are decoded; other markup is dropped
// and its text kept.
using System.Net;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace HTMLConverter
{
	public static class HtmlToXamlConverter
	{
		private static readonly Regex Token = new Regex(@"<!--.*?-->|<(/?)([\w:]+)[^>]*>|[^<]+|<", RegexOptions.Singleline);
		private static readonly Regex Space = new Regex(@"\s+");

		public static string ConvertHtmlToXaml(string htmlString, bool asFlowDocument)
		{
			string root = asFlowDocument ? "FlowDocument" : "Section";
			// White space is kept, so the spaces around bold and italic runs stay.
			StringBuilder xaml = new StringBuilder("<" + root + " xml:space=\"preserve\" xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">");
			bool inParagraph = false;
			int bold = 0, italic = 0, hidden = 0;

			foreach (Match match in Token.Matches(htmlString ?? string.Empty))
			{
				if (match.Value.StartsWith("<!--"))
					continue;
				if (!match.Groups[2].Success)
				{
					string text = Space.Replace(WebUtility.HtmlDecode(match.Value), " ");
					if (hidden > 0 || (!inParagraph && text.Trim().Length == 0))
						continue;
					if (!inParagraph)
					{
						xaml.Append("<Paragraph>");
						inParagraph = true;
					}
					xaml.Append("<Run");
					if (bold > 0) xaml.Append(" FontWeight=\"Bold\"");
					if (italic > 0) xaml.Append(" FontStyle=\"Italic\"");
					xaml.Append(">");
					// Characters outside ASCII go as character references, so the text survives
					// whatever encoding the caller writes the XAML in.
					foreach (char c in SecurityElement.Escape(text))
					{
						if (c < 128) xaml.Append(c);
						else xaml.Append("&#").Append((int) c).Append(';');
					}
					xaml.Append("</Run>");
					continue;
				}

				bool end = match.Groups[1].Value == "/";
				string tag = match.Groups[2].Value.ToLowerInvariant();
				tag = tag.Substring(tag.IndexOf(':') + 1);
				int step = end ? -1 : 1;
				switch (tag)
				{
					case "b": case "strong": bold += step; break;
					case "i": case "em": italic += step; break;
					case "head": case "style": case "script": case "title": hidden += step; break;
					case "br":
						if (!inParagraph)
						{
							xaml.Append("<Paragraph>");
							inParagraph = true;
						}
						xaml.Append("<LineBreak/>");
						break;
					case "p": case "div": case "li": case "tr": case "h1": case "h2": case "h3": case "h4": case "h5": case "h6":
						if (inParagraph)
							xaml.Append("</Paragraph>");
						inParagraph = false;
						if (tag == "li" && !end)
						{
							xaml.Append("<Paragraph><Run>&#8226; </Run>");
							inParagraph = true;
						}
						break;
				}
			}

			if (inParagraph)
				xaml.Append("</Paragraph>");
			return xaml.Append("</" + root + ">").ToString();
		}
	}
}
