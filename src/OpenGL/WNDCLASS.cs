/*
 * Carries a window class to RegisterClass, with the window procedure as a managed delegate and the
 * menu and class names marshalled as wide-string pointers.
 */
using System;
using System.Runtime.InteropServices;

namespace Downloader.OpenGL {
	/// <summary>
	/// Win32 WNDCLASSW, field order as in the native struct.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public struct WNDCLASS {
		public ClassStyles style;
		public ContextWindow.WndProc lpfnWndProc;
		public int cbClsExtra;
		public int cbWndExtra;
		public IntPtr hInstance;
		public IntPtr hIcon;
		public IntPtr hCursor;
		public IntPtr hbrBackground;
		[MarshalAs(UnmanagedType.LPWStr)]
		public string lpszMenuName;
		[MarshalAs(UnmanagedType.LPWStr)]
		public string lpszClassName;
	}
}
