/*
 * Dispatcher whose handlers all do nothing; Win32MessagePump uses it by default, so quit, resize
 * and key events are dropped.
 */
namespace Downloader.OpenGL
{
    public class DefaultMessageDispatcher : IMessageDispatcher
    {
        public void DispatchQuitMessage()
        {
        }

        public void DispatchWindowResize(int newWidth, int newHeight)
        {
        }

        public void DispatchKeyboardPress(char key)
        {
        }

        public void DispatchKeyboardRelease(char key)
        {
        }
    }
}
