// A stand-in for the reporting host that loads the worker as a COM object; the host can't be had
// here. It creates the worker and calls it through ICRPluginWorker as the host would, no more.
using System;

namespace CRPluginWorkerExample
{
	public class Program
	{
		public static int Main(string[] p_args)
		{
			CRPluginWorker.CRPluginWorker.ICRPluginWorker _worker =
				new CRPluginWorker.CRPluginWorker.CRPluginWorkerClass();

			string _strError;
			if (_worker.Initialize(out _strError) == false)
			{
				Console.WriteLine("Initialize failed: " + _strError);
				return 1;
			}
			Console.WriteLine("Initialize: ok");

			Console.WriteLine("Reports: " + _worker.PopulateReportList(out _strError));
			if (_strError.Length > 0)
				Console.WriteLine("Report list error: " + _strError);

			Console.WriteLine("Formats: " + _worker.GetReportFormatTypes());

			foreach (string _strId in p_args)
			{
				string _strOutputFile;
				short _status = _worker.RunExternalReport(_strId, 0, "", out _strOutputFile,
					out _strError);
				Console.WriteLine(_strId + ": status " + _status + ", output file '" +
					_strOutputFile + "', error '" + _strError + "'");
			} // for each report id

			return 0;
		} // Main
	} // class Program
}
