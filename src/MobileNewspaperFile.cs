/*
 * Reads an issue package stored as a zip archive. Open scans it for the layout.xml entry and keeps
 * the parsed layout and the archive path. The other methods either read that layout or reopen the
 * archive to pull out further entries. Page queries walk the page elements under the layout's
 * pages elements. getResource returns an entry as UTF-8 text, and getBitmap decodes an image
 * entry, rewriting some PNG chunk bytes on the way. getResource and getBitmap need a successful
 * Open first, and Close forgets the path, the layout and the cached page count.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Xml;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using System.Globalization;

namespace PelraRa
{
	public class MobileNewspaperFile
	{
		/// <summary>
		/// States of the byte walker in getBitmap: the 8-byte signature, then each chunk's length,
		/// type, data and CRC in turn; DONE copies everything left untouched.
		/// </summary>
		enum S {HEADER, PNG_HEADER, DONE, PNG_CHUNK_LENGTH, PNG_CHUNK_TYPE, PNG_CHUNK_DATA, PNG_CHUNK_CRC};
		private string filename;
		public XmlDocument xml;
		private int n_pages = 0;

		public MobileNewspaperFile()
		{

		}

		public bool isOpen()
		{
			// True once Open has read the archive without an exception, even if the archive held
			// no layout.
			return filename != null;
		}

		public bool Open(string filename)
		{
			return this.Open(filename, true);
		}

		public bool Open(string filename, bool waiting_cursor)
		{
			// Also decides whether a failure is shown in a message box; otherwise it shows only as
			// the false result.
			if (waiting_cursor)
				Cursor.Current = Cursors.WaitCursor;

			// Nothing of an issue opened before stays: neither its layout nor its page count.
			this.xml = null;
			this.n_pages = 0;

            ZipInputStream
                s = null;

			try
			{
                s = new ZipInputStream(File.OpenRead(filename));

                ZipEntry
                    theEntry;

				while ((theEntry = s.GetNextEntry()) != null)
				{
					if (theEntry.Name == "layout.xml")
					{
						this.xml = new XmlDocument();
						// With no resolver, external entities or DTDs named in the layout are not
						// fetched.
						this.xml.XmlResolver = null;
							
						MemoryStream
							ms = new MemoryStream();

						int
							size = 2048;

						byte[]
							data = new byte[size];

						while (true)
						{
							size = s.Read(data, 0, data.Length);

							if (size > 0)
								ms.Write(data, 0, size);
							else
								break;
						}

						ms.Seek(0, System.IO.SeekOrigin.Begin);
						this.xml.Load(ms);
						ms.Close();
						break;
					}
				}

				s.Close();

				// The path is kept only after the scan ended without an exception; getResource and
				// getBitmap reopen the archive from it.
				this.filename = filename;
			}

			catch (System.Exception ex)
			{
				if (s != null)
					s.Close();
				if (waiting_cursor)
					Cursor.Current = Cursors.Default;
				if (waiting_cursor)
					MessageBox.Show("Error on open file:" + ex.Message);
				return false;
			}

			if (waiting_cursor)
				Cursor.Current = Cursors.Default;

			return this.xml != null;
		}

		public bool Close()
		{
			this.filename = null;
			this.xml = null;
			this.n_pages = 0;
			
			return true;
		}

		public string getIssueId()
		{
			try
			{
				string
					cid = this.xml.DocumentElement.Attributes["CID"].Value,
					version = this.xml.DocumentElement.Attributes["version"].Value,
					date = this.xml.DocumentElement.Attributes["date"].Value;

				DateTime dt = DateTime.ParseExact(date, "dd/MM/yyyy", CultureInfo.InvariantCulture);

				// The id is CID, the date as yyyyMMdd, six zeros, the version padded to four
				// digits, then 1001, so version 7 ends the id in 00071001. The date attribute must
				// be in dd/MM/yyyy form, and any missing attribute or parse failure shows a
				// message and returns an empty string.
				return String.Format("{0}{1}000000{2:0000}1001", cid, dt.ToString("yyyyMMdd"), int.Parse(version));
			}
			catch (System.Exception ex)
			{
				MessageBox.Show(ex.Message);
				return "";
			}
		}

		public int getNumberOfPages()
		{
			// The count is cached once it is above zero, until the next Open or Close. A layout
			// with no pages is counted again on every call.
			if (this.n_pages > 0)
				return this.n_pages;

			this.n_pages = 0;

			if (this.xml != null)
				foreach (XmlNode node in this.xml.DocumentElement.ChildNodes)
					if (node.Name == "pages")
						foreach (XmlNode node1 in node.ChildNodes)
							if (node1.Name == "page")
								this.n_pages++;

			return this.n_pages;
		}

		/// <summary>
		/// Counts zero-based across every pages element in document order, with i dropping by one
		/// per page, so i = 2 returns the third page. Returns null if i is out of range or no
		/// layout is loaded.
		/// </summary>
		public XmlNode getPageNode(int i)
		{
			if (this.xml != null)
				foreach (XmlNode node in this.xml.DocumentElement.ChildNodes)
					if (node.Name == "pages")
						foreach (XmlNode node1 in node.ChildNodes)
							if (node1.Name == "page")
							{
								if (i-- == 0)
								{
									return node1;
								}
							}

			return null;
		}

		public string getLanguage()
		{
			string
				lang = "en";

			try
			{
				// A missing attribute or an unloaded layout throws here, and the exception is
				// swallowed so en stays.
				lang = this.xml.DocumentElement.Attributes["language"].Value;
			}
			catch (Exception)
			{
			}
			
			return lang;
		}

		public string getResource(string file)
		{
			return this.getResource(file, true);
		}
        
		public string getResource(string file, bool wait_cursor)
		{
			if (wait_cursor)
				Cursor.Current = Cursors.WaitCursor;

			GC.Collect();

			string
				xml_text = "";

            ZipInputStream
                s = new ZipInputStream(File.OpenRead(this.filename));

            ZipEntry
                theEntry;

			// The scan does not stop at a match, so with duplicate names the last entry's text is
			// returned; when no name matches, the result is empty.
			while ((theEntry = s.GetNextEntry()) != null)
				if (theEntry.Name == file)
				{
					MemoryStream
						ms = new MemoryStream();

					int
						size = 1024;

					byte[]
						data = new byte[size];

					while (true)
					{
						size = s.Read(data, 0, data.Length);

						if (size > 0)
							ms.Write(data, 0, size);
						else
							break;
					}

					ms.Seek(0, System.IO.SeekOrigin.Begin);

					byte[]
						buffer = ms.ToArray();

					ms.Close();
					ms = null;

					xml_text = Encoding.UTF8.GetString(buffer, 0, buffer.Length);
				}

			s.Close();
			s = null;

			GC.Collect();

			if (wait_cursor)
				Cursor.Current = Cursors.Default;

			return xml_text;
		}

		public Bitmap getBitmap(string file)
		{
			Color
				ic = Color.Empty;

			return getBitmap(file, ref ic);
		}

		/// <summary>
		/// bg_color gets the RGB of the first palette entry when the entry is a PNG with a PLTE
		/// chunk, and otherwise keeps its value. Returns null when nothing matches or when reading
		/// or decoding throws.
		/// </summary>
		public Bitmap getBitmap(string file, ref Color bg_color)
		{
			Cursor.Current = Cursors.WaitCursor;
			GC.Collect();

			Bitmap
				bm = null;

			string
				dir = Path.GetDirectoryName(file),
				nm = Path.GetFileName(file);

			ZipInputStream
				z = new ZipInputStream(File.OpenRead(this.filename));
			ZipEntry theEntry;

			try 
			{
				while ((theEntry = z.GetNextEntry()) != null)
				{
					string
						dir1 = Path.GetDirectoryName(theEntry.Name),
						nm1 = Path.GetFileName(theEntry.Name);

					if (dir1 == dir && nm1 == nm)
					{
						MemoryStream 
							ms = new MemoryStream();

						int
							size = 1024;

						byte[]
							data = new byte[size];

						S
							s = S.HEADER;

						int
							i,
							n = 0,
							length = 0;

						string
							chunk_type = "",
							signature = "";

						while (true)
						{
							size = z.Read(data, 0, data.Length);

							if (size > 0)
							{
								for(i = 0; i < size; i++)
								{
									byte
										b = data[i];

									switch (s)
									{
										case S.HEADER:

											// A first byte other than 137 means the entry is not a
											// PNG, and all its bytes are copied unchanged.
											if (b != 137)
												s = S.DONE;
											else
												s = S.PNG_HEADER;

											break;

										case S.PNG_HEADER:

											// Signature bytes 1 to 3 must spell PNG, and chunk
											// parsing starts after the eighth byte. Otherwise the
											// walker stays in this state and copies the rest
											// unchanged.
											if (n < 3)
												signature += (char)b;

											if (++n == 7 && signature == "PNG")
											{
												s = S.PNG_CHUNK_LENGTH;
												length = n = 0;
											}
																								
											break;

										case S.PNG_CHUNK_LENGTH:

											// The four length bytes come most significant first.
											length <<= 8;
											length |= b;

											if (++n == 4)
											{
												chunk_type = "";
												n = 0;
												s = S.PNG_CHUNK_TYPE;
											}
												
											break;

										case S.PNG_CHUNK_TYPE:

											chunk_type += (char)b;

											if (++n == 4)
											{
												n = 0;
												s = S.PNG_CHUNK_DATA;
											}
											break;

										case S.PNG_CHUNK_DATA:

											if (chunk_type == "PLTE")
											{
												switch(n)
												{
													case 0: bg_color = Color.FromArgb(b, bg_color.G, bg_color.B); break;
													case 1: bg_color = Color.FromArgb(bg_color.R, b, bg_color.B); break;
													case 2: bg_color = Color.FromArgb(bg_color.R, bg_color.G, b); break;
												}
											}
											
												
											// Each tRNS byte is set to 255 in the buffer before
											// the buffer is written to the stream, so the bitmap
											// is decoded from an all-255 tRNS chunk.
											if (chunk_type == "tRNS")
												data[i] = 255;

											if (++n == length)
											{
												n = 0;
												s = S.PNG_CHUNK_CRC;
											}
											break;

										case S.PNG_CHUNK_CRC:

											if (++n == 4)
											{
												n = 0;
												s = S.PNG_CHUNK_LENGTH;
											}
												
											break;
									}
								}

								ms.Write(data, 0, size);
							}
							else
								break;
						}

						ms.Seek(0, System.IO.SeekOrigin.Begin);
						bm = new Bitmap(ms);

						ms.Close();
						ms = null;

						break;
					}
				}

			}
			catch (Exception)
			{
				bm = null;
			}

			z.Close();
			z = null;
			
			GC.Collect();

			Cursor.Current = Cursors.Default;

			return bm;
		}

	}
}
