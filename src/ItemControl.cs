/*
 * Draws one fixed-height list row: an optional icon at the left, two text lines beside it, a dark
 * double rule along the bottom and, while selected, a right-aligned strip of action icons with a
 * frame around the one at action_index. select() switches the background colour, and GetActionRect
 * gives painting and callers the same icon positions.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Resources;
using System.Windows.Forms;
using PelraRa;

namespace PelraRa
{
	public class ItemControl: Control
	{
		public static int HEIGHT = 44;
		static Color ITEM_SELECT_COLOR = Color.LightGray;
		static Color ITEM_COLOR = Color.Snow;

		public string line1;
		public string line2;
		public string file;
		public Message message;
		public Bitmap image;
		public int action_index;
		public bool selected;
		public int[] actions = new int[0];

		public ItemControl()
		{
			BackColor = Color.Snow;
			Resize += new EventHandler( onResize );
		}

		protected override void OnPaint(PaintEventArgs arg) 
		{
			base.OnPaint( arg );

			arg.Graphics.DrawLine( Pens.White, 0, 0, Width, 0 );
			
			if( image != null )
			{
				ImageAttributes ia = new ImageAttributes();
				// The top-left pixel's colour becomes transparent, hiding the icon's background.
				Color c = image.GetPixel(0,0);
				ia.SetColorKey( c, c );
				Rectangle r = new Rectangle( 0, 0, image.Width, image.Height );
				// With HEIGHT 44 the offset is (44-32)/2-1 = 5, placing the icon at (1, 5).
				r.Offset( 1, (HEIGHT - 32) / 2 - 1 );
				arg.Graphics.DrawImage( image, r, 0, 0, r.Width, r.Height, GraphicsUnit.Pixel, ia );
				ia.Dispose();
			}

			Font f = this.Font;
			// Only a font created here is disposed afterwards, never the control's own Font.
			if( file != null && !file.EndsWith("r") )
				f = new Font( this.Font.Name, this.Font.Size, FontStyle.Bold );

			SolidBrush brush = new SolidBrush( ForeColor );
			arg.Graphics.DrawString( line1, f, 
				brush, 33+1, 2 );
			arg.Graphics.DrawString( line2, f, 
				brush, 33+1, 17+1 );
			brush.Dispose();
			if( f != this.Font )
				f.Dispose();

			arg.Graphics.DrawLine( Pens.Black, 0, Height - 2, Width, Height - 2 );
			arg.Graphics.DrawLine( Pens.Gray, 0, Height - 1, Width, Height - 1 );

			if( selected )
			{
				for( int i=0; i<actions.Length; i++ )
				{
					Rectangle r = GetActionRect( i );

					arg.Graphics.DrawImage( AlvaLin.reader.ilActions.Images[ actions[i] ], r.X, r.Y );
					if( i == action_index )
					{
						r.Inflate( 2, 2 );
						arg.Graphics.DrawRectangle( Pens.Black, r );
					}
				}
			}
		}

		private void onResize(object sender, System.EventArgs e)
		{
		} 

		public void select( bool select )
		{
			selected = select;
			BackColor = selected ? ITEM_SELECT_COLOR : ITEM_COLOR;
		}

		public Rectangle GetActionRect( int i )
		{
			// Icons are 20 pixels apart from the right edge and 22 above the bottom: with 3
			// actions and Width 240, i=0 gives x=180 and i=2 gives x=220.
			return new Rectangle( Width - 20 * (actions.Length - i), Height - 16 - 6, 16, 16 );
		}
	}
}
