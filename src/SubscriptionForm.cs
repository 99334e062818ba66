/*
 * Edits a service's subscriptions: on load it posts a get-titles XML request, fills the shared
 * titles list and a sorted country list, and selecting a country rebuilds a scrollable list of
 * labels and picture boxes. Clicking a row opens an in-form dialog panel whose OK copies the
 * checkboxes into that TitleEntry. Apply, or closing the form, posts only the entries whose state
 * differs from the server's, then marks them as saved. The titles list, current_item and the
 * subscribed versus subscribed_original pair are the state these handlers share.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Net;
using System.Xml;
using System.Collections;

namespace PelraRa
{
	public class SubscriptionForm : Form
	{
		private ComboBox cbCountry;
		private VScrollBar sb;
		private Panel pMain;
		private Panel pMainScroll;
		private MainMenu mainMenu;
		private MenuItem menuClose;
		private Label lCountry;
		private MenuItem menuUpdate;
		private Panel pDialog;
		public CheckBox cbAutomatic;
		private CheckBox cbLatest;
		private Button bOK;
		private Button bCancel;
		private Label lTitle;
		private Panel pDialogInside;

		private Service service;

		protected override void Dispose( bool disposing )
		{
			base.Dispose (disposing);
		}

		public SubscriptionForm( Service s )
		{
			service = s;
			InitializeComponent();
		}

		private void InitializeComponent()
		{
            this.cbCountry = new System.Windows.Forms.ComboBox();
            this.sb = new System.Windows.Forms.VScrollBar();
            this.pMain = new System.Windows.Forms.Panel();
            this.pMainScroll = new System.Windows.Forms.Panel();
            this.mainMenu = new System.Windows.Forms.MainMenu();
            this.menuUpdate = new System.Windows.Forms.MenuItem();
            this.menuClose = new System.Windows.Forms.MenuItem();
            this.lCountry = new System.Windows.Forms.Label();
            this.pDialog = new System.Windows.Forms.Panel();
            this.pDialogInside = new System.Windows.Forms.Panel();
            this.bCancel = new System.Windows.Forms.Button();
            this.bOK = new System.Windows.Forms.Button();
            this.lTitle = new System.Windows.Forms.Label();
            this.cbLatest = new System.Windows.Forms.CheckBox();
            this.cbAutomatic = new System.Windows.Forms.CheckBox();
            this.pMain.SuspendLayout();
            this.pDialog.SuspendLayout();
            this.pDialogInside.SuspendLayout();
            this.SuspendLayout();
            // 
            // cbCountry
            // 
            this.cbCountry.Location = new System.Drawing.Point(85, 24);
            this.cbCountry.Name = "cbCountry";
            this.cbCountry.Size = new System.Drawing.Size(192, 23);
            this.cbCountry.TabIndex = 4;
            this.cbCountry.SelectedIndexChanged += new System.EventHandler(this.cbCountry_SelectedIndexChanged);
            // 
            // sb
            // 
            this.sb.Location = new System.Drawing.Point(312, 48);
            this.sb.Maximum = 91;
            this.sb.Name = "sb";
            this.sb.Size = new System.Drawing.Size(13, 384);
            this.sb.TabIndex = 3;
            this.sb.ValueChanged += new System.EventHandler(this.sb_ValueChanged);
            // 
            // pMain
            // 
            this.pMain.BackColor = System.Drawing.Color.White;
            this.pMain.Controls.Add(this.pMainScroll);
            this.pMain.Location = new System.Drawing.Point(0, 56);
            this.pMain.Name = "pMain";
            this.pMain.Size = new System.Drawing.Size(256, 184);
            // 
            // pMainScroll
            // 
            this.pMainScroll.Location = new System.Drawing.Point(16, 16);
            this.pMainScroll.Name = "pMainScroll";
            this.pMainScroll.Size = new System.Drawing.Size(80, 64);
            // 
            // mainMenu
            // 
            this.mainMenu.MenuItems.Add(this.menuUpdate);
            this.mainMenu.MenuItems.Add(this.menuClose);
            // 
            // menuUpdate
            // 
            this.menuUpdate.Text = "Apply";
            this.menuUpdate.Click += new System.EventHandler(this.menuUpdate_Click);
            // 
            // menuClose
            // 
            this.menuClose.Text = "Cancel";
            this.menuClose.Click += new System.EventHandler(this.menuClose_Click);
            // 
            // lCountry
            // 
            this.lCountry.ForeColor = System.Drawing.SystemColors.ControlLightLight;
            this.lCountry.Location = new System.Drawing.Point(8, 24);
            this.lCountry.Name = "lCountry";
            this.lCountry.Size = new System.Drawing.Size(72, 23);
            this.lCountry.Text = "Country:";
            // 
            // pDialog
            // 
            this.pDialog.BackColor = System.Drawing.Color.DarkGray;
            this.pDialog.Controls.Add(this.pDialogInside);
            this.pDialog.Location = new System.Drawing.Point(8, 248);
            this.pDialog.Name = "pDialog";
            this.pDialog.Size = new System.Drawing.Size(230, 165);
            this.pDialog.Visible = false;
            // 
            // pDialogInside
            // 
            this.pDialogInside.BackColor = System.Drawing.Color.White;
            this.pDialogInside.Controls.Add(this.bCancel);
            this.pDialogInside.Controls.Add(this.bOK);
            this.pDialogInside.Controls.Add(this.lTitle);
            this.pDialogInside.Controls.Add(this.cbLatest);
            this.pDialogInside.Controls.Add(this.cbAutomatic);
            this.pDialogInside.Location = new System.Drawing.Point(8, 8);
            this.pDialogInside.Name = "pDialogInside";
            this.pDialogInside.Size = new System.Drawing.Size(214, 149);
            // 
            // bCancel
            // 
            this.bCancel.Location = new System.Drawing.Point(111, 119);
            this.bCancel.Name = "bCancel";
            this.bCancel.Size = new System.Drawing.Size(72, 23);
            this.bCancel.TabIndex = 0;
            this.bCancel.Text = "Cancel";
            this.bCancel.Click += new System.EventHandler(this.bCancel_Click);
            // 
            // bOK
            // 
            this.bOK.Location = new System.Drawing.Point(31, 119);
            this.bOK.Name = "bOK";
            this.bOK.Size = new System.Drawing.Size(72, 23);
            this.bOK.TabIndex = 1;
            this.bOK.Text = "OK";
            this.bOK.Click += new System.EventHandler(this.bOK_Click);
            // 
            // lTitle
            // 
            this.lTitle.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Bold);
            this.lTitle.Location = new System.Drawing.Point(16, 16);
            this.lTitle.Name = "lTitle";
            this.lTitle.Size = new System.Drawing.Size(181, 53);
            this.lTitle.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // cbLatest
            // 
            this.cbLatest.Location = new System.Drawing.Point(5, 95);
            this.cbLatest.Name = "cbLatest";
            this.cbLatest.Size = new System.Drawing.Size(189, 20);
            this.cbLatest.TabIndex = 3;
            this.cbLatest.Text = "Send latest issue";
            // 
            // cbAutomatic
            // 
            this.cbAutomatic.Location = new System.Drawing.Point(5, 72);
            this.cbAutomatic.Name = "cbAutomatic";
            this.cbAutomatic.Size = new System.Drawing.Size(188, 20);
            this.cbAutomatic.TabIndex = 4;
            this.cbAutomatic.Text = "Automatic delivery";
            // 
            // SubscriptionForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
            this.ClientSize = new System.Drawing.Size(338, 706);
            this.Controls.Add(this.pDialog);
            this.Controls.Add(this.lCountry);
            this.Controls.Add(this.pMain);
            this.Controls.Add(this.sb);
            this.Controls.Add(this.cbCountry);
            this.Menu = this.mainMenu;
            this.Name = "SubscriptionForm";
            this.Text = "SubscriptionForm";
            this.Closed += new System.EventHandler(this.SubscriptionForm_Closed);
            this.Resize += new System.EventHandler(this.SubscriptionForm_Resize);
            this.Closing += new System.ComponentModel.CancelEventHandler(this.SubscriptionForm_Closing);
            this.Load += new System.EventHandler(this.SubscriptionForm_Load);
            this.pMain.ResumeLayout(false);
            this.pDialog.ResumeLayout(false);
            this.pDialogInside.ResumeLayout(false);
            this.ResumeLayout(false);

		}

		private void SubscriptionForm_Load( object sender, System.EventArgs e )
		{
			this.Text = service.Name;
			// Lays the controls out before the list is requested, so the list is built inside the
			// final panel sizes.
			SubscriptionForm_Resize(this, e);
			RequestTheList();
		}

		private void sb_ValueChanged(object sender, System.EventArgs e)
		{
			// Scrolling moves the inner panel up inside the clipping pMain rather than moving each
			// row.
			pMainScroll.Top = - sb.Value;
		}


		private void SubscriptionForm_Resize(object sender, System.EventArgs e)
		{
			lCountry.Top = 2;

			cbCountry.Top = 0;
			cbCountry.Width = this.Width - cbCountry.Left;

			pMain.Left = 0;
			pMain.Top = cbCountry.Height + 1;
			pMain.Width = this.Width - sb.Width;
			pMain.Height = this.Height - pMain.Top;

			pMainScroll.Left = 0;
			pMainScroll.Top = 0;
			pMainScroll.Width = pMain.Width;
			// Each title adds two children, so the list height is half the child count times
			// ITEM_HEIGHT, plus the same 4 pixels as in BuildCheckedList.
			pMainScroll.Height = pMainScroll.Controls.Count / 2 * ITEM_HEIGHT + 4;

			sb.Left = this.Width - sb.Width;
			sb.Top = pMain.Top;
			sb.Height = pMain.Height;
			sb.Minimum = 0;
			sb.Maximum = pMainScroll.Height;
			// Resizing resets the scroll position to the top, matching pMainScroll.Top = 0 above.
			sb.Value = 0;
			sb.LargeChange = pMain.Height;

			pDialog.Width = pDialogInside.Width + 4;
			pDialog.Height = pDialogInside.Height + 4;
			pDialog.Left = (this.Width - pDialog.Width) / 2;
			pDialog.Top = (this.Height - pDialog.Height) / 2;
			pDialogInside.Left = 2;
			pDialogInside.Top = 2;

		}

		private void RequestTheList()
		{
			HttpWebRequest request = null;
			WebResponse response = null;

			System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

			try
			{
				XmlDocument doc = new XmlDocument();
				doc.LoadXml( "<nd version='1.0'>\r\n\t<client-info>\r\n\t\t<software>AlvaLin Mobile</software>\r\n\t\t<version>" + Options.getVersion() + "</version>\r\n\t\t<client-type>Mobile</client-type>\r\n\t</client-info>\r\n\t<request type='get-titles' id='0'>\r\n\t\t<subscribed-only>0</subscribed-only>\r\n\t</request>\r\n</nd>\r\n" );
				XmlNode root = doc.DocumentElement;
				// XmlDocument drops the whitespace between elements by default, so index 0 is
				// client-info and index 1 is the request element.
				XmlNode request_node = root.ChildNodes[1];

				XmlElement authenticationNode = doc.CreateElement( "authentication" );
				request_node.AppendChild( authenticationNode );
				XmlElement element = doc.CreateElement( "client-number" );
				element.InnerText = Options.GetClientNumber();
				authenticationNode.AppendChild( element );
				element = doc.CreateElement( "activation-number" );
				element.InnerText = service.ActivationNumber;
				authenticationNode.AppendChild( element );

				request = (HttpWebRequest) HttpWebRequest.Create( Options.service_url );
				
				request.UserAgent = "AlvaLin Mobile";
				request.ContentType = "text/xml;charset=\"utf-8\"";
				request.Accept = "text/xml";
				request.Method = "POST";
				request.AllowAutoRedirect = true;
				request.AllowWriteStreamBuffering = true;
				Stream requestStream = request.GetRequestStream();
				doc.Save( requestStream );
				requestStream.Close();
				
				response = request.GetResponse();
				requestStream = response.GetResponseStream();

				XmlDocument respDoc = new XmlDocument();
				// No resolver, so the response's external references are not fetched.
				respDoc.XmlResolver = null;
				respDoc.Load( requestStream );
				response.Close();

				titles.Clear();
				ArrayList aCountries = new ArrayList();

				foreach( XmlNode node in respDoc.DocumentElement.ChildNodes )
				{
					switch( node.Name )
					{
						case "error-code":
							// Error codes can arrive at the root or inside response, and both go
							// to the same handler; a non-numeric code makes int.Parse throw into
							// the catch below.
							Helper.processRegistrationErrorCode( int.Parse( node.InnerText ) );
							break;
						case "response":
							foreach( XmlNode responseNode in node.ChildNodes )
							{
								switch( responseNode.Name )
								{
									case "error-code":
										Helper.processRegistrationErrorCode( int.Parse( responseNode.InnerText ) );
										break;
									case "newspaper":
										TitleEntry te = new TitleEntry();
										// Only the value "1" counts as subscribed, and both fields
										// start equal so the entry is unmodified; a missing
										// attribute throws and closes the form through the catch.
										te.subscribed = te.subscribed_original = responseNode.Attributes["subscribed"].Value.Equals("1");
										te.CID = responseNode.Attributes["cid"].Value;
										te.title = responseNode.Attributes["title"].Value;
										te.country = responseNode.Attributes["country"].Value;
										te.ordered = false;

										titles.Add( te );
										if( ! aCountries.Contains( te.country ) )
											aCountries.Add( te.country );
										break;
								}
							}
							break;
					}
				}

				requestStream.Close();

				// titles sort by title through TitleEntry.CompareTo, and the countries are added
				// to the combo in their sorted order so indices i match.
				titles.Sort();
				aCountries.Sort();
				cbCountry.Items.Clear();				
				foreach( string c in aCountries )
				{
					cbCountry.Items.Add( c );
				}

				{
					// Setting SelectedIndex fires cbCountry_SelectedIndexChanged, which builds the
					// list; a saved country that is absent from the response selects nothing.
					if( Options.my_country != null )
					{
						for( int i=0; i<aCountries.Count; i++ )
							if( ((string)aCountries[i]).Equals( Options.my_country ) )
							{
								cbCountry.SelectedIndex = i;
								break;
							}
					}
					else
						if( aCountries.Count > 0 )
							cbCountry.SelectedIndex = 0;
				}
				

			}
			catch( Exception e )
			{
				System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
				if( response != null )
					response.Close();
				MessageBox.Show( "Error: " + e.Message );
				// A failed load shows the message and closes the form.
				Close();
			}

			System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
		}

		private void RequestChanges()
		{
			HttpWebRequest request = null;
			WebResponse response = null;

			int subscribed_new = 0, unsubscribed = 0, ordered = 0;
			System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

			try
			{
			
				XmlDocument doc = new XmlDocument();
				doc.LoadXml( "<nd version='1.0'>\r\n\t<client-info>\r\n\t\t<software>AlvaLin Mobile</software>\r\n\t\t<version>" + Options.getVersion() + "</version>\r\n\t\t<client-type>Mobile</client-type>\r\n\t</client-info>\r\n\t<request type='change-subscription' id='0'/>\r\n</nd>\r\n" );
				XmlNode root = doc.DocumentElement;
				XmlNode request_node = root.ChildNodes[1];

				XmlElement authenticationNode = doc.CreateElement( "authentication" );
				request_node.AppendChild( authenticationNode );
				XmlElement element = doc.CreateElement( "client-number" );
				element.InnerText = Options.GetClientNumber();
				authenticationNode.AppendChild( element );
				element = doc.CreateElement( "activation-number" );
				element.InnerText = service.ActivationNumber;
				authenticationNode.AppendChild( element );

				// Only entries that differ from the server state or have an issue ordered produce
				// a newspaper element.
				foreach( TitleEntry te in titles )
				{
					if( te.subscribed != te.subscribed_original || te.ordered )
					{
						element = doc.CreateElement( "newspaper" );
						XmlAttribute attr = doc.CreateAttribute( "cid" );
						attr.Value = te.CID;
						element.Attributes.Append( attr );

						if( te.subscribed != te.subscribed_original )
						{
							attr = doc.CreateAttribute( "action" );
							// The action attribute appears only when subscription was toggled;
							// e.g. an entry switched on without ordering gets action="subscribe"
							// and send-latest-issue="0" and counts one in subscribed_new.
							attr.Value = te.subscribed ? "subscribe" : "unsubscribe";
							element.Attributes.Append( attr );

							if( te.subscribed )
								subscribed_new ++;
							else
								unsubscribed ++;
						}

						if( te.ordered || te.subscribed != te.subscribed_original )
						{
							attr = doc.CreateAttribute( "send-latest-issue" );
							attr.Value = te.ordered ? "1" : "0";
							element.Attributes.Append( attr );
							
							request_node.AppendChild( element );
							
							if( te.ordered )
								ordered ++;
						}
					}
				}

				request = (HttpWebRequest) HttpWebRequest.Create( Options.service_url );
				
				request.UserAgent = "AlvaLin Mobile";
				request.ContentType = "text/xml;charset=\"utf-8\"";
				request.Accept = "text/xml";
				request.Method = "POST";
				request.AllowAutoRedirect = true;
				request.AllowWriteStreamBuffering = true;
				Stream requestStream = request.GetRequestStream();
				doc.Save( requestStream );
				requestStream.Close();
				
				response = request.GetResponse();
				requestStream = response.GetResponseStream();

				XmlDocument respDoc = new XmlDocument();
				respDoc.XmlResolver = null;
				respDoc.Load( requestStream );
				response.Close();

				foreach( XmlNode node in respDoc.DocumentElement.ChildNodes )
				{
					switch( node.Name )
					{
						case "error-code":
							Helper.processRegistrationErrorCode( int.Parse( node.InnerText ) );
							break;
						case "response":
							foreach( XmlNode responseNode in node.ChildNodes )
							{
								switch( responseNode.Name )
								{
									case "error-code":
										Helper.processRegistrationErrorCode( int.Parse( responseNode.InnerText ) );
										break;
								}
							}
							break;
					}
				}

				requestStream.Close();

				// Reached only when nothing above threw, so the current state becomes the new
				// baseline and every row loses its modified highlight.
				foreach( TitleEntry te in titles )
				{
					te.subscribed_original = te.subscribed;
					te.ordered = false;
					
					te.update();
				}

				string sMessage = "";
				if( subscribed_new > 0 )
					sMessage += subscribed_new.ToString() + " new title" + (subscribed_new > 1 ? "s" : "") + " subscribed.\n\r";
				if( unsubscribed > 0 )
					sMessage += unsubscribed.ToString() + " subscription" + (unsubscribed > 1 ? "s" : "") + " canceled.\n\r";
				if( ordered > 0 )
					sMessage += ordered.ToString() + " latest issues requested." + "\n\r";

				// Callers send only when some entry is changed, and each changed entry raises at
				// least one counter, so the message is not empty.
				MessageBox.Show( sMessage );

				// Set once issues were ordered; a later send without orders, or an error, leaves
				// it set.
				if( ordered > 0 )
					need_update = true;
			}
			catch( Exception e )
			{
				System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
				if( response != null )
					response.Close();
				// Unlike a failed load, a failed send keeps the form open with the edits still
				// pending.
				MessageBox.Show( "Error: " + e.Message );
			}

			System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
		}

		/// <summary>
		/// Row pitch shared by BuildCheckedList, pb_OnClick and the resize height calculation.
		/// </summary>
		static private int ITEM_HEIGHT = 16;
		
		private void BuildCheckedList()
		{
			pMainScroll.Controls.Clear();
			string countryS = cbCountry.Text;
			int n = 0;

			foreach( TitleEntry te in titles )
			{
				// An empty combo text shows every title; hidden entries lose their controls so
				// update() skips them.
				if( countryS.Length > 0 && countryS != te.country )
				{
					te.cb = null;
					te.pb = null;
					continue;
				}

				te.cb = new ClickableLabel();
				te.cb.Text = te.title;
				te.cb.Left = 20;
				te.cb.Width = this.Width - te.cb.Left;
				te.cb.Height = ITEM_HEIGHT;
				// Rows start at n * 16 + 1; pb_OnClick relies on this to recover n by division.
				te.cb.Top = n * ITEM_HEIGHT + 1;
				// Label and picture box share one click handler, so either opens the same entry.
				te.cb.Click += new EventHandler( this.pb_OnClick );
				pMainScroll.Controls.Add( te.cb );
				
				te.pb = new PictureBox();
				te.pb.Left = 2;
				te.pb.Width = 16;
				te.pb.Height = 16;
				te.pb.Top = n * ITEM_HEIGHT + 1;
				te.pb.Click += new EventHandler( this.pb_OnClick );
				pMainScroll.Controls.Add( te.pb );

				te.update();
				
				n ++;
			}

			pMainScroll.Height = n * ITEM_HEIGHT + 4;
			sb.Minimum = 0;
			sb.Maximum = pMainScroll.Height;
			sb.LargeChange = pMain.Height;
			sb.Value = 0;
			pMainScroll.Top = 0;
		}

		private void pb_OnClick( object sender, EventArgs e )
		{
			// Ignores clicks while the dialog is open, so current_item cannot change underneath
			// it.
			if( pDialog.Visible )
				return;

			Control c = (Control) sender;
			// Top = n * 16 + 1 divides back to n; e.g. the third row has Top 33 and gives i = 2,
			// then the loop walks the same country filter to the i-th shown entry.
			int i = c.Top / ITEM_HEIGHT;
			string countryS = cbCountry.Text;

			foreach( TitleEntry te in titles )
			{
				if( countryS.Length > 0 && countryS != te.country )
					continue;

				if( i == 0 )
				{
					cbAutomatic.Checked = te.subscribed;
					cbLatest.Checked = te.ordered;
					lTitle.Text = te.title;
					current_item = te;

					// The combo is locked while the dialog is open because a rebuild would replace
					// the rows the dialog refers to.
					cbCountry.Enabled = false;
					pDialog.Visible = true;

					break;					
				}
				else
					i --;
			}
		}

		public bool need_update;
		private ArrayList titles = new ArrayList();
		private TitleEntry current_item;

		private void cbCountry_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			BuildCheckedList();
			// The chosen country is remembered and flushed to Options when the form closes.
			Options.my_country = cbCountry.Text;
		}

		private void SubscriptionForm_Closed(object sender, System.EventArgs e)
		{
			Options.flush();
		}

		private void menuClose_Click(object sender, System.EventArgs e)
		{
			foreach( TitleEntry te in titles )
			{
				// Reverting before Close leaves no differences, so the Closing handler sends
				// nothing.
				te.subscribed = te.subscribed_original;
				te.ordered = false;
			}
			Close();
		}

		private void menuUpdate_Click(object sender, System.EventArgs e)
		{
			int changes = 0;
			foreach( TitleEntry te in titles )
			{
				if( te.subscribed != te.subscribed_original || te.ordered )
					changes ++;
			}

			if( changes == 0 )
			{
				MessageBox.Show( "No change in the subscription list has been made." );
				return;
			}

			RequestChanges();
		}

		private void bOK_Click(object sender, System.EventArgs e)
		{
			if( current_item != null )
			{
				current_item.subscribed = this.cbAutomatic.Checked;
				current_item.ordered = this.cbLatest.Checked;

				// Recolours the row and icon to reflect the new state.
				current_item.update();

				pDialog.Visible = false;
				cbCountry.Enabled = true;
			}
		}

		private void bCancel_Click(object sender, System.EventArgs e)
		{
			pDialog.Visible = false;
			cbCountry.Enabled = true;
		}

		private void SubscriptionForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			int changes = 0;
			foreach( TitleEntry te in titles )
			{
				if( te.subscribed != te.subscribed_original || te.ordered )
					changes ++;
			}

			if( changes > 0 )
				RequestChanges();

			e.Cancel = false;
		}
	}


	/// <summary>
	/// One title's subscription state; subscribed_original holds the server's value as last loaded
	/// or sent, and its cb and pb controls exist only while the title is shown.
	/// </summary>
	public class TitleEntry: System.IComparable
	{
		public bool subscribed;
		public bool subscribed_original;
		public bool ordered;
		public string title;
		public string CID;
		public string country;

		public PictureBox pb;
		public Control cb;
	
		public int CompareTo(object obj)
		{
			if( obj is TitleEntry )
			{
				TitleEntry te1 = (TitleEntry)obj;
				return title.CompareTo( te1.title );
			}
			// Any object that is not a TitleEntry sorts after this one.
			return -1;
		}

		public void update()
		{
			bool modified = subscribed != subscribed_original || ordered;

			if( cb != null )
			{
				// Entries that differ from the server state or have an issue ordered are
				// highlighted.
				cb.BackColor = modified ? Color.LightGray : Color.White;
			}
			if( pb != null )
			{
				// Image 1 marks a title that is subscribed or has an issue ordered, image 0 any
				// other.
				pb.Image = AlvaLin.reader.ilSubscription.Images[ subscribed | ordered ? 1 : 0 ];
			}
		}
	}
}
