/*
 * Flag values for the dwStyle argument of CreateWindowEx; as a Flags enum they combine with
 * bitwise OR.
 */
using System;

namespace Downloader.OpenGL {
	/// <summary>
	/// Win32 WS_* window styles.
	/// </summary>
	[Flags]
	public enum WindowStyles : uint {
		WS_TABSTOP = 0x00010000,
		WS_GROUP = 0x00020000,
		WS_THICKFRAME = 0x00040000,
		WS_SYSMENU = 0x00080000,
		WS_DLGFRAME = 0x00400000,
		WS_BORDER = 0x00800000,
		WS_CLIPCHILDREN = 0x02000000,
		WS_CLIPSIBLINGS = 0x04000000
	}
}
