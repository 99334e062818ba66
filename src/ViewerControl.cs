using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace PelraRa
{
	/// <summary>
	/// Shows marked-up text word-wrapped to its width, with images above it, and scrolls with the
	/// VScrollBar it is given, a line at a time. The markup is "b" for bold, "a" for a link and
	/// "hr" for a rule, each written in angle brackets, and new lines. A tap on the i-th link
	/// raises onAnchor(i).
	/// </summary>
	public class ViewerControl : Control
	{
		public delegate void AnchorEvent(int i);
		public event AnchorEvent onAnchor;

		/// <summary>
		/// The line shown at the top, where reading goes on; the scroll bar moves it.
		/// </summary>
		public int READ_LINE = 0;
		/// <summary>
		/// Pixels left free around the text and between the images.
		/// </summary>
		public int MARGIN = 8;

		VScrollBar sb;
		string text = "";
		ArrayList images = new ArrayList();
		ArrayList pieces = new ArrayList();
		ArrayList rows = new ArrayList();
		int visible_rows = 1;

		class ImageItem
		{
			public Bitmap bitmap;
			public int width;
			public Align align;
			public Rectangle region;
		}

		/// <summary>
		/// A word, a rule or an image at its place in the whole text.
		/// </summary>
		class Piece
		{
			public Rectangle rect;
			public string text;
			public bool bold;
			public int link = -1;
			public bool rule;
			public ImageItem image;
		}

		public ViewerControl(VScrollBar sb)
		{
			this.sb = sb;
			sb.ValueChanged += new EventHandler(sb_ValueChanged);
			Resize += new EventHandler(onResize);
		}

		public void set_text(string t)
		{
			text = t;
			layout();
			Invalidate();
		}

		public void clear()
		{
			text = "";
			images.Clear();
			READ_LINE = 0;
			layout();
			Invalidate();
		}

		/// <summary>
		/// Adds the region of the bitmap, shown at the given width. Centred images stand on their
		/// own; right-aligned ones let the text flow at their left.
		/// </summary>
		public void AddImage(Bitmap bitmap, int width, Align align, Rectangle region)
		{
			ImageItem im = new ImageItem();
			im.bitmap = bitmap;
			im.width = width;
			im.align = align;
			im.region = region;
			images.Add(im);
			layout();
			Invalidate();
		}

		private void onResize(object sender, EventArgs e)
		{
			layout();
			Invalidate();
		}

		private void sb_ValueChanged(object sender, EventArgs e)
		{
			READ_LINE = sb.Value;
			Invalidate();
		}

		private Font BoldFont()
		{
			return new Font(Font.Name, Font.Size, FontStyle.Bold);
		}

		private Font LinkFont()
		{
			return new Font(Font.Name, Font.Size, FontStyle.Underline);
		}

		static string[] tags = new string[] { "<b>", "</b>", "<a>", "</a>", "<hr>" };

		private string TagAt(int i)
		{
			foreach(string tag in tags)
				if(String.CompareOrdinal(text, i, tag, 0, tag.Length) == 0)
					return tag;
			return null;
		}

		private void layout()
		{
			pieces.Clear();
			rows.Clear();
			Bitmap tmp = new Bitmap(1, 1);
			Graphics g = Graphics.FromImage(tmp);
			Font bold_font = BoldFont();
			Font link_font = LinkFont();
			int line_height = (int)g.MeasureString("Ag", bold_font).Height + 1;
			int space = (int)(g.MeasureString("a a", Font).Width - g.MeasureString("aa", Font).Width);
			int width = Width - 2 * MARGIN;
			int y = MARGIN;
			int float_bottom = 0, float_width = 0;

			foreach(ImageItem im in images)
			{
				Piece p = new Piece();
				p.image = im;
				int h = im.region.Width > 0 ? im.region.Height * im.width / im.region.Width : 0;
				if(im.align == Align.Right)
				{
					int top = Math.Max(y, float_bottom);
					p.rect = new Rectangle(Width - MARGIN - im.width, top, im.width, h);
					float_bottom = top + h + MARGIN;
					float_width = Math.Max(float_width, im.width + MARGIN);
				}
				else
				{
					y = Math.Max(y, float_bottom);
					int x = im.align == Align.Center ? MARGIN + (width - im.width) / 2 : MARGIN;
					p.rect = new Rectangle(x, y, im.width, h);
					rows.Add(y);
					y += h + MARGIN;
				}
				pieces.Add(p);
			}

			rows.Add(y);
			int cx = MARGIN, link = -1, links = 0;
			bool bold = false;
			int i = 0;
			while(i < text.Length)
			{
				string tag = TagAt(i);
				char c = text[i];
				if(tag != null)
				{
					i += tag.Length;
					if(tag == "<b>") bold = true;
					else if(tag == "</b>") bold = false;
					else if(tag == "<a>") link = links++;
					else if(tag == "</a>") link = -1;
					else
					{
						if(cx > MARGIN)
						{
							y += line_height;
							rows.Add(y);
						}
						Piece p = new Piece();
						p.rule = true;
						p.rect = new Rectangle(MARGIN, y + line_height / 2, width, 1);
						pieces.Add(p);
						y += line_height;
						rows.Add(y);
						cx = MARGIN;
					}
				}
				else if(c == '\n')
				{
					i++;
					y += line_height;
					rows.Add(y);
					cx = MARGIN;
				}
				else if(c == ' ' || c == '\r' || c == '\t')
				{
					i++;
					if(c != '\r' && cx > MARGIN)
						cx += space;
				}
				else
				{
					int start = i;
					while(i < text.Length && " \r\n\t".IndexOf(text[i]) < 0 && TagAt(i) == null)
						i++;
					Piece p = new Piece();
					p.text = text.Substring(start, i - start);
					p.bold = bold;
					p.link = link;
					int w = (int)g.MeasureString(p.text, bold ? bold_font : (link >= 0 ? link_font : Font)).Width;
					int line_width = y < float_bottom ? width - float_width : width;
					if(cx > MARGIN && cx + w > MARGIN + line_width)
					{
						y += line_height;
						rows.Add(y);
						cx = MARGIN;
					}
					p.rect = new Rectangle(cx, y, w, line_height);
					pieces.Add(p);
					cx += w;
				}
			}
			while(y + line_height < float_bottom)
			{
				y += line_height;
				rows.Add(y);
			}
			g.Dispose();
			tmp.Dispose();

			visible_rows = Math.Max(1, Height / line_height);
			sb.Minimum = 0;
			sb.Maximum = Math.Max(0, rows.Count - 1);
			sb.LargeChange = visible_rows;
			sb.SmallChange = 1;
			READ_LINE = Math.Max(0, Math.Min(READ_LINE, rows.Count - visible_rows));
			sb.Value = READ_LINE;
		}

		/// <summary>
		/// Pixels the text is scrolled up by: the top of the READ_LINE line.
		/// </summary>
		private int Offset()
		{
			if(READ_LINE < rows.Count)
				return (int)rows[READ_LINE] - MARGIN;
			return 0;
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			int offset = Offset();
			Font bold_font = BoldFont();
			Font link_font = LinkFont();
			Brush text_brush = new SolidBrush(ForeColor);
			Brush link_brush = new SolidBrush(Color.Blue);
			foreach(Piece p in pieces)
			{
				Rectangle r = p.rect;
				r.Offset(0, -offset);
				if(r.Bottom < 0 || r.Top > Height)
					continue;
				if(p.image != null)
					e.Graphics.DrawImage(p.image.bitmap, r, p.image.region, GraphicsUnit.Pixel);
				else if(p.rule)
					e.Graphics.DrawLine(new Pen(Color.Gray), r.Left, r.Top, r.Right, r.Top);
				else if(p.link >= 0)
					e.Graphics.DrawString(p.text, p.bold ? bold_font : link_font, link_brush, r.X, r.Y);
				else
					e.Graphics.DrawString(p.text, p.bold ? bold_font : Font, text_brush, r.X, r.Y);
			}
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			Focus();
			int offset = Offset();
			foreach(Piece p in pieces)
				if(p.link >= 0 && p.rect.Contains(e.X, e.Y + offset))
				{
					if(onAnchor != null)
						onAnchor(p.link);
					return;
				}
		}

		protected override bool IsInputKey(Keys keyData)
		{
			if(keyData == Keys.Up || keyData == Keys.Down)
				return true;
			return base.IsInputKey(keyData);
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
			int line = READ_LINE;
			if(e.KeyCode == Keys.Down)
				line++;
			else if(e.KeyCode == Keys.Up)
				line--;
			else if(e.KeyCode == Keys.Next)
				line += visible_rows;
			else if(e.KeyCode == Keys.Prior)
				line -= visible_rows;
			else
				return;
			sb.Value = Math.Max(0, Math.Min(line, Math.Max(0, rows.Count - visible_rows)));
		}
	}
}
