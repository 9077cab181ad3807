/*
 * Runs a blocking Win32 message loop on the calling thread and tells its dispatcher when the loop
 * ends.
 */
using System;

namespace Downloader.OpenGL
{
	public class Win32MessagePump : IMessagePump
	{
		IMessageDispatcher dispatcher;

		public Win32MessagePump(IMessageDispatcher dispatcher)
		{
			this.dispatcher = dispatcher;
		}

		public IMessageDispatcher Dispatcher
		{
			get
			{
				return this.dispatcher;
			}
		}

		public Win32MessagePump() : this(new DefaultMessageDispatcher())
		{
		}

		public void PumpMessages()
		{
			MSG msg = new MSG();
			bool quit_msg_received = false;

			while (!quit_msg_received)
			{
				// GetMessage returns 0 for WM_QUIT and -1 on error; the unchecked cast keeps both
				// values, so either one ends the loop.
				sbyte status = unchecked((sbyte)API.GetMessage(out msg, IntPtr.Zero, 0, 0));

				if (status == 0 || status == -1 || msg.message == WindowsMessages.QUIT)
				{
					Dispatcher.DispatchQuitMessage();
					quit_msg_received = true;
				}

				API.TranslateMessage(ref msg);
				API.DispatchMessage(ref msg);
			}
		}
	}
}
