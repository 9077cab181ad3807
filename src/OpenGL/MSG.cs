using System;
using System.Runtime.InteropServices;

namespace Downloader.OpenGL {
	/// <summary>
	/// Win32 MSG, field order as in the native struct.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct MSG {
		public IntPtr hwnd;
		public WindowsMessages message;
		public IntPtr wParam;
		public IntPtr lParam;
		public uint time;
		public POINT pt;
	}
}
