/*
 * Supplies the colours a professional tool strip renderer reads: one blue for a selected menu
 * item's border and fill, and white for the menu border, drop-down background and image margin.
 */
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace SydeDex.common
{

	internal class MyColorTable : ProfessionalColorTable
	{
		/// <summary>
		/// Border and selection fill share this blue, so a hovered item reads as one flat block.
		/// </summary>
		public override Color MenuItemBorder
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return Color.FromArgb(20, 143, 204);
			}
		}

		public override Color MenuItemSelected
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return Color.FromArgb(20, 143, 204);
			}
		}

		public override Color MenuBorder
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return Color.White;
			}
		}

		public override Color ToolStripDropDownBackground
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return Color.White;
			}
		}

		/// <summary>
		/// All three margin stops are white, so the image margin shows no gradient.
		/// </summary>
		public override Color ImageMarginGradientBegin
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return Color.White;
			}
		}

		public override Color ImageMarginGradientMiddle
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return Color.White;
			}
		}

		public override Color ImageMarginGradientEnd
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return Color.White;
			}
		}
	}
}
