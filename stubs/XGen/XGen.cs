// Stand-in for Xanx.Build.XGen.exe, the outside program that XDiff starts to list topics.
// Usage: Xanx.Build.XGen -c "<cdoc_temp.xml>" -o "<folder>" -b <build> -d <unused>.
// Writes <folder>\xgen.xml: one topic id per type and per member, overloads sharing one.
using System;
using System.Collections.Generic;
using System.Xml;

namespace XGen
{
	class Program
	{
		static void Main(string[] args)
		{
			Dictionary<string, string> options = new Dictionary<string, string>();
			for (int i = 0; i + 1 < args.Length; i += 2)
				options[args[i]] = args[i + 1];

			XmlDocument cDoc = new XmlDocument();
			cDoc.Load(options["-c"]);

			List<string> topics = new List<string>();
			foreach (XmlElement type in cDoc.SelectNodes("assemblies/assembly/type"))
			{
				string typeName = type.GetAttribute("name");
				topics.Add("T:" + typeName);
				foreach (XmlElement member in type.SelectNodes("member"))
				{
					string prefix;
					switch (member.GetAttribute("kind"))
					{
						case "Method":
						case "Constructor":
							prefix = "M:";
							break;
						case "Property":
							prefix = "P:";
							break;
						case "Field":
							prefix = "F:";
							break;
						case "Event":
							prefix = "E:";
							break;
						default:
							continue;
					}
					string id = prefix + typeName + "." + member.GetAttribute("name").Replace('.', '#');
					if (!topics.Contains(id))
						topics.Add(id);
				}
			}

			using (XmlWriter writer = XmlWriter.Create(options["-o"] + @"\xgen.xml"))
			{
				writer.WriteStartElement("xgen");
				writer.WriteAttributeString("build", options["-b"]);
				foreach (string topic in topics)
				{
					writer.WriteStartElement("topic");
					writer.WriteAttributeString("id", topic);
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
			}
		}
	}
}
