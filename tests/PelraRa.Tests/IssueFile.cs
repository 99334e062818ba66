using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;

namespace PelraRa.Tests
{
	/// <summary>
	/// Writes a small issue (.npf): layout.xml with two pages of two sections and an article on
	/// each, the page images, a short and narrow page image (pages/wide.png, 300 x 40) for other
	/// layouts, and the second article's text as an entry of its own.
	/// </summary>
	public class IssueFile
	{
		public const string Layout =
			"<issue CID='{0}' version='3' date='{1}' language='en' title='{2}'>" +
			"<pages>" +
			"<page number='1' name='Front' section='News' rect='0 0 1000 1400' background='pages/1.png' foreground=''/>" +
			"<page number='2' name='Back' section='Sport' rect='0 0 1000 1400' background='pages/2.png' foreground=''/>" +
			"</pages><articles>" +
			"<article title='Rivers rise' subtitle='After the rain' subsection='' byline='By A. Writer' dateline='' copyright=''>" +
			"<regions><region page='1' rect='100 100 400 300' guid='g-rivers' role='Text'/>" +
			"<region page='1' rect='100 500 800 400' guid='g-rivers-2' role='Image'/></regions>" +
			"<annotation>Water everywhere</annotation><text>The {3} rivers rose overnight.</text></article>" +
			"<article title='Cup final' subtitle='' subsection='' byline='' dateline='' copyright=''>" +
			"<regions><region page='2' rect='0 0 1000 700' guid='g-cup' role='Text'/></regions>" +
			"<file>texts/cup.txt</file></article>" +
			"</articles></issue>";

		/// <summary>
		/// date is dd/MM/yyyy; word goes into the first article's text, for searches.
		/// </summary>
		public static void Make(string path, string cid, string date, string title, string word)
		{
			Make(path, Layout, cid, date, title, word);
		}

		/// <summary>
		/// As Make, with a layout of its own.
		/// </summary>
		public static void Make(string path, string layout, string cid, string date, string title, string word)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			ZipOutputStream zip = new ZipOutputStream(File.Create(path));
			Add(zip, "layout.xml", Encoding.UTF8.GetBytes(String.Format(layout, cid, date, title, word)));
			Add(zip, "pages/1.png", Page(Color.LightYellow, 500, 700));
			Add(zip, "pages/2.png", Page(Color.LightBlue, 500, 700));
			Add(zip, "pages/wide.png", Page(Color.LightGreen, 300, 40));
			Add(zip, "texts/cup.txt", Encoding.UTF8.GetBytes("The home team won the cup."));
			zip.Close();
		}

		static void Add(ZipOutputStream zip, string name, byte[] data)
		{
			zip.PutNextEntry(new ZipEntry(name));
			zip.Write(data, 0, data.Length);
			zip.CloseEntry();
		}

		static byte[] Page(Color c, int width, int height)
		{
			Bitmap b = new Bitmap(width, height);
			Graphics g = Graphics.FromImage(b);
			g.Clear(c);
			g.FillRectangle(Brushes.Black, width / 10, height * 5 / 14, width * 4 / 5, height * 2 / 7);
			g.Dispose();
			MemoryStream ms = new MemoryStream();
			b.Save(ms, ImageFormat.Png);
			return ms.ToArray();
		}
	}
}
