using System;

namespace Downloader.OpenGL {
	/// <summary>
	/// Win32 CS_* window class styles.
	/// </summary>
	[Flags]
	public enum ClassStyles : uint {
		VerticalRedraw = 0x0001,   // CS_VREDRAW
		HorizontalRedraw = 0x0002, // CS_HREDRAW
		OwnDC = 0x0020             // CS_OWNDC
	}
}
