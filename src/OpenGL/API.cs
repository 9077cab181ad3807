/*
 * Declares the native calls that let a caller register a window class, create a window and get its
 * device context, choose and set a pixel format, create a rendering context and make it current,
 * and then read OpenGL strings with glGetString. The message functions serve that window's
 * procedure and message loop. For calls marked SetLastError, the Win32 error can be read
 * afterwards through Marshal.GetLastWin32Error.
 */
using System;
using System.Runtime.InteropServices;

namespace Downloader.OpenGL {
	/// <summary>
	/// P/Invoke declarations for user32, gdi32 and opengl32. The user32 calls use the Unicode entry points.
	/// </summary>
	public static class API {
		[DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern IntPtr LoadCursor(IntPtr hInstance, int lpCursorName);

		[DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern ushort RegisterClass(ref WNDCLASS lpWndClass);

		[DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern bool UnregisterClass(string lpClassName, IntPtr hInstance);

		[DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern IntPtr CreateWindowEx(uint dwExStyle, string lpClassName, string lpWindowName,
			WindowStyles dwStyle, int x, int y, int nWidth, int nHeight,
			IntPtr hWndParent, IntPtr hMenu, IntPtr hInstance, IntPtr lpParam);

		[DllImport("user32.dll", SetLastError = true)]
		public static extern bool DestroyWindow(IntPtr hWnd);

		[DllImport("user32.dll")]
		public static extern IntPtr GetDC(IntPtr hWnd);

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		public static extern IntPtr DefWindowProc(IntPtr hWnd, WindowsMessages msg, IntPtr wParam, IntPtr lParam);

		[DllImport("user32.dll")]
		public static extern void PostQuitMessage(int nExitCode);

		/// <summary>
		/// Returns 0 for WM_QUIT, -1 on error and non-zero otherwise.
		/// </summary>
		[DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern int GetMessage(out MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

		[DllImport("user32.dll")]
		public static extern bool TranslateMessage(ref MSG lpMsg);

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		public static extern IntPtr DispatchMessage(ref MSG lpMsg);

		[DllImport("gdi32.dll", SetLastError = true)]
		public static extern int ChoosePixelFormat(IntPtr hdc, ref PixelFormatDescriptor ppfd);

		/// <summary>
		/// Takes the index that ChoosePixelFormat returned; Windows lets a window's pixel format be
		/// set only once.
		/// </summary>
		[DllImport("gdi32.dll", SetLastError = true)]
		public static extern bool SetPixelFormat(IntPtr hdc, int format, ref PixelFormatDescriptor ppfd);

		/// <summary>
		/// Needs a device context whose pixel format has already been set.
		/// </summary>
		[DllImport("opengl32.dll", EntryPoint = "wglCreateContext", SetLastError = true)]
		public static extern IntPtr CreateContext(IntPtr hdc);

		/// <summary>
		/// Passing zero as hglrc leaves no context current on the calling thread.
		/// </summary>
		[DllImport("opengl32.dll", EntryPoint = "wglMakeCurrent", SetLastError = true)]
		public static extern bool MakeCurrent(IntPtr hdc, IntPtr hglrc);

		[DllImport("opengl32.dll", EntryPoint = "wglDeleteContext", SetLastError = true)]
		public static extern bool DeleteContext(IntPtr hglrc);

		/// <summary>
		/// Returns a pointer to a static ANSI string, or zero when no context is current.
		/// </summary>
		[DllImport("opengl32.dll", EntryPoint = "glGetString")]
		public static extern IntPtr GetString(GLStringNames name);
	}
}
