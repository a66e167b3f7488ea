namespace daltavel
{
    /// <summary>
    /// A TableLayoutPanel that paints double-buffered, so its border does not flicker.
    /// </summary>
    public class DoubleBufferedLayoutPanel : System.Windows.Forms.TableLayoutPanel
    {
        public DoubleBufferedLayoutPanel()
        {
            DoubleBuffered = true;
        }
    }
}
