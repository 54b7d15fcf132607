// Stand-in for cDoc.exe, the outside program that XDiff starts to read assemblies.
// Usage: cDoc "<folder>\<pattern>" /Out:"<file>". Writes each public type of the matching
// assemblies, with its public declared members, to <file>.
using System;
using System.IO;
using System.Reflection;
using System.Xml;

namespace CDoc
{
	class Program
	{
		static void Main(string[] args)
		{
			int split = args[0].LastIndexOf('\\');
			string outFile = args[1].Substring("/Out:".Length);
			BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;

			using (XmlWriter writer = XmlWriter.Create(outFile))
			{
				writer.WriteStartElement("assemblies");
				foreach (string dll in Directory.GetFiles(args[0].Substring(0, split), args[0].Substring(split + 1)))
				{
					Assembly assembly = Assembly.Load(File.ReadAllBytes(dll));
					writer.WriteStartElement("assembly");
					writer.WriteAttributeString("name", assembly.GetName().Name);
					foreach (Type type in assembly.GetExportedTypes())
					{
						writer.WriteStartElement("type");
						writer.WriteAttributeString("name", type.FullName);
						foreach (MemberInfo member in type.GetMembers(flags))
						{
							MethodInfo method = member as MethodInfo;
							if (null != method && method.IsSpecialName && !method.Name.StartsWith("op_"))
								continue;

							writer.WriteStartElement("member");
							writer.WriteAttributeString("name", member.Name);
							writer.WriteAttributeString("kind", member.MemberType.ToString());
							writer.WriteEndElement();
						}
						writer.WriteEndElement();
					}
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
			}
		}
	}
}
