/*
 * Changes how a professional tool strip is drawn: arrows and item text turn white on selected
 * items and dim gray otherwise, and checked items get a hand-drawn tick.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace SydeDex.common
{

	public class MyRenderer : ToolStripProfessionalRenderer
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
		{
			ToolStripMenuItem toolStripMenuItem = e.Item as ToolStripMenuItem;
			e.ArrowColor = Color.DimGray;
			if (toolStripMenuItem != null && toolStripMenuItem.Selected)
			{
				e.ArrowColor = Color.White;
			}
			base.OnRenderArrow(e);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
		{
			e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
			Rectangle rect = new Rectangle(e.ImageRectangle.Location, e.ImageRectangle.Size);
			// Shrinks 4 px per side horizontally and 6 px vertically, so a 16x16 box at the origin
			// becomes (4,6,8,4), giving tick points (4,8), (6,10) and (12,6).
			rect.Inflate(-4, -6);
			// There is no base call here, so the default check glyph is not drawn and only this
			// tick appears.
			e.Graphics.DrawLines(Pens.Black, new Point[]
			{
				new Point(rect.Left, rect.Bottom - rect.Height / 2),
				new Point(rect.Left + rect.Width / 3, rect.Bottom),
				new Point(rect.Right, rect.Top)
			});
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
		{
			Color textColor = e.Item.Selected ? Color.White : Color.DimGray;
			e.TextColor = textColor;
			base.OnRenderItemText(e);
		}
	}
}
