/*
 * Exposes a COM-visible report plugin that reads a list of report servers from a configuration
 * folder beside the assembly, lists their reports as XML fragments and resolves a chosen report to
 * a local file. Initialize must succeed first because it fills the shared server array; before
 * that the list comes back empty and RunExternalReport returns failed. Report ids take the form
 * "serverId:fileName". The first part selects the server, and that server maps the id to a file,
 * which is then copied to the temp folder.
 */
using System;
using System.Runtime.InteropServices;
using CRPluginWorker;
using System.Reflection;
using System.IO;

namespace CRPluginWorker
{
	/// <summary>
	/// Summary description for CRPluginWorker.
	/// </summary>
	public class CRPluginWorker
	{
		public CRPluginWorker()
		{
		} // constructor


		/// <summary>
		/// With ClassInterfaceType.None, COM clients see only the members declared on
		/// ICRPluginWorker, under the fixed class GUID.
		/// </summary>
		[ComVisible(true), Guid("C7037CD8-EA28-43af-ADC5-4BB00DD99FEC"),
		ClassInterface(ClassInterfaceType.None)]
		public class CRPluginWorkerClass : CRPluginWorker.ICRPluginWorker
		{
			/// <summary>
			/// Stays null until Initialize runs; afterwards it holds the valid servers in the order
			/// they appear in the configuration file.
			/// </summary>
			protected ServerBase[] m_aservers = null;

			public enum ReportStatus
			{
				ok,
				failed,
				hasparams
			}

			public enum ReportOutputFormat
			{
				rofNotSet = 0,
				rofCrystalApp = 1
			}

			public CRPluginWorkerClass()
			{
			}

			#region ICRPluginWorker Members

			public bool Initialize(out string p_strError)
			{
				bool _success = false;
				p_strError = "";

				try
				{
					// The configuration is looked up in a "serverreports" subfolder of the
					// directory that holds this assembly, not in the caller's working directory.
					string _strConfigFileDir = Directory.GetParent
						(Assembly.GetExecutingAssembly().Location).FullName;

					Config _c = new Config(Path.Combine(_strConfigFileDir,
						"serverreports"));

					m_aservers = _c.read(out p_strError);
				
					// A readable configuration with no valid server entries still counts as a
					// failure, even though the error text may be empty.
					_success = ((m_aservers != null) && (m_aservers.Length > 0));
				} // try
				catch (Exception e)
				{
					p_strError = "Initialization failed: " +
						e.Message;
				} // catch exception

				return _success;
			} // Initialize



			[return: MarshalAs(UnmanagedType.LPWStr)]
			public string PopulateReportList(out string p_strError)
			{
				string _strRetVal = "";
				p_strError = "";

				try
				{
					// Each server's fragment is appended in configuration order, and so are any
					// error texts, with no separator between them.
					for (int j = 0; ((m_aservers != null) && (j < m_aservers.Length)); j++)
					{
						string _strError = "";
						_strRetVal += m_aservers[j].fetchReportList(out _strError); 
						if (_strError.Length > 0)
						{
							p_strError += _strError;
						}
					} // for loop
				} // try
				catch (Exception e)
				{
					// An exception replaces the accumulated error text, but any fragments gathered
					// before it are still returned.
					p_strError = "PopulateReportList: " +
						e.Message;
				} // catch errors
			
				return _strRetVal;
			} // PopulateReportList

			[return: MarshalAs(UnmanagedType.LPWStr)]
			public string GetReportFormatTypes()
			{
				string _strRetVal = "";
				try
				{
					// Yields a single outputFormat element with id "1", since rofCrystalApp is 1.
					_strRetVal += buildReportFormatType(
						((int) ReportOutputFormat.rofCrystalApp).ToString(), "Crystal App");
				}
				catch (Exception )
				{
					_strRetVal = "";
				}
				return _strRetVal;

			}

			public short RunExternalReport(string p_strId,
				int p_iOutputTypeId, string p_strProject, out string p_strOutputFile,
				out string p_strError)
			{
				short _retVal = (short) ReportStatus.failed;

				p_strOutputFile = "";
				p_strError = "";

				try
				{
					// Any integer is accepted by the cast; only 0 (rofNotSet) triggers the
					// default-format lookup.
					ReportOutputFormat _rof = (ReportOutputFormat) p_iOutputTypeId;
            				

					if (_rof == ReportOutputFormat.rofNotSet)					
					{
						_rof = promptForReportRunFormat();
					}
            				
					// When no server claims the id, the method returns failed and leaves the error
					// text empty.
					ServerBase _s = getServerFromReportId(p_strId);
					if (_s != null)
					{
						string tempDir = Path.GetTempPath();

						p_strOutputFile = _s.fetchReport(p_strId, out p_strError);
						if ((p_strOutputFile != null) && (p_strOutputFile.Length > 0))
						{
							// Every successful call copies to the same temp name and overwrites
							// it, so the returned path always points at the latest report.
							File.Copy(p_strOutputFile, tempDir + "\\Report.rpt",true);
							p_strOutputFile =  tempDir + "\\Report.rpt";
						}
             					

						if ((p_strOutputFile != null) && (p_strOutputFile.Length > 0))
							_retVal = (short) ReportStatus.ok;
						else
						{
							_retVal = (short) ReportStatus.failed;
							p_strError = "Report '" + p_strId +
								"' could not be located.";
						}
					}
					
				} // try
				catch (Exception e)
				{
					// Any exception, including a failed copy, leaves the status at failed.
					p_strError = "RunExternalReport failed: " +
						e.Message;
				} // catch errors
				return _retVal;			
			} // RunExternalReport

			[return: MarshalAs(UnmanagedType.LPWStr)]
			public string ExecuteClientCmd([MarshalAs(UnmanagedType.LPWStr)] string command,
				[MarshalAs(UnmanagedType.LPWStr)] out string p_strError)
			{
				// This is not supported now 
				p_strError = "not supported";
				return "";
			}
			#endregion


			#region Helpers

			private ServerBase getServerFromReportId(string p_str)
			{
				ServerBase _retVal = null;
				// Returns the first server whose isValidReport accepts the id, so when two servers
				// share a name the earlier configuration entry wins.
				for (int i = 0; ((m_aservers != null) && (i < m_aservers.Length) && (_retVal == null)); i++)
				{
					if (m_aservers[i].isValidReport(p_str) == true)
					{
						_retVal = m_aservers[i];
						break;
					} // if (server is valid
				} // for loop

				return _retVal;
			} // getServerFromReportId

			private static string buildReportFormatType(string id, string desc)
			{
				// The id and description are concatenated into the element exactly as given.
				string sxml = "<outputFormat>";
				sxml = sxml + "<id>" + id + "</id>";
				sxml = sxml + "<description>" + desc + "</description>";
				sxml += "</outputFormat>";

				return sxml;
			}

			private ReportOutputFormat promptForReportRunFormat()
			{
				ReportOutputFormat _retVal = ReportOutputFormat.rofNotSet;
				try
				{
					// Returns rofCrystalApp without asking the user.
					_retVal = ReportOutputFormat.rofCrystalApp;
				}
				catch (Exception )
				{
				}
				return _retVal;
			} // promptForReportRunFormat

			#endregion Helpers
		} // inner class CRPluginWorkerClass


		/// <summary>
		/// This is the COM class interface
		/// Declares methods and properties on COM class CRPluginWorkerClass
		/// </summary>
		[Guid("369ABDAD-740C-40e5-96BC-C9DC19399193"), ComVisible(true)]
		public interface ICRPluginWorker
		{
			/// <summary>
			/// The order of these members fixes their COM vtable slots, so reordering them breaks
			/// clients compiled against this interface.
			/// </summary>
			bool Initialize(out string p_strError);
			string PopulateReportList(out string p_strError);
			string GetReportFormatTypes();
			short RunExternalReport(string reportID,
				int reportOutputTypeId, string project,
				out string outputfile,
				out string p_strError);

			string ExecuteClientCmd(string command, out string p_strError);
		} // ICRPluginWorker

	} // outer class CRPluginWorker

} // namespace
