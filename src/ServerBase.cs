/*
 * Defines an abstract report server, identified by a name and a folder address, and its one
 * concrete kind, which serves .rpt files from a local folder. Report ids are built as
 * "serverName:fileName" and parsed back on the same colon. The list of reports is returned as
 * concatenated reportinfo XML fragments. Fetching resolves an id to a file path and accepts it
 * only if the file exists and its full path stays inside the server's folder.
 */
using System;
using System.Xml;
using System.IO;
using System.Reflection;
using System.Security;
 
namespace CRPluginWorker 
{
	public enum ServerType
	{
		stUnknown,
		stLocal
	} // ServerType

	public abstract class ServerBase
	{
		protected ServerType m_st = ServerType.stUnknown;
		protected string m_strId = "";
		protected string m_strAddress = "";
		protected string m_strPort = "";
		public ServerBase()
		{
		}

		public string getId()
		{
			return m_strId;
		}

		public void setId(string p_str)
		{
			m_strId = p_str;
		}

		public string getAddress()
		{
			return m_strAddress;
		}

		public void setAddress(string p_str)
		{
			// Relative paths resolve under "serverreports" beside the assembly; for example
			// "sales" becomes <assemblyDir>\serverreports\sales. Empty text also resolves, to the
			// serverreports folder itself.
			m_strAddress = (Path.IsPathRooted(p_str) == true)
				? p_str
				:Path.Combine(Directory.GetParent
				(Assembly.GetExecutingAssembly().Location).FullName,
				Path.Combine("serverreports", p_str));
		}

		public string getPort()
		{
			return m_strPort;
		}

		public void setPort(string p_str)
		{
			m_strPort = p_str;
		}

		public abstract bool populate(XmlNode p_n);
		public abstract bool isValid();

		public abstract string fetchReportList(out string p_strError);
		public abstract string fetchReport(string p_strReportId,
			out string p_strError);
		public abstract bool isValidReport(string p_strReportId);

		protected string buildReportId(string p_strReport)
		{
			// For example, server "main" and path "C:\r\q1.rpt" give "main:q1.rpt"; only the file
			// name is kept.
			return getId() + ":" +
			   Path.GetFileName(p_strReport);
		} // buildReportId

		protected string parseReportId(string p_strReport,
			out string p_strServerId)
		{
			string _strRetVal = "";
			p_strServerId = "";

			try
			{
				// For "main:q1.rpt" this returns "q1.rpt" with server id "main". With extra
				// colons, as in "main:a:b", only "a" is returned. With no colon, both outputs stay
				// empty, and a null id throws and is swallowed.
				string[] _arr = p_strReport.Split(new char[]{':'});
				if ((_arr != null) && (_arr.Length >= 2))
				{
					p_strServerId = _arr[0];
					_strRetVal = _arr[1];
				}
			} // try
			catch (Exception )
			{}
			return _strRetVal;
		} // parseReportId

		protected string buildReportInfoObject(
		string p_strId, string p_strName, string p_strTitle, string p_strAddtlInfo)
		{
			string _strRetVal = "";
			try
			{
			// Values are escaped as XML text, so a report file name containing markup characters
			// does not corrupt the list.
			_strRetVal += "<reportinfo>";
			_strRetVal += "<id>";
			_strRetVal += SecurityElement.Escape(p_strId);
			_strRetVal += "</id>";
			_strRetVal += "<originalName>";
			_strRetVal += SecurityElement.Escape(p_strName);
			_strRetVal += "</originalName>";
			_strRetVal += "<title>";
			_strRetVal += SecurityElement.Escape(p_strTitle);
			_strRetVal += "</title>";
			_strRetVal += "<additional-info>";
			_strRetVal += SecurityElement.Escape(p_strAddtlInfo);
			_strRetVal += "</additional-info>";
			_strRetVal += "</reportinfo>";
			} // try
			catch (Exception )
			{
				// On any exception the whole fragment is dropped rather than returned half-built.
				_strRetVal = "";
			} // catch exception

			return _strRetVal;
		} // buildReportInfoObject
	} // class ServerBase


	class ServerLocal : ServerBase
	{
		public ServerLocal()
		{
			m_st = ServerType.stLocal;
		}

		public override bool isValid()
		{
			// Requires both a name and an address; an entry that lacks a path element keeps an
			// empty address and is rejected.
			return ((m_st == ServerType.stLocal) &&
				(getId().Length > 0) &&
				(getAddress().Length > 0));
		}
		public override bool populate(XmlNode p_n)
		{
			if (p_n == null)
				return false;

			try
			{
				// Only "path" and "name" children are read; if one appears more than once, the
				// last one wins. Exceptions are swallowed so that validity alone decides the
				// result.
				for (int i = 0; (i < p_n.ChildNodes.Count); i++)
				{
					XmlNode _n = p_n.ChildNodes[i];
					if (_n == null)
						continue;

					if (_n.Name == "path")
						setAddress(_n.InnerText);
					else if (_n.Name == "name")
						setId(_n.InnerText);
				} // for loop
			} // try
			catch (Exception )
			{}

			return isValid();
		} // populate

		public override string fetchReportList(out string p_strError)
		{
			string _strRetVal = "";
			p_strError = "";

			try
			{
				// Searches only the top level of the folder, not subfolders. Each file's title is
				// its name without the extension.
				string[] _arr = Directory.GetFiles(
					getAddress(), "*.rpt");
			
				for (int ix = 0; ((_arr != null) && (ix < _arr.Length)); ix++)
					_strRetVal += buildReportInfoObject(
						buildReportId(_arr[ix]),
						Path.GetFileName(_arr[ix]),
						Path.GetFileNameWithoutExtension(_arr[ix]),
						"");
			} // try
			catch (Exception e)
			{
				p_strError = "Report list fetch failed for server " +
					getId() + ": " + e.Message;
			} // catch exception

			return _strRetVal;
		} // fetchReportList

		public override string fetchReport(string p_strReportId,
			out string p_strError)
		{
			string _strRetVal = "";
			p_strError = "";

			try
			{
				string _strId = "";
				string _strReportId = parseReportId(p_strReportId,
					out _strId);

				// The server part of the id is ignored here; Path.Combine returns a rooted second
				// argument unchanged, so isInsideFolder is what rejects rooted or ".." names such
				// as "main:..\x.rpt".
				string _strPath = Path.Combine(getAddress(),
					_strReportId);
				if ((isInsideFolder(getAddress(), _strPath) == true) &&
					(File.Exists(_strPath) == true))
					_strRetVal = _strPath;
			} // try
			catch (Exception e)
			{
				p_strError = "Report fetch failed for server " +
					getId() + ": " + e.Message;
			} // catch exception

			return _strRetVal;
		} //-- fetchReport --

		private static bool isInsideFolder(string p_strFolder, string p_strPath)
		{
			// A single trailing separator is appended so that a folder "C:\r" does not match
			// "C:\r2\x.rpt". The comparison ignores case.
			string _strBase = Path.GetFullPath(p_strFolder).TrimEnd(
				Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
				Path.DirectorySeparatorChar;
			return Path.GetFullPath(p_strPath).StartsWith(_strBase,
				StringComparison.OrdinalIgnoreCase);
		} // isInsideFolder

		public override bool isValidReport(string p_strReportId)
		{
			string _strId = "";
			try
			{
				parseReportId(p_strReportId, out _strId);
			} // try
			catch (Exception )
			{}

			// Only the server name is compared, case-sensitively; whether the file exists is
			// checked later by fetchReport.
			return (_strId == getId());
		} // isValidReport


	} // class ServerLocal
}
