/*
 * Loads crplugin.xml from a given folder and turns each direct child of the root element into a
 * server object. Only elements named "local" are recognised, and a server is kept only if its
 * populate call returns true. Returns null when the file cannot be loaded, or an empty array when
 * nothing valid is found.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections; 
 
namespace CRPluginWorker 
{
	/// <summary>
	/// Summary description for Config.
	/// </summary>
	public class Config
	{
		private const string c_strServerTypeNode_Local = "local";

		private const string c_strRootNode = "CRConfig";

		private const string c_strConfigFile = "crplugin.xml";
		
		private string m_strConfigFile = "";

		public Config(string p_strConfigFilePath)
		{
			// With an empty folder path the file name stays empty, so the later load throws and is
			// reported as a load error.
			if (p_strConfigFilePath.Length > 0)
			{
				m_strConfigFile = Path.Combine(p_strConfigFilePath, c_strConfigFile);
			}

		} // construct

		public ServerBase[] read(out string p_strError)
		{
			ServerBase[] _servers = null;

			p_strError = "";

			try
			{
				XmlDocument _doc = loadConfigFile(out p_strError);
				// When loading fails, the error text from loadConfigFile passes through and read
				// returns null.
				if (_doc != null)
				{
					ArrayList _alServers = new ArrayList();

					for (int i = 0; ((_doc.DocumentElement != null) && (i < _doc.DocumentElement.ChildNodes.Count)); i++)
					{
						XmlNode _n = _doc.DocumentElement.ChildNodes[i];
						if (_n != null)
						{
							ServerBase _s = null;
							if (_n.Name == Config.c_strServerTypeNode_Local)
								_s = new ServerLocal();

							if ((_s != null) && (_s.populate(_n) == true))
							{
								_alServers.Add(_s);
							} // given type node is valid
						}
					} // for each child node

					// Copied from the ArrayList into a typed array; with zero matches the result
					// has length 0, not null.
					_servers = new ServerBase[_alServers.Count];
					for (int i = 0; (i < _alServers.Count); i++)
					{
						_servers[i] = (ServerBase) _alServers[i];
					} // for loop
				} // document loaded
			} // try
			catch (Exception e)
			{
				p_strError = "Unable to read config file: " +
					e.Message;
			} // catch exception

			return _servers;
		} // read

		protected XmlDocument loadConfigFile(out string p_strError)
		{
			XmlDocument _doc = null;
			p_strError = "";
			try
			{
				_doc = new XmlDocument();
				// Clearing the resolver stops the load from fetching external DTDs or entities.
				_doc.XmlResolver = null;
				_doc.Load(m_strConfigFile);
			} // try
			catch (Exception e)
			{
				p_strError = "Unable to load config file: " +
					e.Message;

				_doc = null;
			} // catch exception

			return _doc;
		} //--------------- loadConfigFile -----------------


	} // class Config
}
