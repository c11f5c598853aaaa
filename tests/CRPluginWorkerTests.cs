/*
 * xUnit tests drive the worker through its COM interface against a reports folder beside the test
 * assembly, and also read Config directly from a temporary folder. xUnit builds a fresh instance
 * for each test, so the constructor and Dispose bracket every test: the reports folder is emptied
 * and recreated, and a private config folder is created and later removed. Worker tests seed
 * report files and then call initialize before the other worker calls.
 */
using System;
using System.IO;
using System.Xml;
using CRPluginWorker;
using Xunit;

// The tests write into the one reports folder beside the test assembly, so none run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CRPluginWorkerTests
{
	public class CRPluginWorkerTests : IDisposable
	{
		private readonly string m_strReports = Path.Combine(AppContext.BaseDirectory,
			"serverreports", "reports");
		/// <summary>
		/// A random name under the temp path keeps each test's config folder apart from every other
		/// test's.
		/// </summary>
		private readonly string m_strConfigDir = Path.Combine(Path.GetTempPath(),
			Path.GetRandomFileName());
		private readonly CRPluginWorker.CRPluginWorker.ICRPluginWorker m_worker =
			new CRPluginWorker.CRPluginWorker.CRPluginWorkerClass();

		public CRPluginWorkerTests()
		{
			// Deleting first clears files left by an earlier test, which would otherwise break
			// exact-match assertions such as the report list string.
			if (Directory.Exists(m_strReports))
				Directory.Delete(m_strReports, true);
			Directory.CreateDirectory(m_strReports);
			Directory.CreateDirectory(m_strConfigDir);
		} // constructor

		public void Dispose()
		{
			Directory.Delete(m_strConfigDir, true);
		} // Dispose

		private void initialize()
		{
			string _strError;
			// The error text is the assertion message, so a failed Initialize shows why; a
			// successful one must also leave the error empty.
			Assert.True(m_worker.Initialize(out _strError), _strError);
			Assert.Equal("", _strError);
		} // initialize

		private ServerBase[] readConfig(string p_strXml, out string p_strError)
		{
			// Config is pointed at the folder holding crplugin.xml, so the XML under test goes
			// into the private folder and the worker is bypassed.
			File.WriteAllText(Path.Combine(m_strConfigDir, "crplugin.xml"), p_strXml);
			return new Config(m_strConfigDir).read(out p_strError);
		} // readConfig

		[Fact]
		public void InitializeReadsTheShippedSettings()
		{
			initialize();
		}

		[Fact]
		public void PopulateReportListListsTopLevelRptFilesOnly()
		{
			File.WriteAllText(Path.Combine(m_strReports, "q1.rpt"), "q1");
			File.WriteAllText(Path.Combine(m_strReports, "notes.txt"), "notes");
			Directory.CreateDirectory(Path.Combine(m_strReports, "sub"));
			File.WriteAllText(Path.Combine(m_strReports, "sub", "deep.rpt"), "deep");
			initialize();

			string _strError;
			string _strList = m_worker.PopulateReportList(out _strError);

			Assert.Equal("", _strError);
			// Only q1.rpt is listed: notes.txt has the wrong extension and sub/deep.rpt is not top
			// level. The id is the folder name, a colon and the file name, and the title drops the
			// extension.
			Assert.Equal("<reportinfo><id>reports:q1.rpt</id><originalName>q1.rpt</originalName>" +
				"<title>q1</title><additional-info></additional-info></reportinfo>", _strList);
		}

		[Fact]
		public void GetReportFormatTypesListsCrystalApp()
		{
			Assert.Equal("<outputFormat><id>1</id><description>Crystal App</description></outputFormat>",
				m_worker.GetReportFormatTypes());
		}

		[Fact]
		public void RunExternalReportReturnsATempCopyOfTheReport()
		{
			File.WriteAllBytes(Path.Combine(m_strReports, "q1.rpt"), new byte[] { 1, 2, 3 });
			initialize();

			string _strOutputFile, _strError;
			short _status = m_worker.RunExternalReport("reports:q1.rpt", 0, "",
				out _strOutputFile, out _strError);

			Assert.Equal(0, _status);
			Assert.Equal("", _strError);
			// The output is a copy under the temp path, not the file in the reports folder; its
			// bytes must match the original.
			Assert.StartsWith(Path.GetTempPath(), _strOutputFile);
			Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(_strOutputFile));
		}

		[Fact]
		public void RunExternalReportFailsForUnknownFolderMissingFileAndEscapingId()
		{
			File.WriteAllText(Path.Combine(m_strReports, "q1.rpt"), "q1");
			initialize();
			string _strOutputFile, _strError;

			// An id naming an unknown folder returns status 1 with an empty output file name.
			Assert.Equal(1, m_worker.RunExternalReport("other:q1.rpt", 0, "",
				out _strOutputFile, out _strError));
			Assert.Equal("", _strOutputFile);

			Assert.Equal(1, m_worker.RunExternalReport("reports:none.rpt", 0, "",
				out _strOutputFile, out _strError));
			Assert.Contains("could not be located", _strError);

			// crplugin.xml exists one folder up, outside the reports folder.
			Assert.Equal(1, m_worker.RunExternalReport("reports:../crplugin.xml", 0, "",
				out _strOutputFile, out _strError));
			Assert.Equal("", _strOutputFile);
		}

		[Fact]
		public void ReportListStaysXmlForAFileNameHoldingAnAmpersand()
		{
			File.WriteAllText(Path.Combine(m_strReports, "P&L.rpt"), "pl");
			initialize();
			string _strOutputFile, _strError;
			XmlDocument _doc = new XmlDocument();

			// The list has no single root, so it is wrapped before parsing; LoadXml throws if the
			// ampersand is not escaped, and InnerText unescapes it so the id works in
			// RunExternalReport.
			_doc.LoadXml("<list>" + m_worker.PopulateReportList(out _strError) + "</list>");
			string _strId = _doc.SelectSingleNode("/list/reportinfo/id").InnerText;

			Assert.Equal(0, m_worker.RunExternalReport(_strId, 0, "", out _strOutputFile,
				out _strError));
			Assert.Equal("pl", File.ReadAllText(_strOutputFile));
		}

		[Fact]
		public void ConfigReadKeepsOnlyValidLocalFolders()
		{
			string _strError;

			Assert.Null(new Config(Path.Combine(m_strConfigDir, "missing")).read(out _strError));
			Assert.StartsWith("Unable to load config file", _strError);

			// A config with no entries gives an empty array, while a missing file gives null.
			Assert.Empty(readConfig("<CRConfig/>", out _strError));

			// Of the four entries only the first survives: the remote entry is skipped and each
			// local entry lacking a name or a path is dropped.
			ServerBase[] _servers = readConfig("<CRConfig>" +
				"<local><name>kept</name><path>" + m_strConfigDir + "</path></local>" +
				"<remote><name>other</name><path>other</path></remote>" +
				"<local><name>nopath</name></local>" +
				"<local><path>noname</path></local></CRConfig>", out _strError);
			Assert.Equal("", _strError);
			Assert.Single(_servers);
			Assert.Equal("kept", _servers[0].getId());
			Assert.Equal(m_strConfigDir, _servers[0].getAddress());
		}

		[Fact]
		public void FetchReportListNamesAFolderThatDoesNotExist()
		{
			string _strError;
			ServerBase[] _servers = readConfig("<CRConfig><local><name>gone</name><path>" +
				Path.Combine(m_strConfigDir, "gone") + "</path></local></CRConfig>", out _strError);

			// A folder that does not exist gives an empty list and an error naming the server by
			// its id.
			Assert.Equal("", _servers[0].fetchReportList(out _strError));
			Assert.StartsWith("Report list fetch failed for server gone:", _strError);
		}
	} // class CRPluginWorkerTests
}
