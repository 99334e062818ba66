using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections;

using System.Windows.Forms;
using System.Xml;

namespace PelraRa
{
	/// <summary>
	/// Summary description for PageControl.
	/// </summary>
	public class PageControl : Control
	{
		public Bitmap image, fg_image;
		public double scale=1.0;
		public int y_offset, x_offset;
		PageViewer parent;
		public bool zoom_mode;

		/// <summary>
		/// This is both the keyboard scroll step and the scrollbars' LargeChange, which
		/// recalc_scroll_bars relies on.
		/// </summary>
		int SCROLL_DELTA=24;
		public ArrayList selected_regions = new ArrayList();
		VScrollBar vsb;
		HScrollBar hsb;
		Panel corner;
		
		Color tr_color = Color.White;

		public PageControl(PageViewer p)
		{
			parent=p;

			vsb=new VScrollBar();
			vsb.Location=new Point(0,0);
			vsb.Maximum=100;
			vsb.Name="vsb";
			vsb.Size=new Size(14,304);
			vsb.ValueChanged+=new EventHandler(vsb_ValueChanged);
			Controls.Add(vsb);

			hsb=new HScrollBar();
			hsb.Location=new Point(0,0);
			hsb.Maximum=100;
			hsb.Name="hsb";
			hsb.Size=new Size(304,14);
			hsb.ValueChanged+=new EventHandler(hsb_ValueChanged);
			Controls.Add(hsb);

			corner=new Panel();
			corner.Visible=false;
			Controls.Add(corner);

			BackColor=Color.White;
			Resize+=new EventHandler(onResize);
			MouseDown+=new MouseEventHandler(onMouseDown);
			KeyDown+=new KeyEventHandler(onKeyDown);
		}

		private void vsb_ValueChanged(object sender, EventArgs e)
		{
			y_offset=vsb.Value;
			Invalidate();
		}

		private void hsb_ValueChanged(object sender, EventArgs e)
		{
			x_offset=hsb.Value;
			Invalidate();
		}

		public void setZoomMode(bool m)
		{
			zoom_mode=m;
			recalc_scale();
			recalc_scroll_bars();
			// Offsets are clamped to the new scaled size after the scrollbars are rebuilt, so the
			// Value assignments below stay in range. The outer Max keeps the offset at 0 when the
			// page is smaller than the view. Without a page there is nothing to clamp.
			if(image!=null)
			{
				x_offset=Math.Max(0,Math.Min(x_offset,(int)(image.Width*scale)-Width));
				y_offset=Math.Max(0,Math.Min(y_offset,(int)(image.Height*scale)-Height));
				hsb.Value=x_offset;
				vsb.Value=y_offset;
			}
			Invalidate();
		}

		
		private void onKeyDown(object sender, KeyEventArgs e)
		{
			// Keys reach this control when it has focus, so they are passed on to the viewer's own
			// handling.
			parent.PageViewer_KeyDown(sender,e);
		}

		
		public void SetImage(Bitmap i)
		{
			// The old bitmap is unreferenced before collecting, so its memory can be reclaimed.
			image=null;
			GC.Collect();
			image=i;
			recalc_scale();
			// Old selections refer to the previous page's regions.
			selected_regions.Clear();
			Invalidate();
		}


		public void SetForegroundImage(Bitmap i)
		{
			fg_image=null;
			GC.Collect();
			if(i!=null)
			{
				fg_image=i;
			}
			Invalidate();
		}

		public void SetForegroundTrColor(Color tr)
		{
			tr_color=tr;
		}



		private void recalc_scale()
		{
			scale=1.0;
			// Fit-to-width leaves room for the vertical scrollbar. Example: Width 614, bar 14,
			// image 1200 wide gives a scale of 0.5.
			if(!zoom_mode && image!=null && image.Width>0)
				scale=(double)(Width-vsb.Width)/image.Width;
		}
		
		
		private void recalc_scroll_bars()
		{
			if(image!=null)
			{
				// vertical scrollbar
				vsb.Left=Width-vsb.Width;
				vsb.Height=Height;
				// The highest Value a scrollbar reaches is Maximum - LargeChange + 1, so this
				// makes the last reachable offset exactly the scaled page size minus the view, or
				// 0 for a page shorter than the view. Example: scaled height 1000, Height 400,
				// step 24 gives Maximum 623 and a last Value of 600.
				vsb.Maximum=Math.Max(0,(int)(image.Height*scale)-Height)+SCROLL_DELTA-1;
				vsb.Visible=(int)(image.Height*scale)>Height;
				vsb.SmallChange=8;
				vsb.LargeChange=SCROLL_DELTA;

				// horizontal scrollbar
				hsb.Top=Height-hsb.Height;
				hsb.Width=Width;
				hsb.Maximum=Math.Max(0,(int)(image.Width*scale)-Width)+SCROLL_DELTA-1;
				hsb.Visible=(int)(image.Width*scale)>Width;
				hsb.SmallChange=8;
				hsb.LargeChange=SCROLL_DELTA;

				if(vsb.Visible && hsb.Visible)
				{
					vsb.Height=Height-hsb.Height;
					hsb.Width=Width-vsb.Width;

					corner.Left=vsb.Left;
					corner.Width=vsb.Width;
					corner.Top=hsb.Top;
					corner.Height=hsb.Height;
					
					corner.Visible=true;
				}
				else
				{
					corner.Visible=false;
				}
				
			}
			else
			{
				vsb.Visible=hsb.Visible=false;
			}
			
		}

		private void onResize(object sender, EventArgs e)
		{
			recalc_scale();
			recalc_scroll_bars();
			Invalidate();
		}
    
		private static SolidBrush select_brush = new SolidBrush(Color.FromArgb(192,255,255));

		/// <summary>
		/// Skipping the background erase avoids a white flash under the full-page draw. OnPaint
		/// clears the area itself when there is no image, and what a smaller page leaves uncovered.
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs arg)
		{
			// по умолчанию, не рисуем background
		}
		
		protected override void OnPaint(PaintEventArgs arg)
		{
			base.OnPaint (arg);
			if(image!=null)
			{
				Rectangle r1=new Rectangle(0,0,image.Width,image.Height);
				Rectangle r2=new Rectangle(-x_offset,-y_offset,(int)(image.Width*scale),(int)(image.Height*scale));
				arg.Graphics.DrawImage(image,r2,r1,GraphicsUnit.Pixel);
				// What the page leaves uncovered at the right and at the bottom is erased.
				arg.Graphics.FillRectangle(Brushes.White,r2.Right,0,Width,Height);
				arg.Graphics.FillRectangle(Brushes.White,0,r2.Bottom,Width,Height);

				if(fg_image!=null)
				{
					ImageAttributes ia=new ImageAttributes();
					// Pixels of tr_color become transparent, so the foreground overlays the page.
					ia.SetColorKey(tr_color,tr_color);
					arg.Graphics.DrawImage(fg_image, r2, r1.X, r1.Y, r1.Width, r1.Height, GraphicsUnit.Pixel, ia);
					ia.Dispose();
				}
			
				// отображаем выделенный участок
				foreach(Rectangle r in selected_regions)
				{
					// Stored regions are in image pixels, so they are scaled and shifted here like
					// the page itself.
					Rectangle r3 = new Rectangle((int)(r.X*scale),(int)(r.Y*scale),(int)(r.Width*scale),(int)(r.Height*scale));
					r3.Y-=y_offset;
					r3.X-=x_offset;
					arg.Graphics.FillRectangle(select_brush, r3);
				}
				{
					// With a highlight present, the page is drawn again with its top-left pixel
					// colour keyed out. Only the darker print then lands on top of the fill, so
					// highlighted text stays readable.
					if(selected_regions.Count>0)
					{
						// перерисовываем текст выделенных областей
						ImageAttributes ia=new ImageAttributes();
						Color tr=image.GetPixel(0,0);
						ia.SetColorKey(tr,tr);
						arg.Graphics.DrawImage(image, r2, r1.X, r1.Y, r1.Width, r1.Height, GraphicsUnit.Pixel, ia);
						ia.Dispose();

						if(fg_image!=null)
						{
							ia=new ImageAttributes();
							ia.SetColorKey(tr_color,tr_color);
							arg.Graphics.DrawImage(fg_image, r2, r1.X, r1.Y, r1.Width, r1.Height, GraphicsUnit.Pixel, ia);
							ia.Dispose();
						}
					}
				}
			}
			else
				arg.Graphics.Clear(Color.White);
		}

		/// <summary>
		/// сдвиг вниз изображения страницы газеты в окне просмотра
		/// </summary>
		public void ScrollDown()
		{
			// сдвигаем изображение на SCROLL_DELTA пикселов вниз
			// сдвиг не должен выходить за конец страницы
			if(image!=null)
			{ 
				int new_y_offset=Math.Max(0,Math.Min(y_offset+SCROLL_DELTA, (int)(image.Height*scale)-Height));
				if(y_offset!=new_y_offset)
				{
					y_offset=new_y_offset;
					vsb.Value=y_offset;
					Invalidate();
				}
			}
		}

		/// <summary>
		/// сдвиг вправо
		/// </summary>
		public void ScrollRight()
		{
			if(image!=null && zoom_mode)
			{ 
				int new_x_offset=Math.Max(0,Math.Min(x_offset+SCROLL_DELTA, (int)(image.Width*scale)-Width));
				if(x_offset!=new_x_offset)
				{
					x_offset=new_x_offset;
					hsb.Value=x_offset;
					Invalidate();
				}
			}
		}

		/// <summary>
		/// сдвиг влево
		/// </summary>
		public void ScrollLeft()
		{
			if(image!=null && zoom_mode)
			{ 
				int new_x_offset=Math.Max(x_offset-SCROLL_DELTA, 0);
				if(x_offset!=new_x_offset)
				{
					x_offset=new_x_offset;
					hsb.Value=x_offset;
					Invalidate();
				}
			}
		}

		/// <summary>
		/// Сдвиг вверх
		/// </summary>
		public void ScrollUp()
		{
			if(image!=null)
			{ 
				int new_y_offset=Math.Max(y_offset-SCROLL_DELTA, 0);
				if(y_offset!=new_y_offset)
				{
					y_offset=new_y_offset;
					vsb.Value=y_offset;
					Invalidate();
				}
			}
		}

		public void ClearSelection()
		{
			selected_regions.Clear();
			// The parent's article is reset with the highlight, so it no longer points at a
			// deselected article.
			parent.article_node=null;
			Invalidate();
		}

		private void onMouseDown(object sender, MouseEventArgs me)
		{
			if(image==null)
				return;
			// очищаем выделение области
			selected_regions.Clear();
			parent.article_node=null;

			// The page "rect" is "x y w h". Its width is the unit that region rects are measured
			// in, and it falls back to 1 when the attribute does not have four parts.
			string val=parent.page_node.Attributes["rect"].Value;
			string[] sr=val.Split(' ');
			int region_source_width=1;
			if(sr.Length==4)
				region_source_width=Int32.Parse(sr[2]);


			// This maps region units to unscrolled control pixels at the scale the page is drawn
			// at (recalc_scale); in zoom mode the scale is 1.
			double k_scale= image.Width*scale/region_source_width;
			if(parent.doc.xml!=null)
			foreach(XmlNode articles_group in parent.doc.xml.DocumentElement.ChildNodes)
			{				
				if(articles_group.Name!="articles")
					continue;
				// для каждой статьи
				foreach(XmlNode node in articles_group.ChildNodes)
				{
					// node - элемент
					if(node.Name=="article")
					{
						// The first pass only decides whether this article was hit. The second
						// pass below collects all of its regions on this page.
						bool found=false;
						foreach(XmlNode reg_child in node.ChildNodes)
						{
							if(reg_child.Name!="regions")
								continue;
							foreach(XmlNode reg_node in reg_child.ChildNodes)
							{
								if(reg_node.Name!="region")
									continue;
								if(reg_node.Attributes["page"].Value!=parent.page_node.Attributes["number"].Value)
									continue;

								val=reg_node.Attributes["rect"].Value;
								string[] sc=val.Split(' ');
								if(sc.Length==4)
								{
									Rectangle r = new Rectangle(0,0,0,0);
									// A rect that fails to parse stays empty, and an empty
									// rectangle contains no point.
									try 
									{
										r = new Rectangle(Int32.Parse(sc[0]),	Int32.Parse(sc[1]), Int32.Parse(sc[2]), Int32.Parse(sc[3]));
									} 
									catch
									{
									}

								    Rectangle r2 = new Rectangle((int)(r.X*k_scale),
										                   (int)(r.Y*k_scale),
										                   (int)(r.Width*k_scale),
										                   (int)(r.Height*k_scale));

									// The click is in control coordinates, so the scroll offsets
									// are added to compare in page space.
									if(r2.Contains(me.X+x_offset, me.Y+y_offset))
									{
										parent.article_node = node;
										found=true;
										break;
									}
								}
							}
							if(found)
								break;
						}
						if(!found)
							continue;

						// отображаем (выделяем) заголовки
						foreach(XmlNode reg_child in node.ChildNodes)
						{
							if(reg_child.Name!="regions")
								continue;
							foreach(XmlNode reg_node in reg_child.ChildNodes)
							{
								if(reg_node.Name!="region")
									continue;
								if(reg_node.Attributes["page"].Value!=parent.page_node.Attributes["number"].Value)
									continue;

								val=reg_node.Attributes["rect"].Value;
								string[] sc=val.Split(' ');
								if(sc.Length==4)
								{
									// As in the first pass, a rect that fails to parse stays empty.
									Rectangle r = new Rectangle(0,0,0,0);
									try
									{
										r = new Rectangle(Int32.Parse(sc[0]),
														Int32.Parse(sc[1]),
														Int32.Parse(sc[2]),
														Int32.Parse(sc[3]));
									}
									catch
									{
									}

									// Selections are kept in image pixels, and OnPaint applies the
									// current scale. This lets them survive zoom and resize.
									double k_img_scale = (double)(image.Width)/region_source_width;
								    Rectangle r2 = new Rectangle((int)(r.X*k_img_scale),
										                   (int)(r.Y*k_img_scale),
										                   (int)(r.Width*k_img_scale),
										                   (int)(r.Height*k_img_scale));
									selected_regions.Add(r2);

								}
							}
							
						}
						
					}
				}
			}
			
			Invalidate();
			parent.ShowArticlePanel();
		}
	}
}
