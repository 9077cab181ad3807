namespace Downloader.OpenGL {
	/// <summary>
	/// Win32 WM_* message identifiers.
	/// </summary>
	public enum WindowsMessages : uint {
		CLOSE = 0x0010,
		QUIT = 0x0012
	}
}
