/*
 * Creates a hidden Win32 window whose device context lets GLGraphicDriver build an OpenGL context
 * and read its driver strings. The constructor registers the window class, GetOpenGLData creates
 * the window and passes its handle and DC to the driver, and Dispose releases the driver, the
 * window and the class in that order. Errors are logged and reported through ActionStatus rather
 * than thrown.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using log4net;

namespace Downloader.OpenGL {
	public class ContextWindow : IDisposable {
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public delegate IntPtr WndProc(IntPtr hWnd, WindowsMessages msg, IntPtr wParam, IntPtr lParam);

		/// <summary>
		/// RegisterClass, CreateWindowEx and UnregisterClass must all use this same name.
		/// </summary>
		private static readonly string WndClassName = "__WinOpenGL__WNDCLASS";

		/// <summary>
		/// Keeps the registered window procedure alive while native code can call it.
		/// </summary>
		private static readonly WndProc wndProc = MessageHandler;

		private IntPtr hInstance;
		private bool disposed;
		private GLGraphicDriver glGraphicDriver;
		private IntPtr hWnd;

		/// <summary>
		/// Takes ownership of the driver, which Dispose also disposes.
		/// </summary>
		public ContextWindow(GLGraphicDriver glGraphicDriver) {
			try {
				this.glGraphicDriver = glGraphicDriver;
				this.hInstance = Process.GetCurrentProcess().Handle;

				WNDCLASS wind_class = new WNDCLASS();
				// OwnDC gives the window a private device context that stays valid after GetDC,
				// which the driver keeps for its pixel format and context.
				wind_class.style = ClassStyles.HorizontalRedraw | ClassStyles.OwnDC | ClassStyles.VerticalRedraw;
				wind_class.lpfnWndProc = wndProc;
				wind_class.cbClsExtra = 0;
				wind_class.cbWndExtra = 0;
				wind_class.hInstance = hInstance;
				wind_class.hCursor = API.LoadCursor(IntPtr.Zero, 32512);
				wind_class.lpszClassName = WndClassName;
				API.RegisterClass(ref wind_class);
			} catch (Exception ex) {
				log.Error("Can't create Open GL context window", ex);
				ActionStatus.SendException(ex);
			}
		}

		public OpenGLData GetOpenGLData() {
			try {
				WindowStyles dwStyle = WindowStyles.WS_CLIPSIBLINGS
				                       /* required for using with OpenGL */
				                       | WindowStyles.WS_CLIPCHILDREN
				                       | WindowStyles.WS_BORDER
				                       | WindowStyles.WS_DLGFRAME
				                       | WindowStyles.WS_SYSMENU
				                       | WindowStyles.WS_THICKFRAME
				                       | WindowStyles.WS_GROUP
				                       | WindowStyles.WS_TABSTOP;

				// Without WS_VISIBLE the 100x100 window at (800,100) is never shown; it exists
				// only to supply a device context.
				this.hWnd = API.CreateWindowEx(
					0,
					WndClassName,
					string.Empty,
					dwStyle,
					800, 100, 100, 100,
					IntPtr.Zero,
					IntPtr.Zero,
					hInstance,
					IntPtr.Zero
				);

				IntPtr hDC = API.GetDC(hWnd);

				return glGraphicDriver.CreateDriver(hWnd, hDC);
			} catch (Exception ex) {
				log.Error("Can't get Open GL data", ex);
				ActionStatus.SendException(ex);
				// Null here, or a null from the driver, means no OpenGL data could be read.
				return null;
			}
		}

		/// <summary>
		/// A close request posts WM_QUIT with exit code 0, which ends Win32MessagePump's loop;
		/// every message, close included, still goes to DefWindowProc.
		/// </summary>
		private static IntPtr MessageHandler(IntPtr hWnd, WindowsMessages msg, IntPtr wParam, IntPtr lParam) {
			if (msg == WindowsMessages.CLOSE) {
				API.PostQuitMessage(0);
			}

			return API.DefWindowProc(hWnd, msg, wParam, lParam);
		}

		/// <summary>
		/// The driver goes first so the GL context is released while its window still exists, and
		/// the class is unregistered only after its window is destroyed; the flag makes repeat
		/// calls no-ops.
		/// </summary>
		public void Dispose() {
			if (!disposed) {
				glGraphicDriver.Dispose();
				API.DestroyWindow(hWnd);
				API.UnregisterClass(WndClassName, hInstance);
				disposed = true;
				GC.SuppressFinalize(this);
			}
		}
	}
}
