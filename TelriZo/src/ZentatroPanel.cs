using System.Windows.Forms;

namespace TelriZo
{
    /// <summary>
    /// Panel painted through a back buffer, so its owner-drawn text does not flicker.
    /// </summary>
    public class ZentatroPanel : Panel
    {
        public ZentatroPanel()
        {
            DoubleBuffered = true;
        }
    }
}
