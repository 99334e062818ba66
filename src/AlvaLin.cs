/*
 * Keeps a per-service list of stored issue files and queued messages, and runs a background update
 * through the network. For each configured service the update POSTs a get-messages XML request,
 * saves and queues any newspaper messages, POSTs a delete-messages request naming them, then moves
 * to the next service. After the last service, queued messages are downloaded one at a time, each
 * with a HEAD request for its length and a ranged GET into a .part file. Every asynchronous
 * completion enters Callback under lock(this) and is routed by the status field, and an update may
 * start only while status is INIT. Worker-thread access to controls and to the hidden lQueue list
 * goes through Invoke with the delegates declared here.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Security;
using System.Text.RegularExpressions;
using System.Collections;
using System.Drawing;
using System.Resources;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using PelraRa;
using System.Net;

namespace PelraRa
{
	/// <summary>
	/// Main window and the update engine in one class; Main keeps its single instance in the static
	/// reader field.
	/// </summary>
	public class AlvaLin : System.Windows.Forms.Form
	{
		System.Windows.Forms.Panel pStatus;
		System.Windows.Forms.Panel pMain;
		System.Windows.Forms.Panel pControl;
		System.Windows.Forms.MainMenu mainMenu;
		System.Windows.Forms.ToolBarButton tbUpdate;
		System.Windows.Forms.MenuItem menuExit;
		System.Windows.Forms.PictureBox pictureBox1;
		System.Windows.Forms.PictureBox pictureBox4;
		System.Windows.Forms.PictureBox pbAbort;
		System.Windows.Forms.Label lStatus;
		System.Windows.Forms.ProgressBar pbStatus;
		System.Windows.Forms.Panel pControlButtons;
		System.Windows.Forms.ComboBox cbService;
		System.Windows.Forms.VScrollBar sbMain;
		System.Windows.Forms.PictureBox pbServiceParams;
		[DllImport("coredll.Dll")] static extern IntPtr SetPowerRequirement(
			string pvDevice,PowerState DeviceState,int DeviceFlags,IntPtr pvSystemState,int StateFlags);
		[DllImport("coredll.Dll")] static extern int ReleasePowerRequirement(IntPtr hPowerReq);
		/// <summary>
		/// Called with the same fixed arguments by PreventSleeping when a run starts and by every
		/// timerKeepPower tick during it.
		/// </summary>
		[DllImport("coredll.Dll")] static extern int SetSystemPowerState(IntPtr n,int level,int p);


		static IntPtr power_requirements_handle = IntPtr.Zero;
		System.Windows.Forms.MenuItem menuFile;
		System.Windows.Forms.MenuItem menuOptions;
		/// <summary>
		/// The three public delegates are created in the constructor and passed to Invoke, so their
		/// handlers run on the UI thread even when a network callback raises them.
		/// </summary>
		public System.EventHandler StatusUpdateDelegate;
		public System.EventHandler ListUpdateDelegate;
		public System.EventHandler CancelDelegate;
		/// <summary>
		/// True while a PageViewer dialog is open; timerUpdate_Tick starts no automatic update
		/// while it is set.
		/// </summary>
		bool do_not_do_update;
		/// <summary>
		/// Reset to 0 by list_Refresh when it points past the last row.
		/// </summary>
		int current_issue_index;
		/// <summary>
		/// Copies of the three ilListItem images: 0 marks stored issue rows, 1 marks queued
		/// messages waiting, 2 marks the message now downloading.
		/// </summary>
		Bitmap[] item_bitmaps = new Bitmap[3];

		/// <summary>
		/// All setStatus overloads end in the four-argument form; the shorter ones use white text.
		/// </summary>
		private void setStatus(string text,int pr,Color c)
		{
			setStatus(text,pr,c,true);
		}
		/// <summary>
		/// Records the message being downloaded, then repaints through Invoke so that
		/// setActiveMessage can switch its row to the downloading icon on the UI thread.
		/// </summary>
		private void setCurrentMessage(Message m)
		{
			status_params.message = m;
			this.Invoke(StatusUpdateDelegate);
		}
		/// <summary>
		/// Null text or a negative percentage keeps the previous value, but the colour is always
		/// replaced. With do_update false the values are only stored; CancelProcess uses that and
		/// then calls StatusUpdate itself, since it already runs on the UI thread.
		/// </summary>
		private void setStatus(string text,int pr,Color c,bool do_update)
		{
			if(text != null)
				status_params.text = text;
			if(pr >= 0)
				status_params.percents = pr;
			status_params.color = c;
			if(do_update)
				this.Invoke(StatusUpdateDelegate);
		}
		private void setStatus(string text,int pr)
		{
			setStatus(text,pr,Color.White);
		}

		private void setStatus(string text)
		{
			setStatus(text,-1,Color.White);
		}
		/// <summary>
		/// Network callbacks cancel through this wrapper because CancelProcess changes controls and
		/// must run on the UI thread.
		/// </summary>
		private void CancelProcessSafe()
		{
			this.Invoke(CancelDelegate);
		}
		/// <summary>
		/// Delegates that let worker threads read and change lQueue through Invoke.
		/// </summary>
		delegate Message GetFirstMessageDelegate();
		delegate void RemoveFirstMessageDelegate();
		delegate bool FindMessageDelegate(int id);
		delegate  int AddMessageDelegate(Message m);

		/// <summary>
		/// Returns the head of the queue, or null when the queue is empty; StartDownloading treats
		/// null as the end of the run.
		/// </summary>
		private Message GetFirstMessageProc()
		{
			if(lQueue.Items.Count > 0)
				return (Message)lQueue.Items[0];
			return null;
		}
		private void RemoveFirstMessageProc()
		{
			if(lQueue.Items.Count > 0)
			{
				lQueue.Items.RemoveAt(0);
			}
		}
		/// <summary>
		/// Linear scan by id, so a message that a service returns again is not queued twice.
		/// </summary>
		private bool FindMessageProc(int id)
		{
			bool result = false;
			for(int i = 0;i < lQueue.Items.Count;i++)
			{
				Message m = (Message)lQueue.Items[i];
				if(m.id == id)
				{
					result = true;
					break;
				}
			}
			return result;
		}
		/// <summary>
		/// Appends the message, then drops entries from the front, deleting their .xml files, until
		/// the count is at most Options.max_issues_at_once. For example, with a limit of 5 and 5
		/// entries queued, adding one gives 6 and the oldest is removed. The returned index is the
		/// one Add gave, before any trimming.
		/// </summary>
		private int AddMessageProc(Message m)
		{
			int IndexInserted = lQueue.Items.Add(m);
			while(lQueue.Items.Count > Options.max_issues_at_once)
			{
				Message queue_first_message = (Message)lQueue.Items[0];
				lQueue.Items.RemoveAt(0);
				File.Delete(queue_first_message.message_file_name);

			}
			return IndexInserted;
		}
		private void CancelProcessSafeProc(object sender, System.EventArgs e)
		{
			CancelProcess();
		}
		/// <summary>
		/// Copies status_params into the label, progress bar and row icons; the colour is set only
		/// when it differs from the current one.
		/// </summary>
		private void StatusUpdate(object sender, System.EventArgs e)
		{
			lStatus.Text = status_params.text;
			if(lStatus.ForeColor != status_params.color)
				lStatus.ForeColor = status_params.color;
			pbStatus.Value = status_params.percents;
			setActiveMessage(status_params.message);
		}
		private void ListUpdate(object sender, System.EventArgs e)
		{
			list_Refresh();
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
		}

		/// <summary>
		/// Set by Main to the running form.
		/// </summary>
		public static AlvaLin reader = null;
		public Panel pMainScroll;
		public ImageList ilListItem;
		public ListBox lQueue;
		public ImageList ilActions;
		private MenuItem menuOnLine;
		private MenuItem menuUpdate;
		private MenuItem menuAddService;
		public ImageList ilSubscription;
		private MenuItem menuAbout;
		private MenuItem menuOrder;
		/// <summary>
		/// Enabled from the start with a 300000 ms (five minute) interval; each tick only checks
		/// whether an automatic update is due.
		/// </summary>
		private System.Windows.Forms.Timer timerUpdate;
		/// <summary>
		/// Ticks every 9000 ms; PreventSleeping enables it only while an update runs.
		/// </summary>
		private System.Windows.Forms.Timer timerKeepPower;
		private MenuItem menuSearch;

		/// <summary>
		/// Device power states used in the signature of the SetPowerRequirement import.
		/// </summary>
		public enum PowerState
		{
			PwrDeviceUnspecified = -1,
			FULL,
			LOW,
			STANDBY,
			SLEEP,
			OFF,
			PwrDeviceMaximum
		}
		public struct IPAddrString
		{
			public IntPtr NextPointer;
			public int a1;
			public int a2;
			public int a3;
			public int a4;
			public int b1;
			public int b2;
			public int b3;
			public int b4;
			public int Context;
		}
		/// <summary>
		/// isConnectionAllowedForAutoUpdate calls this first with a null buffer to learn the size,
		/// then again with a buffer of that size.
		/// </summary>
		[DllImport("Iphlpapi.dll",CharSet=CharSet.Auto)] 
		public static extern int GetAdaptersInfo(byte[] PAdapterInfoBuffer, ref int size);
		/// <summary>
		/// The list bitmaps are copied only after InitializeComponent has filled ilListItem. The
		/// pbAbort and pbServiceParams handlers and the three Invoke delegates are wired here,
		/// outside the generated code.
		/// </summary>
		public AlvaLin()
		{
			InitializeComponent();
			item_bitmaps[0] = new Bitmap(ilListItem.Images[0]);
			item_bitmaps[1] = new Bitmap(ilListItem.Images[1]);
			item_bitmaps[2] = new Bitmap(ilListItem.Images[2]);

			this.pbAbort.Click += new System.EventHandler(this.pbAbort_Click);
			this.pbServiceParams.Click+= new System.EventHandler(this.pbServiceParams_Click);
			StatusUpdateDelegate = new EventHandler(this.StatusUpdate);
			ListUpdateDelegate = new EventHandler(this.ListUpdate);
			CancelDelegate = new EventHandler(this.CancelProcessSafeProc);
		}

		/// <summary>
		/// Builds the controls, menus, image lists and timers. Most of the sizes set here are
		/// recomputed by AlvaLin_Resize, which AlvaLin_Load calls first.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(AlvaLin));
			this.pStatus = new System.Windows.Forms.Panel();
			this.pbAbort = new System.Windows.Forms.PictureBox();
			this.pictureBox4 = new System.Windows.Forms.PictureBox();
			this.lStatus = new System.Windows.Forms.Label();
			this.pbStatus = new System.Windows.Forms.ProgressBar();
			this.pMain = new System.Windows.Forms.Panel();
			this.pMainScroll = new System.Windows.Forms.Panel();
			this.sbMain = new System.Windows.Forms.VScrollBar();
			this.pControl = new System.Windows.Forms.Panel();
			this.pControlButtons = new System.Windows.Forms.Panel();
			this.pbServiceParams = new System.Windows.Forms.PictureBox();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.cbService = new System.Windows.Forms.ComboBox();
			this.mainMenu = new System.Windows.Forms.MainMenu();
			this.menuFile = new System.Windows.Forms.MenuItem();
			this.menuSearch = new System.Windows.Forms.MenuItem();
			this.menuAddService = new System.Windows.Forms.MenuItem();
			this.menuOrder = new System.Windows.Forms.MenuItem();
			this.menuOptions = new System.Windows.Forms.MenuItem();
			this.menuOnLine = new System.Windows.Forms.MenuItem();
			this.menuAbout = new System.Windows.Forms.MenuItem();
			this.menuExit = new System.Windows.Forms.MenuItem();
			this.menuUpdate = new System.Windows.Forms.MenuItem();
			this.tbUpdate = new System.Windows.Forms.ToolBarButton();
			this.lQueue = new System.Windows.Forms.ListBox();
			this.ilListItem = new System.Windows.Forms.ImageList();
			this.ilActions = new System.Windows.Forms.ImageList();
			this.ilSubscription = new System.Windows.Forms.ImageList();
			this.timerUpdate = new System.Windows.Forms.Timer();
			this.timerKeepPower = new System.Windows.Forms.Timer();
			this.pStatus.SuspendLayout();
			this.pMain.SuspendLayout();
			this.pControl.SuspendLayout();
			this.pControlButtons.SuspendLayout();
			this.SuspendLayout();
			// 
			// pStatus
			// 
			this.pStatus.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(64)), ((System.Byte)(64)), ((System.Byte)(64)));
			this.pStatus.Controls.Add(this.pbAbort);
			this.pStatus.Controls.Add(this.pictureBox4);
			this.pStatus.Controls.Add(this.lStatus);
			this.pStatus.Controls.Add(this.pbStatus);
			this.pStatus.Location = new System.Drawing.Point(0, 40);
			this.pStatus.Name = "pStatus";
			this.pStatus.Size = new System.Drawing.Size(272, 53);
			this.pStatus.Visible = false;
			// 
			// pbAbort
			// 
			this.pbAbort.Image = ((System.Drawing.Bitmap)(resources.GetObject("pbAbort.Image")));
			this.pbAbort.Location = new System.Drawing.Point(216, 14);
			this.pbAbort.Name = "pbAbort";
			this.pbAbort.Size = new System.Drawing.Size(24, 24);
			// 
			// pictureBox4
			// 
			this.pictureBox4.Image = ((System.Drawing.Bitmap)(resources.GetObject("pictureBox4.Image")));
			this.pictureBox4.Location = new System.Drawing.Point(4, 18);
			this.pictureBox4.Name = "pictureBox4";
			this.pictureBox4.Size = new System.Drawing.Size(16, 16);
			// 
			// lStatus
			// 
			this.lStatus.Font = new System.Drawing.Font("Tahoma", 7F, System.Drawing.FontStyle.Regular);
			this.lStatus.ForeColor = System.Drawing.Color.White;
			this.lStatus.Location = new System.Drawing.Point(24, 8);
			this.lStatus.Name = "lStatus";
			this.lStatus.Size = new System.Drawing.Size(184, 31);
			this.lStatus.Text = "Loading stuff...";
			// 
			// pbStatus
			// 
			this.pbStatus.Location = new System.Drawing.Point(24, 42);
			this.pbStatus.Name = "pbStatus";
			this.pbStatus.Size = new System.Drawing.Size(184, 8);
			this.pbStatus.Value = 50;
			// 
			// pMain
			// 
			this.pMain.BackColor = System.Drawing.Color.Gainsboro;
			this.pMain.Controls.Add(this.pMainScroll);
			this.pMain.Location = new System.Drawing.Point(0, 112);
			this.pMain.Name = "pMain";
			this.pMain.Size = new System.Drawing.Size(216, 272);
			// 
			// pMainScroll
			// 
			this.pMainScroll.BackColor = System.Drawing.Color.White;
			this.pMainScroll.Location = new System.Drawing.Point(8, 16);
			this.pMainScroll.Name = "pMainScroll";
			this.pMainScroll.Size = new System.Drawing.Size(100, 100);
			// 
			// sbMain
			// 
			this.sbMain.LargeChange = 92;
			this.sbMain.Location = new System.Drawing.Point(256, 112);
			this.sbMain.Maximum = 91;
			this.sbMain.Name = "sbMain";
			this.sbMain.Size = new System.Drawing.Size(14, 304);
			this.sbMain.SmallChange = 40;
			this.sbMain.TabIndex = 2;
			this.sbMain.ValueChanged += new System.EventHandler(this.sbMain_ValueChanged);
			// 
			// pControl
			// 
			this.pControl.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(64)), ((System.Byte)(64)), ((System.Byte)(64)));
			this.pControl.Controls.Add(this.pControlButtons);
			this.pControl.Controls.Add(this.pictureBox1);
			this.pControl.Controls.Add(this.cbService);
			this.pControl.Location = new System.Drawing.Point(0, 0);
			this.pControl.Name = "pControl";
			this.pControl.Size = new System.Drawing.Size(272, 24);
			// 
			// pControlButtons
			// 
			this.pControlButtons.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(64)), ((System.Byte)(64)), ((System.Byte)(64)));
			this.pControlButtons.Controls.Add(this.pbServiceParams);
			this.pControlButtons.Location = new System.Drawing.Point(190, 0);
			this.pControlButtons.Name = "pControlButtons";
			this.pControlButtons.Size = new System.Drawing.Size(26, 24);
			// 
			// pbServiceParams
			// 
			this.pbServiceParams.Image = ((System.Drawing.Bitmap)(resources.GetObject("pbServiceParams.Image")));
			this.pbServiceParams.Location = new System.Drawing.Point(2, 0);
			this.pbServiceParams.Name = "pbServiceParams";
			this.pbServiceParams.Size = new System.Drawing.Size(24, 24);
			// 
			// pictureBox1
			// 
			this.pictureBox1.Image = ((System.Drawing.Bitmap)(resources.GetObject("pictureBox1.Image")));
			this.pictureBox1.Location = new System.Drawing.Point(0, 0);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(24, 24);
			// 
			// cbService
			// 
			this.cbService.Location = new System.Drawing.Point(24, 2);
			this.cbService.Name = "cbService";
			this.cbService.Size = new System.Drawing.Size(136, 23);
			this.cbService.TabIndex = 2;
			this.cbService.SelectedIndexChanged += new System.EventHandler(this.cbService_SelectedIndexChanged);
			this.cbService.KeyDown += new System.Windows.Forms.KeyEventHandler(this.cbService_KeyDown);
			// 
			// mainMenu
			// 
			this.mainMenu.MenuItems.Add(this.menuFile);
			this.mainMenu.MenuItems.Add(this.menuUpdate);
			// 
			// menuFile
			// 
			this.menuFile.MenuItems.Add(this.menuSearch);
			this.menuFile.MenuItems.Add(this.menuAddService);
			this.menuFile.MenuItems.Add(this.menuOrder);
			this.menuFile.MenuItems.Add(this.menuOptions);
			this.menuFile.MenuItems.Add(this.menuOnLine);
			this.menuFile.MenuItems.Add(this.menuAbout);
			this.menuFile.MenuItems.Add(this.menuExit);
			this.menuFile.Text = "File";
			// 
			// menuSearch
			// 
			this.menuSearch.Text = "Search...";
			this.menuSearch.Click += new System.EventHandler(this.menuSearch_Click);
			// 
			// menuAddService
			// 
			this.menuAddService.Text = "Add New Service";
			this.menuAddService.Click += new System.EventHandler(this.pbServiceAdd_Click);
			// 
			// menuOrder
			// 
			this.menuOrder.Text = "Order/Subscribe...";
			this.menuOrder.Click += new System.EventHandler(this.menuOrder_Click);
			// 
			// menuOptions
			// 
			this.menuOptions.Text = "Options...";
			this.menuOptions.Click += new System.EventHandler(this.menuOptions_Click);
			// 
			// menuOnLine
			// 
			this.menuOnLine.Enabled = false;
			this.menuOnLine.Text = "Online";
			// 
			// menuAbout
			// 
			this.menuAbout.Text = "About AlvaLin";
			this.menuAbout.Click += new System.EventHandler(this.menuAbout_Click);
			// 
			// menuExit
			// 
			this.menuExit.Text = "Exit";
			this.menuExit.Click += new System.EventHandler(this.menuExit_Click);
			// 
			// menuUpdate
			// 
			this.menuUpdate.Text = "Update";
			this.menuUpdate.Click += new System.EventHandler(this.menuUpdate_Click);
			// 
			// tbUpdate
			// 
			this.tbUpdate.ImageIndex = 0;
			// 
			// lQueue
			// 
			this.lQueue.Location = new System.Drawing.Point(56, 408);
			this.lQueue.Name = "lQueue";
			this.lQueue.Size = new System.Drawing.Size(144, 34);
			this.lQueue.TabIndex = 0;
			this.lQueue.Visible = false;
			// 
			// ilListItem
			// 
			this.ilListItem.ImageSize = new System.Drawing.Size(32, 32);
			this.ilListItem.Images.Clear();
			this.ilListItem.Images.Add(((System.Drawing.Bitmap)(resources.GetObject("resource"))));
			this.ilListItem.Images.Add(((System.Drawing.Bitmap)(resources.GetObject("resource1"))));
			this.ilListItem.Images.Add(((System.Drawing.Bitmap)(resources.GetObject("resource2"))));
			// 
			// ilActions
			// 
			this.ilActions.Images.Clear();
			this.ilActions.Images.Add(((System.Drawing.Bitmap)(resources.GetObject("resource3"))));
			this.ilActions.Images.Add(((System.Drawing.Bitmap)(resources.GetObject("resource4"))));
			this.ilActions.Images.Add(((System.Drawing.Bitmap)(resources.GetObject("resource5"))));
			// 
			// ilSubscription
			// 
			this.ilSubscription.Images.Clear();
			this.ilSubscription.Images.Add(((System.Drawing.Bitmap)(resources.GetObject("resource6"))));
			this.ilSubscription.Images.Add(((System.Drawing.Bitmap)(resources.GetObject("resource7"))));
			// 
			// timerUpdate
			// 
			this.timerUpdate.Enabled = true;
			this.timerUpdate.Interval = 300000;
			this.timerUpdate.Tick += new System.EventHandler(this.timerUpdate_Tick);
			// 
			// timerKeepPower
			// 
			this.timerKeepPower.Interval = 9000;
			this.timerKeepPower.Tick += new System.EventHandler(this.timerKeepPower_Tick);
			// 
			// AlvaLin
			// 
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
			this.ClientSize = new System.Drawing.Size(274, 563);
			this.Controls.Add(this.lQueue);
			this.Controls.Add(this.pControl);
			this.Controls.Add(this.sbMain);
			this.Controls.Add(this.pMain);
			this.Controls.Add(this.pStatus);
			this.Menu = this.mainMenu;
			this.MinimizeBox = false;
			this.Name = "AlvaLin";
			this.Text = "AlvaLin Mobile";
			this.Resize += new System.EventHandler(this.AlvaLin_Resize);
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.AlvaLin_KeyDown);
			this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.AlvaLin_MouseDown);
			this.Load += new System.EventHandler(this.AlvaLin_Load);
			this.pStatus.ResumeLayout(false);
			this.pMain.ResumeLayout(false);
			this.pControl.ResumeLayout(false);
			this.pControlButtons.ResumeLayout(false);
			this.ResumeLayout(false);

		}


		/// <summary>
		/// Length of the shared read buffer, so each asynchronous read returns at most 4096 bytes.
		/// </summary>
		const int size = 4096;
		/// <summary>
		/// Options are initialised before the form is created because AlvaLin_Load reads the
		/// services, the queue folder and the update settings.
		/// </summary>
		static void Main() 
		{
			Options.init();
			reader = new AlvaLin();
			Application.Run(reader);
		}
		/// <summary>
		/// Time of the last list request. With auto_update_minutes at 30, a timer tick starts an
		/// update only when more than 30 minutes have passed since SendRequestForTheList last ran.
		/// </summary>
		DateTime list_update = DateTime.Now;
		/// <summary>
		/// Written by network callbacks through setStatus and setCurrentMessage, then read by
		/// StatusUpdate on the UI thread.
		/// </summary>
		struct STATUS_PARAMETERS
		{
			public string text;
			public int percents;
			public Color color;
			public Message message;

		}
		STATUS_PARAMETERS status_params = new STATUS_PARAMETERS();
		/// <summary>
		/// Each state names the asynchronous step whose completion Callback expects next. INIT
		/// means no run is active, and every way of starting an update checks for it.
		/// </summary>
		enum ES
		{
			INIT,
			LIST_REQUEST_STREAM,
			LIST_GET_RESPONSE,
			LIST_DELETE_REQUEST_STREAM,
			LIST_DELETE_GET_RESPONSE,
			GET_LENGTH_GET_RESPONSE,
			DOWNLOAD_GET_RESPONSE,
			DOWNLOAD_READING
		};
		/// <summary>
		/// Passed as the state object to every Begin call; Callback does not read it.
		/// </summary>
		string ASyncStatus = "Hmm...";
		/// <summary>
		/// Holds the outgoing request body; both request builders reload it, and Callback saves it
		/// into the request stream.
		/// </summary>
		XmlDocument xml = new XmlDocument();
		XmlDocument rxml = new XmlDocument();
		/// <summary>
		/// error_text is the failure that CancelProcess shows. ext_error keeps the last download
		/// error of the current message, so StartDownloading can rethrow it once that message's
		/// URLs run out.
		/// </summary>
		string error_text = "";
		string ext_error = "";
		ES status = ES.INIT;
		HttpWebRequest req;
		HttpWebResponse res;
		/// <summary>
		/// Position in Options.services during the list phase; once it reaches the count, the
		/// download phase begins.
		/// </summary>
		int service_index = 0;
		/// <summary>
		/// Index into the current message's urls. It goes up by one on each failed attempt and
		/// returns to 0 when a message completes or a new download phase starts.
		/// </summary>
		int current_url = 0;
		/// <summary>
		/// Service of the current request or download, set by the request builders and
		/// StartDownloading; Callback reads it for the service name and user.
		/// </summary>
		Service s;
		byte[] bytes = new byte[size];
		/// <summary>
		/// Open .part file of the message at the head of the queue.
		/// </summary>
		FileStream current_file = null;
		/// <summary>
		/// Full length of the issue, from the Content-Length of the HEAD response.
		/// </summary>
		int current_file_length = 0;
		/// <summary>
		/// Set by CancelProcess so the next Callback closes everything and ends the chain; only
		/// SendRequestForTheList clears it.
		/// </summary>
		bool need_to_stop = false;
		System.IO.Stream stream;

		/// <summary>
		/// Lays out the form and fills the service box, queue and list from disk before anything
		/// else. With no services configured, the add-service dialog opens first. An update then
		/// starts at once if update_on_start is set, the connection check passes and no run is
		/// active.
		/// </summary>
		private void AlvaLin_Load(object sender, System.EventArgs e)
		{
			AlvaLin_Resize(this, e);
			RefreshServicesList();
			RefreshQueueList();
			list_Refresh();
			BuildOnLineMenu();
			if(Options.services.Count == 0)
			{

				AuthorizationForm af = new AuthorizationForm( -1);
				af.ShowDialog();
				RefreshServicesList();
				BuildOnLineMenu();

			}
			if(Options.update_on_start && isConnectionAllowedForAutoUpdate() && status == ES.INIT)
			{
				setStatus("",0);
				showStatusPanel(true);
				service_index = 0;
				PreventSleeping(true);
				SendRequestForTheList();
			}
		}

		/// <summary>
		/// While the status panel shows, pMain starts below it; otherwise pMain starts where the
		/// panel would be. In both cases pMain fills the rest of the form height, and the scroll
		/// bar is made to match it.
		/// </summary>
		private void showStatusPanel(bool v)
		{
			pStatus.Visible = v;
			pMain.Visible = false;
			if(pStatus.Visible)
			{
				pMain.Height = this.Height - pStatus.Top - pStatus.Height;
				pMain.Top = pStatus.Top + pStatus.Height;
			}
			else
			{
				pMain.Top = pStatus.Top;
				pMain.Height = this.Height - pStatus.Top;
			}
			pMain.Visible = true;
			sbMain.Visible = false;
			sbMain.Top = pMain.Top;
			sbMain.Height = pMain.Height;
			sbMain.Visible = true;
		}

		/// <summary>
		/// Widths are derived from the right edge. For example, with a form 240 wide and a 24-wide
		/// abort button, pbAbort.Left is 213 and pbStatus gets 213 - 3 - pbStatus.Left. The scroll
		/// maximum is the total height of all rows, and a large change is the visible height minus
		/// 10.
		/// </summary>
		private void AlvaLin_Resize(object sender, System.EventArgs e)
		{
			pControl.Top = 0;
			pControl.Width = this.Width;
			pControlButtons.Left = this.Width - pControlButtons.Width;
			cbService.Width = pControlButtons.Left - cbService.Left;
			pStatus.Top = pControl.Height;
			pStatus.Width = this.Width;
			pbAbort.Left = this.Width - pbAbort.Width -3;
			pbStatus.Width = pbAbort.Left - 3 - pbStatus.Left;
			lStatus.Width = pbStatus.Width;
			pMain.Width = this.Width - sbMain.Width;
			if(pStatus.Visible)
			{
				pMain.Height = this.Height - pStatus.Top - pStatus.Height;
				pMain.Top = pStatus.Top + pStatus.Height;
			}
			else
			{
				pMain.Top = pStatus.Top;
				pMain.Height = this.Height - pStatus.Top;
			}

			pMainScroll.Left = 0;
			pMainScroll.Width = pMain.Width;
			pMainScroll.Height = pMainScroll.Controls.Count * ItemControl.HEIGHT;
			foreach(Control c in pMainScroll.Controls)
			{
				c.Width = pMain.Width;
			}
			sbMain.Top = pMain.Top;
			sbMain.Left = this.Width - sbMain.Width;
			sbMain.Height = pMain.Height;
			sbMain.Maximum = pMainScroll.Height;
			sbMain.LargeChange = pMain.Height - 10;
		}

		/// <summary>
		/// Cancels any run through Invoke before the application exits.
		/// </summary>
		private void menuExit_Click(object sender, System.EventArgs e)
		{
			CancelProcessSafe();
			Application.Exit();
		}
		/// <summary>
		/// Index of the selected row, -1 before any selection; list_SelectIndex clamps it to the
		/// rows that exist.
		/// </summary>
		int file_index = - 1;
		/// <summary>
		/// Clearing error_text first makes CancelProcess report Done; the panel is then hidden
		/// whatever CancelProcess decided.
		/// </summary>
		private void pbAbort_Click(object sender, System.EventArgs e)
		{
			error_text = "";
			CancelProcess();
			showStatusPanel(false);
		}

		/// <summary>
		/// The combo box index is used directly as an index into Options.services, which
		/// RefreshServicesList keeps in the same order. If the subscription dialog sets need_update
		/// and no run is active, a full update starts from the first service.
		/// </summary>
		private void pbServiceParams_Click(object sender, System.EventArgs e)
		{
			if(cbService.SelectedIndex >= 0)
			{
				SubscriptionForm sf = new SubscriptionForm( (Service)Options.services[cbService.SelectedIndex] );
				sf.ShowDialog();
				bool need_update = sf.need_update;
				sf = null;
				GC.Collect();
				if(need_update && status == ES.INIT)
				{
					setStatus("",0);
					showStatusPanel(true);
					service_index = 0;
					PreventSleeping(true);
					SendRequestForTheList();
				}

			}
		}

		/// <summary>
		/// After a service is added, the combo box and the Online submenu are rebuilt to include
		/// it.
		/// </summary>
		private void pbServiceAdd_Click(object sender, System.EventArgs e)
		{
			AuthorizationForm af = new AuthorizationForm( -1);
			af.ShowDialog();
			RefreshServicesList();
			BuildOnLineMenu();

		}

		/// <summary>
		/// Options may add, remove or rename services, so both service lists are rebuilt after the
		/// dialog closes.
		/// </summary>
		private void menuOptions_Click(object sender, System.EventArgs e)
		{
			OptionsForm of = new OptionsForm();
			of.ShowDialog();
			RefreshServicesList();
			BuildOnLineMenu();
		}

		/// <summary>
		/// Overwrites existing combo items in place, appends new ones and trims extras, so the
		/// order matches Options.services. The old selection is kept if still valid, otherwise the
		/// last item is selected. For example, with index 3 selected and two services left, index 1
		/// is selected; with none, the selection becomes -1.
		/// </summary>
		private void RefreshServicesList()
		{
			int current_index = cbService.SelectedIndex;
			for(int i = 0;i < Options.services.Count;i++)
			{
				Service s = (Service)Options.services[i];
				if(i < cbService.Items.Count)
					cbService.Items[i] = s.Name;
				else
					cbService.Items.Add(s.Name);
			}
			while(cbService.Items.Count > Options.services.Count)
				cbService.Items.RemoveAt(cbService.Items.Count - 1);
			if(current_index < 0 || current_index >= cbService.Items.Count)
				cbService.SelectedIndex = cbService.Items.Count - 1;
			else
				cbService.SelectedIndex = current_index;
		}

		/// <summary>
		/// Callback function called on response 
		/// To writing and reading streams 
		/// </summary>
		private void Callback(IAsyncResult asynchronousResult)
		{
			// Completions can arrive on thread-pool threads; the lock lets only one of them at a
			// time change the shared request, stream, file and status fields.
			lock(this)
			{
				// The stop path closes the request, stream, response and file, ignoring failures,
				// and returns to INIT without issuing another request, which ends the chain of
				// callbacks.
				if(need_to_stop)
				{
					if(req != null)
						try
						{
							req.Abort();
						}
						catch{}
					req = null;
					if(stream != null)
						try
						{
							stream.Close();
						}
						catch{}
					stream = null;
					if(res != null)
						try
						{
							res.Close();
						}
						catch{}

					res = null;
					if(current_file != null)
					{
						current_file.Close();
						current_file = null;
					}

					status = ES.INIT;
					return;
				}
	
				switch(status)
				{
					// Writes the get-messages body, then asks for the response; any failure
					// cancels the whole run.
					case ES.LIST_REQUEST_STREAM:
					{
						try
						{
							stream = req.EndGetRequestStream(asynchronousResult);
							xml.Save(stream);
							stream.Close();
							status = ES.LIST_GET_RESPONSE;
							setStatus("Receiving data from service '"+s.Name+"' ...");
							req.BeginGetResponse(new AsyncCallback(Callback), ASyncStatus);
						}catch(Exception e)
						{
							this.error_text = e.Message;
							CancelProcessSafe();
						}
						break;
					}
					// The status is not changed here: ProcessListResponse sends the next request,
					// which sets it, and the list is redrawn only afterwards through Invoke.
					case ES.LIST_GET_RESPONSE:
					{
						try
						{
							res = (HttpWebResponse)req.EndGetResponse(asynchronousResult);
							stream = res.GetResponseStream();
							rxml = new XmlDocument();
							rxml.Load(stream);
							res.Close();
							ProcessListResponse(rxml);
							this.Invoke(ListUpdateDelegate);
						}
						catch(Exception e)
						{
							this.error_text = e.Message;
							CancelProcessSafe();
						}
						break;
					}
					// Same steps as the list request, but for the delete-messages body built by
					// SendRequestForDeleteFromList.
					case ES.LIST_DELETE_REQUEST_STREAM:
					{
						try
						{
							stream = req.EndGetRequestStream(asynchronousResult);
							xml.Save(stream);
							stream.Close();
							status = ES.LIST_DELETE_GET_RESPONSE;
							setStatus("Receiving data from service '"+s.Name+"' ...");
							req.BeginGetResponse(new AsyncCallback(Callback), ASyncStatus);
						}catch(Exception e)
						{
							this.error_text = e.Message;
							CancelProcessSafe();
						}
						break;
					}
					// ProcessListDeleteResponse advances to the next service and sends its
					// request.
					case ES.LIST_DELETE_GET_RESPONSE:
					{
						try
						{
							res = (HttpWebResponse)req.EndGetResponse(asynchronousResult);
							stream = res.GetResponseStream();
							rxml = new XmlDocument();
							rxml.Load(stream);
							res.Close();
							ProcessListDeleteResponse(rxml);
						}
						catch(Exception e)
						{
							this.error_text = e.Message;
							CancelProcessSafe();
						}
						break;
					}
					// The HEAD response gives the full size of the issue. For example, a
					// 512000-byte .part file against a Content-Length of 1024000 shows 50%. If the
					// .part file is already at least that long, the queue entry and its .xml file
					// are dropped, the .part file takes the final name and the next message starts
					// at its first URL. Otherwise a GET is sent for the rest of the file.
					case ES.GET_LENGTH_GET_RESPONSE:
					{
						try
						{
							res = (HttpWebResponse)req.EndGetResponse(asynchronousResult);
							stream = res.GetResponseStream();
							// A missing Content-Length makes int.Parse throw, and a value of 0
							// makes the division below throw; the catch treats both like any
							// failure and tries the next URL.
							current_file_length = int.Parse(res.GetResponseHeader("Content-Length"));
							res.Close();
							Message first_message = (Message)this.Invoke( new GetFirstMessageDelegate(GetFirstMessageProc), new object[]{});
							int percents = (int) (current_file.Length * 100 / current_file_length);
							setStatus(null, percents);
							if(current_file.Length >= current_file_length)
							{
								this.Invoke( new RemoveFirstMessageDelegate(RemoveFirstMessageProc), new object[]{});
								File.Delete(first_message.message_file_name);
								current_file.Close();
								File.Move(first_message.getFileName()+".part",first_message.getFileName());
								this.Invoke(ListUpdateDelegate);
								current_url = 0;
								StartDownloading();
								error_text = "";
							}
							else
							{
								req = (HttpWebRequest)HttpWebRequest.Create((string)first_message.urls[current_url]);
								req.UserAgent = "AlvaLin Mobile";
								req.ContentType = "text/xml;charset=\"utf-8\"";
								req.AllowAutoRedirect = true;
								req.AllowWriteStreamBuffering = true;

								string auth_string = s.User + ":" + "{CLIENT-APP-KEY}";
								byte[] b = System.Text.Encoding.ASCII.GetBytes(auth_string);
								req.Headers.Set("Authorization","Basic "+Convert.ToBase64String(b,0,b.Length));
								// Resumes from the saved length: a 512000-byte .part file sends a
								// Range starting at byte 512000, and writes continue at the end of
								// the file.
								if(current_file.Length > 0)
								{
									req.AddRange((int)current_file.Length);
									current_file.Seek(0,SeekOrigin.End);
								}
								req.Method = "GET";
								status = ES.DOWNLOAD_GET_RESPONSE;
								setStatus("Requesting for file...");
								req.BeginGetResponse(new AsyncCallback(Callback), ASyncStatus);
							}
						}catch(Exception e)
						{
							// The error is kept in ext_error as well, the open objects are closed
							// and the next URL is tried. StartDownloading reopens the .part file,
							// so bytes already saved are kept.
							this.error_text = ext_error = e.Message;
							try
							{
								if(stream != null) stream.Close();
								if(res != null) res.Close();
								if(current_file != null) current_file.Close();
							}
							catch(Exception) {}
							current_url ++;
							StartDownloading();
						}
						break;
					}
					case ES.DOWNLOAD_GET_RESPONSE:
					{
						try
						{
							res = (HttpWebResponse)req.EndGetResponse(asynchronousResult);
							stream = res.GetResponseStream();
							// Any status of 300 or above is treated as a failed URL.
							if(res.StatusCode >= HttpStatusCode.MultipleChoices)
							{
								throw new Exception("HTTP Error: "+res.StatusCode);	
							}
							// A reply that is not 206 carries the whole file, so a partial file is
							// cut to zero before writing. For example, 512000 saved bytes followed
							// by a 200 reply start again from byte 0.
							if(res.StatusCode != HttpStatusCode.PartialContent && current_file.Length > 0)
							{
								current_file.SetLength(0);
							}
							status = ES.DOWNLOAD_READING;
							setStatus("Downloading file...");
							stream.BeginRead(bytes,0,size,new AsyncCallback(Callback), ASyncStatus);
						}catch(Exception e)
						{
							this.error_text = ext_error = e.Message;
							try
							{
								if(stream != null) stream.Close();
								if(res != null) res.Close();
								if(current_file != null) current_file.Close();
							}
							catch(Exception) {}
							current_url ++;
							StartDownloading();
						}
						break;
					}
					case ES.DOWNLOAD_READING:
					{
						try
						{
							// EndRead returns 0 at the end of the response body.
							int readed = stream.EndRead(asynchronousResult);
							if(readed > 0)
							{
								current_file.Write(bytes,0,readed);
								int percents = (int) (current_file.Length * 100 / current_file_length) ;
								Message first_message = (Message)this.Invoke( new GetFirstMessageDelegate(GetFirstMessageProc), new object[]{});
								// Size is shown in whole KB rounded up: 1024000 bytes gives
								// 1000KB, and 1024001 bytes gives 1001KB.
								setStatus(string.Format("{0}% of {1}KB {2}",percents, (current_file_length + 1023) / 1024, first_message.parameters["title"]), percents);
							}
							// A finished download removes the queue entry and its .xml file, then
							// renames the .part file to the final name. Only after the rename does
							// the stored-issue list refresh and the next message start, at its
							// first URL.
							if(current_file.Length >= current_file_length)
							{
								Message first_message = (Message)this.Invoke( new GetFirstMessageDelegate(GetFirstMessageProc), new object[]{});
								this.Invoke( new RemoveFirstMessageDelegate(RemoveFirstMessageProc), new object[]{});
								File.Delete(first_message.message_file_name);
								current_file.Close();
								stream.Close();
								error_text = "";
								res.Close();
								File.Move(first_message.getFileName()+".part",first_message.getFileName());
								this.Invoke(ListUpdateDelegate);
								current_url = 0;
								StartDownloading();
							}
							else if(readed == 0)
							{
								current_file.Close();
								stream.Close();
								error_text = "";
								res.Close();
								current_url ++;
								StartDownloading();
							}
							else
								stream.BeginRead(bytes,0,size,new AsyncCallback(Callback),ASyncStatus);
						}
						catch(Exception e)
						{
							// A read or write failure closes everything and moves on to the next
							// URL of the same message.
							this.error_text = ext_error = e.Message;
							try
							{
								if(stream != null) stream.Close();
								if(res != null) res.Close();
								if(current_file != null) current_file.Close();
							}
							catch(Exception) {}

							{
								current_url ++;
								StartDownloading();
							}
						}
						break;
					}
				}
			}
		}
		/// <summary>
		/// Runs on the callback thread. An error-code element goes to Helper, and a
		/// required-version above Options.getVersion throws, which Callback turns into cancelling
		/// the run; for example, "1.2" is greater than "1.1.5". Ids of all newspaper messages are
		/// collected, whether already queued or not, and acknowledged with a delete request. With
		/// none, the next service is asked.
		/// </summary>
		private void ProcessListResponse(XmlDocument rxml)
		{
			ArrayList message_ids  = new ArrayList();
			foreach(XmlNode node in rxml.DocumentElement.ChildNodes)
			{
				switch(node.Name)
				{
					case "error-code":
					{
						Helper.processRegistrationErrorCode(int.Parse(node.InnerText));
						break;
					}
					case "versions":
					{
						foreach(XmlNode v in node.ChildNodes)
							if(v.Name == "required-version")
							{
								string version=v.InnerText;
								if(new Version(version) > new Version(Options.getVersion()))
								{
									throw new Exception( "New version of the AlvaLin is required! Please install at least version " + version);
								}
							}
						break;
					}
					case "response":
					{
						foreach(XmlNode node1 in node.ChildNodes)
						{
							if(node1.Name == "message" && node1.Attributes["type"].Value == "newspaper")
							{
								Message m = new Message();
								m.id = int.Parse(node1.Attributes["id"].Value);
								m.service_name = s.Name;
								// Each queued message is stored as its id plus ".xml" in the queue
								// folder.
								m.message_file_name = Path.Combine(
									Options.queue_folder,m.id + ".xml");
								foreach(XmlNode node2 in node1.ChildNodes)
								{
									if(node2.Name == "issue-id")
										m.parameters["issue-id"] = node2.InnerText;
									if(node2.Name == "title")
										m.parameters["title"] = node2.InnerText;
									if(node2.Name == "country")
										m.parameters["country"] = node2.InnerText;
									if(node2.Name == "language")
										m.parameters["language"] = node2.InnerText;
									if(node2.Name == "get-license-url")
										m.urls.Add(node2.InnerText);
								}
								FindMessageDelegate d = new FindMessageDelegate(FindMessageProc);

								// The queue lookup and the add both run on the UI thread through
								// Invoke. Only messages not yet queued are flushed and added, and
								// the add may trim the oldest entries.
								bool IsFoundInQueue = (bool)this.Invoke(d,new object[]{m.id});
								if(!IsFoundInQueue)
								{
									m.flush();
									AddMessageDelegate d2 = new AddMessageDelegate(AddMessageProc);
									this.Invoke(d2,new object[] {m});
								}
								{
									// Every newspaper id goes into the acknowledgement, including
									// ids already in the queue.
									message_ids.Add(m.id);
								}
							}
						}
						break;
					}
				}
			}
			if(message_ids.Count > 0)
			{
				this.SendRequestForDeleteFromList(message_ids);
			}
			else
			{
				service_index ++;
				this.SendRequestForTheList();
			}

		}
		/// <summary>
		/// Reports error codes both at the top level and inside the response, then moves to the
		/// next service whatever they were.
		/// </summary>
		private void ProcessListDeleteResponse(XmlDocument rxml)
		{
			foreach(XmlNode node in rxml.DocumentElement.ChildNodes)
			{
				switch(node.Name)
				{
					case "error-code":
					{
						Helper.processRegistrationErrorCode(int.Parse(node.InnerText));
						break;
					}
					case "response":
					{
						foreach(XmlNode node1 in node.ChildNodes)
						{
							if(node1.Name == "error-code")
							{
								Helper.processRegistrationErrorCode(int.Parse(node1.InnerText));
							}
						}
						break;
					}
				}
			}
			service_index ++;
			this.SendRequestForTheList();
		}
		/// <summary>
		/// Runs on the UI thread. Error texts containing "(404)" after their first character, or
		/// containing "ObjectDisposed" or "NullReference", are shown as Done. A remaining error
		/// leaves the panel visible in red at 0%; otherwise the panel is hidden. need_to_stop makes
		/// a pending Callback close its objects and end the chain.
		/// </summary>
		private void CancelProcess()
		{
			need_to_stop = true;
			if(error_text.IndexOf("(404)") > 0)
			{
				error_text = "";
			}
			if(error_text.IndexOf("ObjectDisposed") >= 0)
				error_text = "";
			if(error_text.IndexOf("NullReference") >= 0)
				error_text = "";
			if(error_text.Length > 0)
			{
				setStatus(error_text, 0,Color.Red, false);
			}
			else
			{
				setStatus("Done",-1,Color.White, false);
			}
			showStatusPanel(error_text.Length > 0);
			error_text = "";
			status = ES.INIT;
			menuUpdate.Enabled = true;
			PreventSleeping(false);
			status_params.message = null;
			setActiveMessage(null);
			StatusUpdate(null,null);
		}

		/// <summary>
		/// Takes the head of the queue and ends the run when the queue is empty. An unknown
		/// service, a missing storage card, or running out of URLs cancels the whole run. A message
		/// whose issue file already exists, in either name form, is dropped, and the method calls
		/// itself for the next one. Otherwise it opens the .part file and sends a HEAD request.
		/// </summary>
		private void StartDownloading()
		{
			Message first_message = (Message)this.Invoke( new GetFirstMessageDelegate(GetFirstMessageProc), new object[]{});
			if(first_message == null)
			{
				CancelProcessSafe();
				status = ES.INIT;
				return;
			}
			try
			{
				setCurrentMessage(first_message);
				s = null;
				foreach(Service _s in Options.services)
				{
					if(_s.Name == first_message.service_name)
					{
						s = _s;
						break;
					}
				}
				if(s == null)
				{
					throw new Exception("Unknown service:"+first_message.service_name);
				}
				// For example, a message with two URLs that both failed reaches current_url 2, and
				// the last download error is rethrown and shown.
				if(current_url >= first_message.urls.Count)
				{
					throw new Exception(ext_error);
				}
				ext_error = "";
				if(File.Exists(first_message.getFileName()))
				{
					
					this.Invoke( new RemoveFirstMessageDelegate(RemoveFirstMessageProc), new object[]{});
					File.Delete(first_message.message_file_name);
					this.StartDownloading();
					return;
				}
				// The "r" suffix is added when an issue is opened for reading, so read issues also
				// count as already downloaded.
				if(File.Exists(first_message.getFileName()+"r"))
				{
					
					this.Invoke( new RemoveFirstMessageDelegate(RemoveFirstMessageProc), new object[]{});
					File.Delete(first_message.message_file_name);
					this.StartDownloading();
					return;
				}
				if(!Directory.Exists(Path.GetDirectoryName(first_message.getFileName())))
				{
					if(first_message.getFileName().StartsWith("\\Storage Card\\") && !Directory.Exists("\\Storage Card\\"))
					{
						throw new Exception("Please insert the storage card");
					}
					Directory.CreateDirectory(Path.GetDirectoryName(first_message.getFileName()));
				}
				if(File.Exists(first_message.getFileName()+".part"))
				{
					// OpenWrite keeps the existing bytes; the write position moves to the end only
					// if the HEAD step sends a ranged GET.
					current_file = File.OpenWrite(
						first_message.getFileName()+".part");
				}
				else
				{
					current_file = File.Create(
						first_message.getFileName()+".part");

				}
				req = (HttpWebRequest)HttpWebRequest.Create((string)first_message.urls[current_url]);
				req.UserAgent = "AlvaLin Mobile";
				req.ContentType = "text/xml;charset=\"utf-8\"";
				// Basic authentication: the service user and the fixed literal are joined by a
				// colon, encoded as ASCII, then as Base64.
				string auth_string = s.User + ":" + "{CLIENT-APP-KEY}";
				byte[] b = System.Text.Encoding.ASCII.GetBytes(auth_string);
				req.Headers.Set("Authorization","Basic "+Convert.ToBase64String(b,0,b.Length));
				req.Method = "HEAD";
				req.AllowAutoRedirect = true;
				req.AllowWriteStreamBuffering = true;
				status = ES.GET_LENGTH_GET_RESPONSE;
				setStatus("Preparing '"+first_message.parameters["title"]+"'");
				req.BeginGetResponse(new AsyncCallback(Callback), ASyncStatus);
			}catch(Exception e)
			{
				this.error_text = e.Message;
				if(current_file != null) current_file.Close();
				CancelProcessSafe();
			}
		}
		/// <summary>
		/// Builds and sends the get-messages request for the service at service_index, or starts
		/// the download phase once every service has been asked. It also clears need_to_stop, so a
		/// new run is not stopped by an earlier cancel.
		/// </summary>
		void SendRequestForTheList()
		{
			this.list_update = DateTime.Now;
			if(service_index >= Options.services.Count)
			{
				current_url = 0;
				StartDownloading();
				return;
			}
			// format request
			xml.LoadXml(@"<nd version='1.0'>
	<client-info>
		<software>AlvaLin Mobile</software>
		<version>"+Options.getVersion()+@"</version>
		<client-type>Mobile</client-type>
	</client-info>
	<request type='get-messages' id='0'>
	</request>
</nd>
");
			s = (Service)Options.services[service_index];
			XmlNode root = xml.DocumentElement;
			// LoadXml drops the whitespace between elements, so child 0 is client-info and child 1
			// is the request element.
			XmlNode request = root.ChildNodes[1];
			XmlElement authentication = xml.CreateElement("authentication");
			request.AppendChild(authentication);
			XmlElement e;
			e = xml.CreateElement("client-number");
			e.InnerText = Options.GetClientNumber();
			authentication.AppendChild(e);
			e = xml.CreateElement("activation-number");
			e.InnerText = s.ActivationNumber;
			authentication.AppendChild(e);
			// send it
			req = (HttpWebRequest)HttpWebRequest.Create(Options.service_url);
			req.UserAgent = "AlvaLin Mobile";
			req.ContentType = "text/xml;charset=\"utf-8\"";
			req.Accept = "text/xml";
			req.Method = "POST";
			req.AllowAutoRedirect = true;
			req.AllowWriteStreamBuffering = true;
			need_to_stop = false;
			status = ES.LIST_REQUEST_STREAM;
			setStatus("Requesting service '"+s.Name+"'. Asking for new messages...");
			req.BeginGetRequestStream(new AsyncCallback(Callback), ASyncStatus);
		}
		/// <summary>
		/// Acknowledges received messages to the same service, with one message element per id; for
		/// example, ids 17 and 18 add message elements with id 17 and id 18. service_index is not
		/// advanced until the response has been handled.
		/// </summary>
		void SendRequestForDeleteFromList(ArrayList MessagesToDelete)
		{
			// format request
			xml.LoadXml(@"<nd version='1.0'>
	<client-info>
		<software>AlvaLin Mobile</software>
		<version>"+Options.getVersion()+@"</version>
		<client-type>Mobile</client-type>
	</client-info>
	<request type='delete-messages' id='0'>
	</request>
</nd>
");
			s = (Service)Options.services[service_index];
			XmlNode root = xml.DocumentElement;
			XmlNode request = root.ChildNodes[1];
			XmlElement authentication = xml.CreateElement("authentication");
			request.AppendChild(authentication);
			XmlElement e;
			e = xml.CreateElement("client-number");
			e.InnerText = Options.GetClientNumber();
			authentication.AppendChild(e);
			e = xml.CreateElement("activation-number");
			e.InnerText = s.ActivationNumber;
			authentication.AppendChild(e);
			foreach(int message_id in MessagesToDelete)
			{
				XmlElement m = xml.CreateElement("message");
				XmlAttribute a = xml.CreateAttribute("id");
				a.Value = message_id.ToString();
				m.Attributes.Append(a);
				request.AppendChild(m);
			}
			// send it
			req = (HttpWebRequest)HttpWebRequest.Create(Options.service_url);
			req.UserAgent = "AlvaLin Mobile";
			req.ContentType = "text/xml;charset=\"utf-8\"";
			req.Accept = "text/xml";
			req.Method = "POST";
			req.AllowAutoRedirect = true;
			req.AllowWriteStreamBuffering = true;
			status = ES.LIST_DELETE_REQUEST_STREAM;
			setStatus("Requesting service '"+s.Name+"'. Deleting received messages...");
			req.BeginGetRequestStream(new AsyncCallback(Callback), ASyncStatus);
		}
		/// <summary>
		/// First removes list entries whose .xml file is gone, stepping i back after each removal
		/// so no entry is skipped. Then it loads each .xml in the queue folder that is not already
		/// listed and inserts it in ascending id order; for example, with ids 3 and 7 listed, id 5
		/// goes before 7. Files that fail to load are skipped.
		/// </summary>
		void RefreshQueueList()
		{
			for(int i = 0;i < lQueue.Items.Count;i++)
			{
				Message m = (Message)lQueue.Items[i];
				if(!File.Exists(m.message_file_name))
				{
					lQueue.Items.RemoveAt(i);
					i--;
				}
			}
			foreach(string fileName in Directory.GetFiles(Options.queue_folder,"*.xml"))
				try
				{
					Message m = new Message();
					m.Load(fileName);
					bool found = false;
					foreach(Message _m in lQueue.Items)
					{
						if(_m.id == m.id)
						{
							found = true;
							break;
						}
					}
					if(!found)
					{
						bool inserted = false;
						for(int i = 0;i < lQueue.Items.Count;i++)
						{
							Message _m = (Message)lQueue.Items[i];
							if(_m.id > m.id)
							{
								lQueue.Items.Insert(i,m);
								inserted = true;
								break;
							}
						}
						if(!inserted)
							lQueue.Items.Add(m);
					}
				}
				catch(Exception)
				{
				}
			setStatus(lQueue.Items.Count == 0 ? "No files in the queue" : lQueue.Items.Count + " files in the queue");
		}

		/// <summary>
		/// Clamps the index to the rows. With no rows this gives -1 and nothing is selected. Every
		/// row's action index goes back to 0, and the selected row is scrolled into view.
		/// </summary>
		private void list_SelectIndex(int index)
		{
			index = Math.Max(index,0);
			index = Math.Min(index,pMainScroll.Controls.Count - 1);
			for(int i = 0;i < pMainScroll.Controls.Count;i++)
			{
				ItemControl ic = (ItemControl)pMainScroll.Controls[i];
				ic.action_index = 0;
				ic.select( i == index);
			}
			file_index = index;
			list_MakeVisible(index);

		}
		/// <summary>
		/// Scrolls only as far as needed. For example, with pMain 272 high and the list at the top,
		/// a 40-high row at Top 300 ends at 340, so the scroll value becomes 68. The scroll bar's
		/// ValueChanged handler then moves the list.
		/// </summary>
		private void list_MakeVisible(int index)
		{
			index = Math.Max(index,0);
			index = Math.Min(index,pMainScroll.Controls.Count - 1);
			if(index >= 0)
			{
				ItemControl ic = (ItemControl)pMainScroll.Controls[index];
				if(ic.Top + pMainScroll.Top < 0)
				{
					sbMain.Value = ic.Top;
				}
				else if(ic.Top + pMainScroll.Top + ic.Height > pMain.Height)
				{
					sbMain.Value = ic.Top + ic.Height - pMain.Height;

				}

			}
		}
		/// <summary>
		/// Stored issue rows are skipped, and queued rows are matched to m by reference. Passing
		/// null marks every queued row as waiting. A row is repainted only when its icon changes.
		/// </summary>
		private void setActiveMessage(Message m)
		{
			foreach(ItemControl ic in pMainScroll.Controls)
			{
				if(ic.message == null) // skip downloaded files
					continue; 
				Bitmap new_image = null;
				if(ic.message == m)
				{
					new_image = item_bitmaps[2];
					ic.line2 = ic.message.GetIssueDate().ToString("dd-MMM-yy") +" Downloading...";
				}
				else
				{
					ic.line2 = ic.message.GetIssueDate().ToString("dd-MMM-yy") +" Waiting...";
					new_image = item_bitmaps[1];
				}
				if(ic.image != new_image)
				{
					ic.image = new_image;
					ic.Invalidate();
				}
			}
		}
		/// <summary>
		/// Rebuilds the list for the selected service. Queued messages come first, then stored
		/// issues, newest creation time first. Issues beyond Options.max_issues_to_store are
		/// deleted from disk, oldest first. The old item controls are disposed and a new one is made
		/// for each row.
		/// </summary>
		private void list_Refresh()
		{
			int index = cbService.SelectedIndex;
			// Nothing is rebuilt when no service is selected.
			if(index < 0 || index >= Options.services.Count)
				return;
			Service s = (Service)Options.services[index];
			string d = Options.getServiceIssuesFolder(s.Name);
			ArrayList fileNames = new ArrayList();
			ArrayList creationTimes = new ArrayList();

			// The old rows are disposed, not only removed, so their window handles are freed.
			ArrayList old_rows = new ArrayList(pMainScroll.Controls);
			pMainScroll.Controls.Clear();
			foreach(Control row in old_rows)
				row.Dispose();

			try
			{
				// Both unread (.npf) and read (.npfr) issues are collected; a missing folder
				// leaves the list empty.
				foreach(string fileName in Directory.GetFiles(d,"*.npf"))
				{
					creationTimes.Add(File.GetCreationTime(fileName));
					fileNames.Add(fileName);
				}
				foreach(string fileName in Directory.GetFiles(d,"*.npfr"))
				{
					creationTimes.Add(File.GetCreationTime(fileName));
					fileNames.Add(fileName);
				}
			}
			catch(Exception)
			{
			}
			// Swap sort by creation time, newest first, keeping each name paired with its time.
			for(int i = 0;i < creationTimes.Count - 1;i++)
				for(int j = i + 1;j < creationTimes.Count;j++)
				{
					if((DateTime)creationTimes[j] > (DateTime)creationTimes[i])
					{
						DateTime dtt = (DateTime)creationTimes[j];
						creationTimes[j] = creationTimes[i];
						creationTimes[i] = dtt;
						string fileName = (string)fileNames[j];
						fileNames[j] = fileNames[i];
						fileNames[i] = fileName;
					}
				}
			// Trimming starts from the end, so with max_issues_to_store at 10 and 12 files the two
			// oldest are deleted from disk.
			while(fileNames.Count > Options.max_issues_to_store)
			{
				File.Delete((string)fileNames[fileNames.Count - 1]);
				fileNames.RemoveAt(fileNames.Count - 1);
			}
			int control_index = 0;
			// Every queued message gets a row, whatever its service, each with delete as its only
			// action.
			for(int i = 0;i < lQueue.Items.Count;i++)
			{

				Message m = (Message)lQueue.Items[i];
					ItemControl ic = null;
					if(control_index < pMainScroll.Controls.Count)
					{
						ic = (ItemControl)pMainScroll.Controls[control_index];
					}
					else
					{
						ic = new ItemControl();
						ic.Height = ItemControl.HEIGHT;
						ic.Width = pMain.Width;
						pMainScroll.Controls.Add(ic);
						ic.Left = 0;
						ic.Top = ItemControl.HEIGHT * (pMainScroll.Controls.Count - 1);
						ic.MouseDown += new MouseEventHandler(this.Item_MouseDown);
					}
					ic.image = item_bitmaps[1];
					ic.line1 = m.parameters["title"].ToString();
					ic.line2 = m.GetIssueDate().ToString("dd-MMM-yy") +" Waiting...";
					ic.message = m;
					ic.actions = new int[]{ (int)FileActions.DELETE};
					ic.file = null;
					ic.Invalidate();
					control_index ++;
			}

			foreach(string fileName in fileNames)
			{
				// Group 1 is the title before the last space, and group 2 is two digits, three
				// word characters and two digits. Files that do not match get no row but were
				// still counted when trimming.
				Regex r = new Regex(@"(.*) (\d{2}-\w{3}-\d{2}).npfr?", RegexOptions.Compiled | RegexOptions.IgnoreCase);
				Match m = r.Match(Path.GetFileName(fileName));
				if(m.Success)
				{
					String title = m.Groups[1].ToString();
					String date = m.Groups[2].ToString();
					ItemControl ic = null;
					if(control_index < pMainScroll.Controls.Count)
					{
						ic = (ItemControl)pMainScroll.Controls[control_index];
					}
					else
					{
						ic = new ItemControl();
						ic.Height = ItemControl.HEIGHT;
						ic.Width = pMain.Width;
						pMainScroll.Controls.Add(ic);
						ic.Left = 0;
						ic.Top = ItemControl.HEIGHT * (pMainScroll.Controls.Count - 1);
						ic.MouseDown += new MouseEventHandler(this.Item_MouseDown);
					}
					ic.image = item_bitmaps[0];
					ic.line1 = title;
					ic.line2 = date;
					ic.file = fileName;
					ic.actions = new int[]{ (int)FileActions._READ, (int)FileActions.VOICE, (int)FileActions.DELETE};
					ic.message = null;
					ic.Invalidate();
					control_index ++;
				}
			}
			// Drops any rows beyond those filled in this pass.
			while(pMainScroll.Controls.Count > control_index)
			{
				pMainScroll.Controls.RemoveAt(pMainScroll.Controls.Count - 1);
			}
			if(current_issue_index > pMainScroll.Controls.Count - 1)
				current_issue_index = 0;
			pMainScroll.Top = 0;
			pMainScroll.Height = pMainScroll.Controls.Count * ItemControl.HEIGHT;
			sbMain.Minimum = 0;
			sbMain.Maximum = pMainScroll.Height;
			sbMain.LargeChange = pMain.Height - 10;
			// Reselects the previous row index, clamped to the new row count.
			list_SelectIndex(file_index);

		}

		private void cbService_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			list_Refresh();
		}

		/// <summary>
		/// The list panel moves up by the scroll value inside pMain.
		/// </summary>
		private void sbMain_ValueChanged(object sender, System.EventArgs e)
		{
			pMainScroll.Top = - sbMain.Value;
			pMain.Invalidate();
		}

		/// <summary>
		/// Each navigation key also has a digit and a letter alternative. Right and Left cycle the
		/// selected row's action with wraparound; for example, with 3 actions at index 0, Left
		/// gives (0 + 3 - 1) % 3 = 2. Return runs the current action.
		/// </summary>
		private void AlvaLin_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			switch(e.KeyCode)
			{
				case Keys.Down:
				case Keys.D8:
				case Keys.C:
					list_SelectIndex(file_index + 1);
					break;
				case Keys.Up:
				case Keys.D2:
				case Keys.R:
					list_SelectIndex(file_index - 1);
					break;
				case Keys.Right:
				case Keys.D6:
				case Keys.G:
					if(file_index >= 0 && file_index < pMainScroll.Controls.Count)
					{
						ItemControl item = (ItemControl)pMainScroll.Controls[file_index];
						item.action_index = (item.action_index + 1) % item.actions.Length;
						item.Invalidate();
					}
					break;
				case Keys.Left:
				case Keys.D4:
				case Keys.D:
					if(file_index >= 0 && file_index < pMainScroll.Controls.Count)
					{
						ItemControl item = (ItemControl)pMainScroll.Controls[file_index];
						item.action_index = (item.action_index + item.actions.Length - 1) % item.actions.Length;
						item.Invalidate();
					}
					break;
				case Keys.Return:
					if(file_index >= 0 && file_index < pMainScroll.Controls.Count)
					{
						ItemControl item = (ItemControl)pMainScroll.Controls[file_index];
						FileAction(item);
					}
					break;
				case Keys.D3:
				case Keys.D5:
				case Keys.D7:
				case Keys.E:
				case Keys.F:
					break;
			}
		}
		/// <summary>
		/// A tap on an unselected row selects it, and the row number comes from its Top divided by
		/// the row height. A tap inside an action box of the selected row runs that action.
		/// </summary>
		private void Item_MouseDown(object sender, MouseEventArgs e)
		{
			ItemControl item = (ItemControl)sender;
			if(item.selected)
			{
				for(int i = 0;i < item.actions.Length;i ++)
					if(item.GetActionRect(i).Contains(e.X, e.Y))
					{
						item.action_index = i;

						item.Refresh();
						FileAction(item);
						return;
					}
			}
			else
				list_SelectIndex(item.Top / ItemControl.HEIGHT);
		}
		private void AlvaLin_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
		}

		/// <summary>
		/// Reading renames the file to end in "r" and opens it in a modal PageViewer, with
		/// automatic updates held off meanwhile. Voice starts the media player on a stream address
		/// for the issue. Delete removes a stored file, or drops a queued message and its .xml
		/// file, after confirmation.
		/// </summary>
		private void FileAction(ItemControl item)
		{
			MobileNewspaperFile file = null;
			switch(item.actions[item.action_index])
			{
				case (int)FileActions._READ:
				{
					if(!item.file.EndsWith("r"))
					{
						File.Move(item.file,item.file + "r");
						item.file = item.file + "r";
						item.Invalidate();
					}
					file = new MobileNewspaperFile();
					if(file.Open(item.file))
					{
						PageViewer pv = new PageViewer(file);
						do_not_do_update = true;
						pv.ShowDialog();
						do_not_do_update = false;
						file = null;
						pv = null;
						GC.Collect();
					}
					else
						MessageBox.Show("Cannot open file...","Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation,MessageBoxDefaultButton.Button1);
					break;
				}
				case (int)FileActions.VOICE:
				{
					if(cbService.SelectedIndex >= 0)
					{
						string app = "\\windows\\wmplayer.exe";
						string url = ((Service)Options.services[cbService.SelectedIndex]).Url;
						if(url.ToLower().StartsWith("https:"))
							url = url.Remove(4,1);
						file = new MobileNewspaperFile();
						if(file.Open(item.file))
						{
							string issue_id = file.getIssueId();
							string full_url = url+"/brarevik/services/mr.ashx?issue="+issue_id;
							ProcessManager.CreateProcess(app, 
								full_url,null);
							file = null;
							GC.Collect();
						}
					}
					break;
				}
				case (int)FileActions.DELETE:
				{
					if(item.file != null)
					{
						if(MessageBox.Show("Are you sure you want to delete '"+item.line1+"' "+item.line2+" ?","Confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)== DialogResult.Yes)
						{
							File.Delete(item.file);
							this.list_Refresh();
						}
					}
					else
					{
						if(MessageBox.Show("Are you sure you DO NOT want to download '"+item.line1+"' "+item.line2+" ?","Confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)== DialogResult.Yes)
						{
							// A message that is downloading right now is dropped only after the
							// whole run is cancelled.
							if(item.message == status_params.message)
							{
								if(MessageBox.Show("The message is currently downloading. Do you want to cancel the downloading process ?","Confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!= DialogResult.Yes)
									break;
								error_text = "";
								CancelProcess();
								showStatusPanel(false);
							}
							lQueue.Items.Remove(item.message);
							File.Delete(item.message.message_file_name);
							this.list_Refresh();
						}
					}
					break;
				}
			}
		}

		/// <summary>
		/// Rebuilds the Online submenu with one item per service, each carrying its service, and
		/// enables the menu only when there is at least one.
		/// </summary>
		private void BuildOnLineMenu()
		{
			menuOnLine.MenuItems.Clear();
			foreach(Service s in Options.services)
			{
				MenuItemWithParam mi = new MenuItemWithParam(s);
				mi.Text = s.Name;
				mi.Click += new EventHandler(menuOnLine_Click);
				menuOnLine.MenuItems.Add(mi);
			}
			menuOnLine.Enabled = menuOnLine.MenuItems.Count > 0;
		}

		/// <summary>
		/// Opens the service Url in the browser.
		/// </summary>
		private void menuOnLine_Click(object sender, System.EventArgs e)
		{
			MenuItemWithParam mi = sender as MenuItemWithParam;
			if(mi != null)
			{
				Service s = (Service)mi.getParam();
				string app = "\\windows\\iexplore.exe";
				string url = s.Url;
				ProcessManager.CreateProcess(app, 
					url ,null);
			}

		}

		/// <summary>
		/// Starts a run only when none is active, and disables the menu item until CancelProcess
		/// enables it again.
		/// </summary>
		private void menuUpdate_Click(object sender, System.EventArgs e)
		{
			if(status == ES.INIT) 
			{
				setStatus("",0);
				showStatusPanel(true);
				service_index = 0;
				PreventSleeping(true);
				menuUpdate.Enabled = false;
				SendRequestForTheList();
			}
		}
		/// <summary>
		/// Starts the media player on a stream address built from the issue and article ids.
		/// </summary>
		public static void startSpeechStream(string issue, string article_id, string language)
		{
				string app = "\\windows\\wmplayer.exe";
				string url = "http://www.newsservice.example/brarevik/services/mr.ashx?issue="+issue+"&articleId="+article_id;
				ProcessManager.CreateProcess(app, url,null);
		}

		/// <summary>
		/// Power Managment
		/// </summary>
		private void PreventSleeping(bool mode)
		{
			try
			{
				timerKeepPower.Enabled = mode;
				if(mode)
				{
					SetSystemPowerState(IntPtr.Zero,0x00010000,0);
					
				}
			}
			catch{}
		}


		/// <summary>
		/// Repeats the power call every 9000 ms while a run is active.
		/// </summary>
		private void timerKeepPower_Tick(object sender, System.EventArgs e)
		{
			try
			{
				SetSystemPowerState(IntPtr.Zero,0x00010000,0);

			}
			catch{}
		}

		private void menuAbout_Click(object sender, System.EventArgs e)
		{
			string aboutText =
				String.Format("Version: {0}\n\rCopyright 2006 (c) IxleRio Inc.", Options.getVersion());
			System.Windows.Forms.MessageBox.Show(aboutText, "AlvaLin Mobile", MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
		}

		/// <summary>
		/// Ordering uses the same subscription dialog as the service parameters button.
		/// </summary>
		private void menuOrder_Click(object sender, System.EventArgs e)
		{
			this.pbServiceParams_Click(sender,e);
		}

		/// <summary>
		/// An automatic run needs all of these: auto_update on, the connection check passed, the
		/// interval since the last list request passed, no reading dialog open and no run active.
		/// </summary>
		private void timerUpdate_Tick(object sender, System.EventArgs e)
		{
			if(Options.auto_update && isConnectionAllowedForAutoUpdate() && 
				list_update.AddMinutes(Options.auto_update_minutes) < DateTime.Now
				&& !do_not_do_update 
				&& status == ES.INIT )
			{
				PreventSleeping(true);
				setStatus("",0);
				showStatusPanel(true);
				service_index = 0;
				SendRequestForTheList();
			}
		}
		/// <summary>
		/// To check is connection will cause GPRS use
		/// </summary>
		private bool isConnectionAllowedForAutoUpdate()
		{
			if(Options.allow_automatic_GPRS)
				return true;
			bool result = false;
			try
			{
				int size = 0;
				int returnVal = GetAdaptersInfo(null, ref size);

				switch(returnVal)
				{
					case 0:
					case 111:
					{
						byte[] buffer = new byte[size];
						returnVal = GetAdaptersInfo(buffer, ref size);
						if(returnVal != 0)
							throw new Exception("Error invoking GetAdaptersInfo() : " + returnVal);
						else
						{
							string eth = "";
							for(int i = 8;buffer[i] != 0;i++)
								eth += (char)buffer[i];
							string ip = "";
							for(int i = 268;buffer[i] != 0;i++)
								ip += (char)buffer[i];
							string pnp = "";
							for(int i = 432;buffer[i] != 0;i++)
								pnp += (char)buffer[i];
							int hwType = buffer[416];
							result = eth.IndexOf("Cellular") >= 0 || hwType == 23;
					
							return ! result;
						}
					}
					default:
						throw new Exception("Error invoking GetAdaptersInfo() : " + returnVal);
				}
			}
			catch(Exception e)
			{
				System.Windows.Forms.MessageBox.Show("Error:"+e.Message);
			}
			return !result;
		}

		/// <summary>
		/// The static search settings are reset before the dialog opens. The chosen file is renamed
		/// to end in "r" if it is not already, then opened at the page of the search hit.
		/// </summary>
		private void menuSearch_Click(object sender, System.EventArgs e)
		{
			SearchResults sr = new SearchResults();
			SearchResults.doc = null; // XML document (results)
			SearchResults.all_issues = true;

			if(sr.ShowDialog() == DialogResult.OK)
			{
				if(!sr.result_item.file.EndsWith("r"))
				{
					if(File.Exists(sr.result_item.file))
					{
						File.Move(sr.result_item.file,sr.result_item.file + "r");
					}
					sr.result_item.file = sr.result_item.file + "r";
				}
				MobileNewspaperFile file = new MobileNewspaperFile();
				if(file.Open(sr.result_item.file))
				{
					PageViewer pv = new PageViewer(file);
					do_not_do_update = true;
					pv.start_page = sr.result_item.page;
					pv.ShowDialog();
					do_not_do_update = false;
					file = null;
					pv = null;
					GC.Collect();
				}
				else
					MessageBox.Show("Cannot open file...","Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation,MessageBoxDefaultButton.Button1);

			}
		}

		/// <summary>
		/// Forwards keys so list navigation still works while the service box has focus.
		/// </summary>
		private void cbService_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			AlvaLin_KeyDown(sender,e);
		}
	}
}
