/*
 * Describes the pixel format passed to ChoosePixelFormat and SetPixelFormat. DefaultFormat fills
 * in the size, version, flags, and colour and depth bits, and leaves every other field zero.
 */
using System.Runtime.InteropServices;

namespace Downloader.OpenGL {
	/// <summary>
	/// Win32 PIXELFORMATDESCRIPTOR, field order as in the native struct (40 bytes).
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct PixelFormatDescriptor {
		private const uint PFD_DOUBLEBUFFER = 0x00000001;
		private const uint PFD_DRAW_TO_WINDOW = 0x00000004;
		private const uint PFD_SUPPORT_OPENGL = 0x00000020;
		private const byte PFD_TYPE_RGBA = 0;
		private const byte PFD_MAIN_PLANE = 0;

		/// <summary>
		/// Must hold the marshalled size of the struct, which DefaultFormat computes with
		/// Marshal.SizeOf rather than hard-coding.
		/// </summary>
		public ushort nSize;
		public ushort nVersion;
		public uint dwFlags;
		public byte iPixelType;
		public byte cColorBits;
		public byte cRedBits;
		public byte cRedShift;
		public byte cGreenBits;
		public byte cGreenShift;
		public byte cBlueBits;
		public byte cBlueShift;
		public byte cAlphaBits;
		public byte cAlphaShift;
		public byte cAccumBits;
		public byte cAccumRedBits;
		public byte cAccumGreenBits;
		public byte cAccumBlueBits;
		public byte cAccumAlphaBits;
		public byte cDepthBits;
		public byte cStencilBits;
		public byte cAuxBuffers;
		public byte iLayerType;
		public byte bReserved;
		public uint dwLayerMask;
		public uint dwVisibleMask;
		public uint dwDamageMask;

		/// <summary>
		/// Double-buffered RGBA window format, 32-bit colour and 24-bit depth.
		/// </summary>
		public static PixelFormatDescriptor DefaultFormat() {
			PixelFormatDescriptor pfd = new PixelFormatDescriptor();
			pfd.nSize = (ushort)Marshal.SizeOf(typeof(PixelFormatDescriptor));
			pfd.nVersion = 1;
			// The three flags are ORed into one mask: draw to a window, support OpenGL and use
			// double buffering.
			pfd.dwFlags = PFD_DOUBLEBUFFER | PFD_DRAW_TO_WINDOW | PFD_SUPPORT_OPENGL;
			pfd.iPixelType = PFD_TYPE_RGBA;
			pfd.cColorBits = 32;
			// Fields left at zero, such as alpha, stencil and accumulation bits, request none of
			// those buffers, and ChoosePixelFormat returns its closest match to the request.
			pfd.cDepthBits = 24;
			pfd.iLayerType = PFD_MAIN_PLANE;
			return pfd;
		}
	}
}
