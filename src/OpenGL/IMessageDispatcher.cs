namespace Downloader.OpenGL
{
    /// <summary>
    /// Receives the events a message pump reads.
    /// </summary>
    public interface IMessageDispatcher
    {
        void DispatchQuitMessage();

        void DispatchWindowResize(int newWidth, int newHeight);

        void DispatchKeyboardPress(char key);

        void DispatchKeyboardRelease(char key);
    }
}
