/*
 * Builds a WGL OpenGL context on a given device context and reads the driver's vendor, renderer,
 * version and extension strings from it. CreateDriver leaves the context current on the calling
 * thread; Unbind or Dispose releases it, and Dispose also deletes it.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using log4net;

namespace Downloader.OpenGL {
	public class GLGraphicDriver : IDisposable {
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private IntPtr hglrc;
		private IntPtr hDC;
		private bool disposed;

		public OpenGLData CreateDriver(IntPtr hWnd, IntPtr hDC) {
			try {
				this.hDC = hDC;
				// A pixel format must be set on the DC before a context can be created on it; the
				// one used is the closest match the system finds for the default descriptor.
				PixelFormatDescriptor pfd = PixelFormatDescriptor.DefaultFormat();
				int pf = API.ChoosePixelFormat(hDC, ref pfd);
				API.SetPixelFormat(hDC, pf, ref pfd);

				hglrc = IntPtr.Zero;
				hglrc = API.CreateContext(hDC);
				API.MakeCurrent(hDC, hglrc); // while we do not return from this function we leave the context current

				return new OpenGLData {
					Vendor = Marshal.PtrToStringAnsi(API.GetString(GLStringNames.GL_VENDOR)),
					Renderer = Marshal.PtrToStringAnsi(API.GetString(GLStringNames.GL_RENDERER)),
					Version = Marshal.PtrToStringAnsi(API.GetString(GLStringNames.GL_VERSION)),
					Extensions = Marshal.PtrToStringAnsi(API.GetString(GLStringNames.GL_EXTENSIONS))
				};
			} catch (Exception ex) {
				log.Error("Can't create GLGraphicDriver", ex);
				ActionStatus.SendException(ex);
				return null;
			}
		}

		public void Unbind() {
			API.MakeCurrent(hDC, IntPtr.Zero);
		}

		public void Dispose() {
			if (!disposed) {
				Unbind();
				API.DeleteContext(hglrc);
				disposed = true;
				GC.SuppressFinalize(this);
			}
		}
	}
}
