/*
 * Compares XML reference documentation with built assemblies for each build listed in a targets
 * file. Main finds the local and documentation roots from environment variables and loads
 * targets.xml. For each enabled build it collects the source XML files that have a xanx/syntax
 * node, copies the build's DLLs into a Diff output folder, and runs cDoc.exe and then XGen on
 * them, because XGen reads the file cDoc writes. It then gives the file list and XGen's xgen.xml
 * to Diff, which produces DiffReport.html. While cDoc runs, StupidTypeWriterText prints characters
 * on a tick timer.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Runtime.InteropServices;
using System.Diagnostics;
using DiffLibrary;

namespace XANXDiff
{
	class Program
	{
		static void Main(string[] args)
		{
			Title();

			// If LocalRoot is unset a fixed default is used, and docteam_basedir falls back to a
			// folder under that root, so all later paths come from these two values.
			string local_root_dir = System.Environment.GetEnvironmentVariable("LocalRoot");
			if (null == local_root_dir)
				local_root_dir = @"\xnasrc\main";

			string xdk_relative_dir = System.Environment.GetEnvironmentVariable("docteam_basedir");
			if( null == xdk_relative_dir )
				xdk_relative_dir = local_root_dir + @"\private\ue";

			string targets_dot_xml = xdk_relative_dir + @"\build\targets.xml";

			if(!File.Exists(targets_dot_xml))
			{
				Error("Cannot find XANX target file at:\n" + targets_dot_xml);
				return;
			}

			XmlDocument docTargets = new XmlDocument();
			// With a null resolver, loading does not fetch external DTDs or entities.
			docTargets.XmlResolver = null;
			try
			{
				docTargets.Load(targets_dot_xml);
			}
			catch(XmlException)
			{
				Error("Cannot load XANX target file - XML exception.");
				return;
			}

			

			// Each build is handled in turn, and continue moves on to the next one, but a return
			// anywhere below ends every remaining build.
			foreach (XmlNode node in docTargets.SelectNodes("//builds/build"))
			{
				Console.WriteLine("Now diffing " + node.Attributes["name"].Value);

				// Only an explicit auto="0" skips a build; when the attribute is absent the build
				// is processed.
				if (null != node.Attributes["auto"] && node.Attributes["auto"].Value == "0")
				{
					Console.WriteLine("\tauto=0 for this project, skipping.");
					continue;
				}

				// Each processed build needs a name attribute and a sources/dir child, because
				// both are dereferenced without a check.
				string inputdir = node.SelectSingleNode("sources/dir").InnerText;
				g_InPath = (xdk_relative_dir + "\\" + inputdir);

				Console.WriteLine("\tCompiling input files...");
				List<string> xanxFileList = new List<string>();
				// The recursion adds files from deeper subfolders before the files of their parent
				// folder.
				ScanDirectoryForRef(g_InPath, ref xanxFileList);

				// spit out html doc for this project
				g_OutPath = (local_root_dir + "\\Public\\Docs\\Built\\" + node.Attributes["name"].Value + "\\Diff");
				// Failing here ends the whole run with return, while a failed tool run below only
				// skips this build.
				if(!Directory.Exists(g_OutPath))
					if(null == Directory.CreateDirectory(g_OutPath))
					{						
						Error("Cannot access output path at:\n"+g_OutPath);
						return;
					}
					


				XmlNodeList projectAssemblies = node.SelectNodes("assemblies/assembly");
				if (projectAssemblies.Count > 0)
				{
					Console.WriteLine("\tCracking assemblies (this may take a while)...");

					List<string> assemblyPaths = new List<string>();

					foreach (XmlNode projectAssembly in projectAssemblies)
					{
						// AnyCPU is tried first and then Win32; a DLL found in neither is reported
						// and left out, and the other DLLs are still used.
						string dllname = projectAssembly.Attributes["dll"].Value;
					
						// assume location						
						string dllpath = local_root_dir + @"\public\raw\bin\AnyCPU\"+dllname;
						if( !File.Exists(dllpath))
							dllpath = local_root_dir + @"\public\raw\bin\Win32\"+dllname;					

						if (!File.Exists(dllpath))
						{
							Error("Cannot find assembly: " + dllname + "\nMake sure the file is in your \\public\\raw\\bin\\AnyCPU\\ or \\public\\raw\\bin\\Win32\\ directory and try again.");
						}
						else
							assemblyPaths.Add(dllpath);

					}

					if (assemblyPaths.Count > 0)
					{
						string assemblyInfoPathAndFileName = g_OutPath + @"\cdoc_temp.xml";
						string xGenOutPath = g_OutPath + @"\XGen";
						string safeAssemblyPath = g_OutPath + @"\Assemblies";


						// CreateDirectory also succeeds when the folder already exists, so a rerun
						// reuses these folders.
						if (null == Directory.CreateDirectory(safeAssemblyPath))
							Error("Cannot create dir: " + safeAssemblyPath);
						else
						if (null == Directory.CreateDirectory(xGenOutPath))
							Error("Cannot create dir: " + xGenOutPath);
						else
						{
							// copy all assemblies over so cDoc doesn't load them itself
							foreach (string assemblyPath in assemblyPaths)
							{
								FileInfo assemblyFileInfo = new FileInfo(assemblyPath);
								// Overwrite is true, so copies left by an earlier run are
								// replaced.
								File.Copy(assemblyPath, safeAssemblyPath + @"\" + assemblyFileInfo.Name,true);
							}


							// Short-circuit evaluation runs XGen only after cDoc succeeds, and
							// cdoc_temp.xml is the hand-off between the two; if either fails, no
							// report is made for this build.
							if (!CDocAssemblies(safeAssemblyPath, assemblyInfoPathAndFileName,local_root_dir) || !XGenManifest(assemblyInfoPathAndFileName, xGenOutPath, node.Attributes["name"].Value,local_root_dir))
								continue;
							Console.WriteLine("\tCreating differencing report...");
							Diff difftool = new Diff();
							// The report file is written only when DifferenceDocs returns true;
							// the StreamWriter replaces any existing DiffReport.html.
							if(difftool.DifferenceDocs(xanxFileList,xGenOutPath + @"\xgen.xml",xdk_relative_dir+@"\build\xslt\base\fileinfo.xsl"))
							{
								using (StreamWriter diffPage = new StreamWriter(g_OutPath + @"\DiffReport.html"))
								{
									diffPage.Write(difftool.GetHTMLDiffResults());
								}
								Console.WriteLine("\tDiff Results Created Successfully!");
							}
						}
					}
				}
				else
				{
					Console.WriteLine("\tNo assemblies linked to this project. Skipping...");
				}



			}
		}

		/// <summary>
		/// Runs cDoc on every *.dll in the copy folder and writes to outPathAndFileName, returning
		/// true only when the exit code is 0.
		/// </summary>
		private static bool CDocAssemblies(string safeAssemblyDir, string outPathAndFileName,string localroot)
		{
			string cDocHolder = localroot + @"\private\external\wix\cDoc.exe";
			ProcessStartInfo cDocRunner = new ProcessStartInfo(cDocHolder);
			cDocRunner.Arguments = "\"" + safeAssemblyDir + "\\*.dll\" /Out:\"" + outPathAndFileName + "\"";
			cDocRunner.CreateNoWindow = true;
			cDocRunner.RedirectStandardOutput = true;
			cDocRunner.RedirectStandardError = true;
			cDocRunner.UseShellExecute = false;

			using (Process x = Process.Start(cDocRunner))
			{
				// Asynchronous reads drain the redirected pipes so the child process cannot block
				// on a full buffer; the text is not printed.
				x.BeginOutputReadLine();
				x.BeginErrorReadLine();
				// Ticks are 100 nanoseconds each, so 90000000000 ticks per letter is 9000 seconds.
				StupidTypeWriterText cDocTypeText = new StupidTypeWriterText( NewRandomText(), 90000000000);
				long currTime = DateTime.Now.Ticks;
				Console.Write("\n\t");
				while (!x.HasExited)
				{
					// currTime moves forward by exactly the measured delta, so the time between
					// two readings is counted once and no time is lost.
					long ticksElapsed = DateTime.Now.Ticks - currTime;
					cDocTypeText.Update(ticksElapsed);
					currTime += ticksElapsed;
					// Once the text has been fully typed it is replaced. An empty string is done
					// at once, so it is reset on every pass.
					if (cDocTypeText.IsDone())
						cDocTypeText.Reset(NewRandomText());
				}

				if (x.ExitCode != 0)
				{
					Error("cDoc.exe process returned error code: " + x.ExitCode + Environment.NewLine);
				}
				else
					return true;

				x.Close();
			}
			return false;
		}


		private static string NewRandomText()
		{
			return "";
		}



		/// <summary>
		/// Uses the same launch and wait pattern as CDocAssemblies: -c takes cDoc's output, -o the
		/// XGen folder and -b the build name. Returns true only on exit code 0.
		/// </summary>
		private static bool XGenManifest(string cDocOutPath, string xGenOutPath, string targetsName, string localroot)
		{
			string xGenHolder = localroot + @"\public\raw\bin\AnyCPU\Xanx.Build.XGen.exe";
			ProcessStartInfo xGenRunner = new ProcessStartInfo(xGenHolder);
			xGenRunner.Arguments = "-c \"" + cDocOutPath + "\" -o \"" + xGenOutPath + "\" -b " + targetsName + " -d whatever";
			xGenRunner.CreateNoWindow = true;
			xGenRunner.RedirectStandardOutput = true;
			xGenRunner.RedirectStandardError = true;
			xGenRunner.UseShellExecute = false;
						
			using (Process x = Process.Start(xGenRunner))
			{				
				x.BeginOutputReadLine();
				x.BeginErrorReadLine();
				while (!x.HasExited)
				{
				}

				if (x.ExitCode != 0)
				{
					Error("xGen.exe process returned error code: " + x.ExitCode + Environment.NewLine);
				}
				else
					return true;

				x.Close();
			}
			return false;
		}

		/// <summary>
		/// If the folder does not exist, the list is left unchanged and no error is reported.
		/// </summary>
		private static void ScanDirectoryForRef(string refDir, ref List<string> list)
		{
			if (Directory.Exists(refDir))
			{
				string[] subdirs = Directory.GetDirectories(refDir);
				foreach (string subdir in subdirs)
				{
					ScanDirectoryForRef(subdir, ref list);
				}

				string[] xmlFiles = Directory.GetFiles(refDir, "*.xml");
				foreach (string xmlFile in xmlFiles)
				{
					if (!ValidToAdd(xmlFile))
						continue;

					list.Add(xmlFile);
				}
			}			
		}

		/// <summary>
		/// A file is accepted only if it parses and its root element is xanx with a syntax child.
		/// Malformed XML returns false, but other exceptions, such as I/O errors, are not caught
		/// here.
		/// </summary>
		private static bool ValidToAdd (string fileToCheck)
		{
			// check for existence of xanx node
			XmlDocument xDoc = new XmlDocument();
			xDoc.XmlResolver = null;
			try
			{
				xDoc.Load(fileToCheck);
			}
			catch(XmlException)
			{
				return false;
			}
			
			XmlNode xNode = xDoc.SelectSingleNode("xanx/syntax");
			if (null == xNode) return false;

			return true;
		}

		/// <summary>
		/// Both fields are set again for each build in Main.
		/// </summary>
		static string g_InPath;
		static string g_OutPath;


		private static void Title()
		{
			Console.WriteLine("\nXDiff XANX Documentation-To-Assembly Comparison Tool");
			Console.WriteLine("Alex Doe, Example Corp, 2006");
			Console.WriteLine("---------------------------------\n");
		}

		private static void Usage()
		{
		}

		/// <summary>
		/// Only prints to the console; callers decide whether to stop.
		/// </summary>
		private static void Error(string errstring)
		{
			Console.WriteLine("");
			Console.WriteLine("ERROR---");
			Console.WriteLine(errstring);
		}
	}

	/// <summary>
	/// Prints the next character of a string each time the tick countdown, fed through Update,
	/// reaches zero.
	/// </summary>
	class StupidTypeWriterText
	{
		private string m_szStringToType;

		private int m_currentPosition;
		private int m_maxPosition;

		private long m_TicksToNext;
		private long m_CurrentTicks;

		public StupidTypeWriterText(string stringtoType, long tickspertype)
		{
			m_TicksToNext = tickspertype;
			Reset(stringtoType);
		}

		public void Reset(string newstringtoType)
		{
			m_szStringToType = newstringtoType;
			// The countdown starts at the full interval, so the first letter appears after one
			// whole interval.
			m_CurrentTicks = m_TicksToNext;
			m_currentPosition = 0;
			m_maxPosition = newstringtoType.Length;
		}

		public bool IsDone()
		{
			return (m_currentPosition == m_maxPosition);
		}

		/// <summary>
		/// With an interval of 10 and deltas of 4, 4 and 4, the countdown goes 6, 2, -2; the third
		/// call prints a letter and resets it to 10, dropping the overshoot, so each call prints at
		/// most one letter.
		/// </summary>
		public void Update(long tickDelta)
		{
			m_CurrentTicks -= tickDelta;
			if (m_CurrentTicks <= 0)
			{
				m_CurrentTicks = m_TicksToNext;
				NextLetter();
			}
		}

		private void NextLetter()
		{
			// This guard means Update prints nothing after the string is finished.
			if (m_currentPosition < m_maxPosition)
			{
				Console.Write(m_szStringToType[m_currentPosition++]);
			}
		}
	}
}
