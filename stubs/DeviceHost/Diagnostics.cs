// Stand-in for OpenNETCF.Diagnostics.Process: starts a program through System.Diagnostics.
namespace OpenNETCF.Diagnostics
{
	public static class Process
	{
		public static System.Diagnostics.Process Start(string fileName, string arguments)
		{
			return System.Diagnostics.Process.Start(fileName, arguments);
		}
	}
}
