/*
 * Compares documentation files with an API topic list and renders the result as HTML.
 * DifferenceDocs must run first: it runs an XSL transform over each file to get its topic id, then
 * matches those ids against the topics in the xgen XML. Topics with no file go to the undocumented
 * list, and files whose id has no topic go to the orphaned list. GetHTMLDiffResults reads the
 * build name and both lists, which are never cleared, so calling DifferenceDocs again adds to
 * earlier results.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Xsl;
using System.IO;
using System.Net;
using System.Text;

namespace DiffLibrary
{
	public class Diff
	{
		private string m_BuildName;
		private List<string> m_Undocumented = new List<string>();
		private List<string> m_Orphaned = new List<string>();

		public bool DifferenceDocs(List<string> xanxFileList, string xgenXmlPath, string fileinfoXslPath)
		{
			if (!File.Exists(xgenXmlPath) || !File.Exists(fileinfoXslPath))
				return false;

			XslCompiledTransform fileinfo = new XslCompiledTransform();
			fileinfo.Load(LoadXml(fileinfoXslPath));

			Dictionary<string, string> documented = new Dictionary<string, string>();
			foreach (string xanxFile in xanxFileList)
			{
				StringWriter info = new StringWriter();
				fileinfo.Transform(LoadXml(xanxFile), null, info);
				XmlDocument infoDoc = new XmlDocument();
				infoDoc.LoadXml(info.ToString());
				string id = infoDoc.DocumentElement.GetAttribute("id");
				// A later file with the same id replaces an earlier one, so only the last such
				// file can be reported as orphaned.
				documented[id] = xanxFile;
			}

			XmlDocument xgen = LoadXml(xgenXmlPath);
			m_BuildName = xgen.DocumentElement.GetAttribute("build");
			foreach (XmlNode topic in xgen.SelectNodes("xgen/topic"))
			{
				string id = topic.Attributes["id"].Value;
				// Remove returns false for an unmatched id; what is left in documented afterwards
				// has no topic.
				if (!documented.Remove(id))
					m_Undocumented.Add(id);
			}

			foreach (KeyValuePair<string, string> orphan in documented)
				m_Orphaned.Add(orphan.Value + " (" + orphan.Key + ")");

			m_Undocumented.Sort(StringComparer.Ordinal);
			m_Orphaned.Sort(StringComparer.Ordinal);
			return true;
		}

		public string GetHTMLDiffResults()
		{
			StringBuilder html = new StringBuilder();
			// Only the build name and the list items come from input; both are HTML-encoded.
			string title = "XDiff Report: " + WebUtility.HtmlEncode(m_BuildName);
			html.Append("<html><head><title>" + title + "</title></head><body>\n<h1>" + title + "</h1>\n");
			AppendList(html, "Undocumented APIs", m_Undocumented);
			AppendList(html, "Orphaned topics", m_Orphaned);
			html.Append("</body></html>\n");
			return html.ToString();
		}

		private static void AppendList(StringBuilder html, string heading, List<string> items)
		{
			html.Append("<h2>" + heading + " (" + items.Count + ")</h2>\n<ul>\n");
			foreach (string item in items)
				html.Append("<li>" + WebUtility.HtmlEncode(item) + "</li>\n");
			html.Append("</ul>\n");
		}

		private static XmlDocument LoadXml(string path)
		{
			XmlDocument xDoc = new XmlDocument();
			// With no resolver, external DTDs and entities are not fetched while loading.
			xDoc.XmlResolver = null;
			xDoc.Load(path);
			return xDoc;
		}
	}
}
