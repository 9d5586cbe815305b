// Stand-in for the OpenGL window, a renderer that this project does not rebuild. It keeps what
// the screen last pushed to it and counts the frames it was asked to show; it draws nothing.
namespace Knight
{
	public class GLWindow
	{
		public colorchar[,] buffer = new colorchar[31, 96];
		public int frames_shown = 0;

		public void UpdateBuffer(int row, int col, colorchar ch)
		{
			buffer[row, col] = ch;
		}

		public void Update()
		{
			frames_shown++;
		}
	}
}
