/*
 * Byte-sized blend constants plus a packed four-byte struct laid out like the Win32 BLENDFUNCTION
 * structure; its fields are plain bytes, so enum values are cast into them.
 */
using System.Runtime.InteropServices;

namespace Prilevio.Alpha {
	public enum BlendOperation : byte {
		AC_SRC_OVER = 0x00, 
	}

	public enum BlendFlags : byte {
		Zero = 0x00, 
	}

	public enum SourceConstantAlpha : byte {
		Transparent = 0x00, 
		Opaque = 0xFF, 
	}

	public enum AlphaFormat : byte {
		AC_SRC_ALPHA = 0x01, 
	}

	/// <summary>
	/// Pack = 1 with sequential layout keeps exactly four consecutive bytes in field order.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct BlendFunction {
		public byte BlendOp;		// BlendOperation
		public byte BlendFlags;		// BlendFlags
		public byte SourceConstantAlpha;	// SourceConstantAlpha
		public byte AlphaFormat;	// AlphaFormat
	}
}
