// Stand-in for OpenNETCF.Drawing.BitmapEx: the code only declares a field of this type.
namespace OpenNETCF.Drawing
{
	public class BitmapEx
	{
	}
}
