/*
 * Authorizes or deauthorizes a news service with the server at Options.service_url and keeps
 * Options.services in step. The load handler shapes the form for the mode that index selects. The
 * OK handler builds a request with CreateRequest, adds fields with AddElement and posts it with
 * SendRequest. On a usable reply it changes the services list and saves all settings with
 * Options.flush. Any exception along that path is shown in a message box, and the form stays open
 * for another try.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;
using System.Windows.Forms;

namespace PelraRa
{
	/// <summary>
	/// With index -1 it authorizes a new service: the user gives logon, password and computer
	/// name, and the service the reply names is added to Options.services. With the index of a
	/// service it deauthorizes that service and removes it. Both are saved at once.
	/// </summary>
	public class AuthorizationForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.MenuItem menuOK;
		private System.Windows.Forms.MenuItem menuCancel;
		private System.Windows.Forms.Label lService;
		private System.Windows.Forms.Label lLogon;
		private System.Windows.Forms.TextBox tbLogon;
		private System.Windows.Forms.Label lPassword;
		private System.Windows.Forms.TextBox tbPassword;
		private System.Windows.Forms.Label lComputer;
		private System.Windows.Forms.TextBox tbComputer;

		/// <summary>
		/// Either -1 for a new service or a position in Options.services. The load and OK handlers
		/// both read this same position, so the list must not shift while the form is open.
		/// </summary>
		int index;

		public AuthorizationForm(int index)
		{
			this.index = index;
			InitializeComponent();
		}

		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.menuOK = new System.Windows.Forms.MenuItem();
			this.menuCancel = new System.Windows.Forms.MenuItem();
			this.lService = new System.Windows.Forms.Label();
			this.lLogon = new System.Windows.Forms.Label();
			this.tbLogon = new System.Windows.Forms.TextBox();
			this.lPassword = new System.Windows.Forms.Label();
			this.tbPassword = new System.Windows.Forms.TextBox();
			this.lComputer = new System.Windows.Forms.Label();
			this.tbComputer = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			//
			// mainMenu1
			//
			this.mainMenu1.MenuItems.Add(this.menuOK);
			this.mainMenu1.MenuItems.Add(this.menuCancel);
			//
			// menuOK
			//
			this.menuOK.Text = "Authorize";
			this.menuOK.Click += new System.EventHandler(this.menuOK_Click);
			//
			// menuCancel
			//
			this.menuCancel.Text = "Cancel";
			this.menuCancel.Click += new System.EventHandler(this.menuCancel_Click);
			//
			// lService
			//
			this.lService.Location = new System.Drawing.Point(8, 8);
			this.lService.Name = "lService";
			this.lService.Size = new System.Drawing.Size(224, 20);
			this.lService.Text = "Authorize a new service";
			//
			// lLogon
			//
			this.lLogon.Location = new System.Drawing.Point(8, 36);
			this.lLogon.Name = "lLogon";
			this.lLogon.Size = new System.Drawing.Size(224, 20);
			this.lLogon.Text = "Logon";
			//
			// tbLogon
			//
			this.tbLogon.Location = new System.Drawing.Point(8, 56);
			this.tbLogon.Name = "tbLogon";
			this.tbLogon.Size = new System.Drawing.Size(224, 23);
			this.tbLogon.TabIndex = 0;
			//
			// lPassword
			//
			this.lPassword.Location = new System.Drawing.Point(8, 84);
			this.lPassword.Name = "lPassword";
			this.lPassword.Size = new System.Drawing.Size(224, 20);
			this.lPassword.Text = "Password";
			//
			// tbPassword
			//
			this.tbPassword.Location = new System.Drawing.Point(8, 104);
			this.tbPassword.Name = "tbPassword";
			this.tbPassword.PasswordChar = '*';
			this.tbPassword.Size = new System.Drawing.Size(224, 23);
			this.tbPassword.TabIndex = 1;
			//
			// lComputer
			//
			this.lComputer.Location = new System.Drawing.Point(8, 132);
			this.lComputer.Name = "lComputer";
			this.lComputer.Size = new System.Drawing.Size(224, 20);
			this.lComputer.Text = "Computer name";
			//
			// tbComputer
			//
			this.tbComputer.Location = new System.Drawing.Point(8, 152);
			this.tbComputer.Name = "tbComputer";
			this.tbComputer.Size = new System.Drawing.Size(224, 23);
			this.tbComputer.TabIndex = 2;
			//
			// AuthorizationForm
			//
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
			this.ClientSize = new System.Drawing.Size(240, 268);
			this.Controls.Add(this.tbComputer);
			this.Controls.Add(this.lComputer);
			this.Controls.Add(this.tbPassword);
			this.Controls.Add(this.lPassword);
			this.Controls.Add(this.tbLogon);
			this.Controls.Add(this.lLogon);
			this.Controls.Add(this.lService);
			this.Menu = this.mainMenu1;
			this.Name = "AuthorizationForm";
			this.Text = "Authorization";
			this.Load += new System.EventHandler(this.AuthorizationForm_Load);
			this.ResumeLayout(false);
		}
		#endregion

		private void AuthorizationForm_Load(object sender, System.EventArgs e)
		{
			// Any negative value takes the authorize path, not only -1.
			if(index >= 0)
			{
				// Deauthorizing needs no input: the form only names the service and its logon.
				Service s = (Service)Options.services[index];
				this.Text = "Deauthorization";
				lService.Text = "Deauthorize service '" + s.Name + "'";
				tbLogon.Text = s.User;
				tbLogon.ReadOnly = true;
				// Deauthorizing sends only the stored activation number, so the password and
				// computer fields are hidden rather than read.
				lPassword.Visible = tbPassword.Visible = false;
				lComputer.Visible = tbComputer.Visible = false;
				menuOK.Text = "Deauthorize";
			}
			else
				tbComputer.Text = Dns.GetHostName();
		}

		private void menuCancel_Click(object sender, System.EventArgs e)
		{
			this.DialogResult = DialogResult.Cancel;
			this.Close();
		}

		private void menuOK_Click(object sender, System.EventArgs e)
		{
			Cursor.Current = Cursors.WaitCursor;
			try
			{
				if(index >= 0)
				{
					Service s = (Service)Options.services[index];
					XmlDocument doc = CreateRequest("deauthorize");
					AddElement(doc, "activation-number", s.ActivationNumber);
					SendRequest(doc);
					// The service is removed only after SendRequest returns, so a request that
					// throws leaves it listed and the form open.
					Options.services.RemoveAt(index);
				}
				else
				{
					XmlDocument doc = CreateRequest("authorize");
					AddElement(doc, "logon", tbLogon.Text);
					AddElement(doc, "password", tbPassword.Text);
					AddElement(doc, "computer-name", tbComputer.Text);
					XmlNode response = SendRequest(doc);
					Service s = new Service();
					s.User = tbLogon.Text;
					// If the reply has no response element, or that element lacks one of these
					// children, the lookup yields null. The resulting NullReferenceException lands
					// in the catch below.
					s.ActivationNumber = response["activation-number"].InnerText;
					s.Name = response["name"].InnerText;
					s.Url = response["url"].InnerText;
					Options.services.Add(s);
					// Each service gets its own issues folder under the download folder, named
					// with the name the server returned.
					Directory.CreateDirectory(Options.getServiceIssuesFolder(s.Name));
				}
				// Saving after either change keeps the file on disk matching the list in memory.
				Options.flush();
				Cursor.Current = Cursors.Default;
				this.DialogResult = DialogResult.OK;
				this.Close();
			}
			catch(Exception ex)
			{
				// The cursor is reset here as well, because the exception skips the reset on the
				// success path.
				Cursor.Current = Cursors.Default;
				MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
			}
		}

		/// <summary>
		/// The request of the given type, with the client number in its authentication.
		/// </summary>
		private XmlDocument CreateRequest(string type)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml( "<nd version='1.0'>\r\n\t<client-info>\r\n\t\t<software>AlvaLin Mobile</software>\r\n\t\t<version>" + Options.getVersion() + "</version>\r\n\t\t<client-type>Mobile</client-type>\r\n\t</client-info>\r\n\t<request type='" + type + "' id='0'/>\r\n</nd>\r\n" );
			XmlElement authentication = doc.CreateElement( "authentication" );
			// The request element is the root's second child. LoadXml keeps no whitespace nodes by
			// default, so ChildNodes[1] is the request element and not a text node.
			doc.DocumentElement.ChildNodes[1].AppendChild( authentication );
			// This must follow the append above, because AddElement looks up the authentication
			// element and would get null without it.
			AddElement(doc, "client-number", Options.GetClientNumber());
			return doc;
		}

		private void AddElement(XmlDocument doc, string name, string text)
		{
			XmlElement e = doc.CreateElement( name );
			e.InnerText = text;
			doc.DocumentElement.ChildNodes[1]["authentication"].AppendChild( e );
		}

		/// <summary>
		/// Posts the request to the service and returns the reply's response element. Every
		/// error code of the reply goes through Helper.processRegistrationErrorCode.
		/// </summary>
		private XmlNode SendRequest(XmlDocument doc)
		{
			HttpWebRequest request = (HttpWebRequest) HttpWebRequest.Create( Options.service_url );
			request.UserAgent = "AlvaLin Mobile";
			request.ContentType = "text/xml;charset=\"utf-8\"";
			request.Accept = "text/xml";
			request.Method = "POST";
			request.AllowAutoRedirect = true;
			request.AllowWriteStreamBuffering = true;
			Stream requestStream = request.GetRequestStream();
			doc.Save( requestStream );
			requestStream.Close();

			WebResponse response = request.GetResponse();
			XmlDocument respDoc = new XmlDocument();
			// With no resolver, a DTD or external reference in the reply is not fetched.
			respDoc.XmlResolver = null;
			try
			{
				respDoc.Load( response.GetResponseStream() );
			}
			finally
			{
				response.Close();
			}

			XmlNode result = null;
			// Error codes may appear at the top level or inside response. Each is read with
			// int.Parse, so a non-numeric code throws FormatException into the caller's catch. If
			// several response elements arrive, the last one wins.
			foreach( XmlNode node in respDoc.DocumentElement.ChildNodes )
			{
				if( node.Name == "error-code" )
					Helper.processRegistrationErrorCode( int.Parse( node.InnerText ) );
				else if( node.Name == "response" )
				{
					if( node["error-code"] != null )
						Helper.processRegistrationErrorCode( int.Parse( node["error-code"].InnerText ) );
					result = node;
				}
			}
			return result;
		}
	}
}
