/*
 * Plain pair of integer coordinates with a constructor setting both.
 */
namespace Downloader.OpenGL
{
    public struct POINT
    {
        public int X;
        public int Y;

        public POINT(int x, int y)
        {
            this.X = x;
            this.Y = y;
        }
    }
}
