using System;
using System.Drawing;
using System.Windows.Forms;

namespace PelraRa
{
	/// <summary>
	/// A one-line label that raises Click when it is tapped.
	/// </summary>
	public class ClickableLabel : Control
	{
		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			e.Graphics.DrawString(Text, Font, new SolidBrush(ForeColor), 0, 0);
		}

		protected override void OnTextChanged(EventArgs e)
		{
			base.OnTextChanged(e);
			Invalidate();
		}
	}
}
