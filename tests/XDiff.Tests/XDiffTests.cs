/*
 * Most tests run the built XDiff.exe under mono as a child process, with LocalRoot and
 * docteam_basedir set in its environment. They then check what it prints and which report files it
 * leaves behind. The passing run relies on prepared out and example folders under the repository
 * root; one test calls Diff directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using DiffLibrary;
using Xunit;

namespace XDiff.Tests
{
	public class XDiffTests
	{
		/// <summary>
		/// Five levels up from the test binaries; paths below are appended to it directly.
		/// </summary>
		private static readonly string m_Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../"));

		[Fact]
		public void DifferenceDocsFailsWithoutXgenXml()
		{
			Diff difftool = new Diff();
			// The missing xgen.xml makes DifferenceDocs return false before any file is loaded.
			Assert.False(difftool.DifferenceDocs(new List<string>(), m_Root + "out/missing/xgen.xml", m_Root + "example/build/xslt/base/fileinfo.xsl"));
		}

		[Fact]
		public void RunWritesDiffReportForEachBuildWithAssemblies()
		{
			string diffDir = m_Root + "out/Public/Docs/Built/DiffLibrary/Diff";
			// The old report is removed so the assertions below can only read this run's output.
			if (Directory.Exists(diffDir))
				Directory.Delete(diffDir, true);
			string output = RunXDiff(m_Root + "out", m_Root + "example");
			Assert.Contains("Now diffing Manual" + Environment.NewLine + "\tauto=0 for this project, skipping.", output);
			Assert.Contains("Now diffing Concepts" + Environment.NewLine + "\tCompiling input files..." + Environment.NewLine + "\tNo assemblies linked to this project. Skipping...", output);
			Assert.Contains("Diff Results Created Successfully!", output);

			string html = File.ReadAllText(diffDir + "/DiffReport.html");
			// GetHTMLDiffResults has no file, Merge.xml has no topic, and DifferenceDocs is
			// matched on both sides, so it appears in neither list.
			Assert.Contains("<li>M:DiffLibrary.Diff.GetHTMLDiffResults</li>", html);
			Assert.Contains("Merge.xml (M:DiffLibrary.Diff.Merge)</li>", html);
			Assert.DoesNotContain("M:DiffLibrary.Diff.DifferenceDocs", html);
		}

		[Fact]
		public void RunWithoutTargetsXmlWritesNoReport()
		{
			string localRoot = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(localRoot);
			string output = RunXDiff(localRoot, localRoot + "/missing");
			Assert.Contains("Cannot find XANX target file", output);
			// A run that finds no target file must create nothing under LocalRoot.
			Assert.Empty(Directory.GetFileSystemEntries(localRoot));
		}

		[Fact]
		public void RunWritesNoReportWhenCDocOrXGenFails()
		{
			string localRoot = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			string binDir = localRoot + "/public/raw/bin/AnyCPU/";
			string wixDir = localRoot + "/private/external/wix/";
			string diffDir = localRoot + "/Public/Docs/Built/DiffLibrary/Diff/";
			Directory.CreateDirectory(binDir);
			Directory.CreateDirectory(wixDir);
			Directory.CreateDirectory(diffDir + "XGen");
			// An xgen.xml is already in place, so the missing report shows the run stopped on the
			// failing tool.
			File.WriteAllText(diffDir + "XGen/xgen.xml", "<xgen build=\"DiffLibrary\"/>");
			File.Copy(m_Root + "out/public/raw/bin/AnyCPU/DiffLibrary.dll", binDir + "DiffLibrary.dll");
			File.Copy(m_Root + "out/public/raw/bin/AnyCPU/Xanx.Build.XGen.exe", binDir + "Xanx.Build.XGen.exe");

			WriteNoisyFailingTool(wixDir + "cDoc.exe");
			Assert.Contains("cDoc.exe process returned error code: 1", RunXDiff(localRoot, m_Root + "example"));
			Assert.False(File.Exists(diffDir + "DiffReport.html"));

			// The real cDoc is restored so that this second run reaches XGen and fails there
			// instead.
			File.Copy(m_Root + "out/private/external/wix/cDoc.exe", wixDir + "cDoc.exe", true);
			WriteNoisyFailingTool(binDir + "Xanx.Build.XGen.exe");
			Assert.Contains("xGen.exe process returned error code: 1", RunXDiff(localRoot, m_Root + "example"));
			Assert.False(File.Exists(diffDir + "DiffReport.html"));
		}

		private static void WriteNoisyFailingTool(string path)
		{
			// Prints 100000 lines and then exits with code 1, the code the error messages above
			// expect.
			File.WriteAllText(path, "#!/bin/sh\nseq 100000\nexit 1\n");
			Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
		}

		private static string RunXDiff(string localRoot, string docteamBaseDir)
		{
			ProcessStartInfo xDiffRunner = new ProcessStartInfo("mono", "\"" + m_Root + "out/public/raw/bin/AnyCPU/XDiff.exe\"");
			xDiffRunner.EnvironmentVariables["LocalRoot"] = localRoot;
			xDiffRunner.EnvironmentVariables["docteam_basedir"] = docteamBaseDir;
			// Lets mono match paths without regard to case or separator, since the expected paths
			// mix "public" and "Public".
			xDiffRunner.EnvironmentVariables["MONO_IOMAP"] = "all";
			xDiffRunner.RedirectStandardOutput = true;
			xDiffRunner.UseShellExecute = false;

			using (Process x = Process.Start(xDiffRunner))
			{
				// Waits 60 seconds; a hung run is killed and then fails the assertion below.
				bool exited = x.WaitForExit(60000);
				if (!exited)
					x.Kill();
				Assert.True(exited);
				string output = x.StandardOutput.ReadToEnd();
				Assert.Equal(0, x.ExitCode);
				return output;
			}
		}
	}
}
