// Stand-in for the namespaces OpenNETCF.Web and OpenNETCF.IO, which the code names in usings only
// (its FileSystemWatcher is System.IO's). A namespace is only seen through a type, so each holds an
// internal empty one.
namespace OpenNETCF.Web
{
	internal static class Namespace
	{
	}
}

namespace OpenNETCF.IO
{
	internal static class Namespace
	{
	}
}
