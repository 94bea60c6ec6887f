using System.Windows.Forms;
using System.Drawing;

//panel that refreshes background correctly

namespace MelmeRen
{
  /// <summary>
  /// A panel that draws nothing itself. WS_EX_TRANSPARENT and the empty paint handlers let the
  /// controls beneath show through.
  /// </summary>
  public class TransparentPanel : Panel
  {
    public TransparentPanel()
      : base()
    {
    }

    /// <summary>
    /// Repaints the parent's area under the panel, because the panel does not paint its own
    /// background.
    /// </summary>
    protected void InvalidateEx()
    {
      if (Parent == null)
        return;
      Rectangle rc = new Rectangle(this.Location, this.Size);
      Parent.Invalidate(rc, true);
    }

    protected override CreateParams CreateParams
    {
      get
      {
        CreateParams cp = base.CreateParams;
        cp.ExStyle |= 0x20; // Turn on WS_EX_TRANSPARENT
        return cp;
      }
    }
    protected override void OnPaintBackground(PaintEventArgs pevent)
    {
      // Set no-op.
    }
    protected override void OnPaint(PaintEventArgs e)
    {
      return; //Do nothing
    }
  }
}
