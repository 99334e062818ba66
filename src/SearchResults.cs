/*
 * Searches newspaper issue XML for a query on a worker thread and lists the matching articles.
 * menuNewSearch_Click takes the query from a dialog, clears the shared result list and starts run
 * on a new thread. run hands each issue to processIssue: either every .npf and .npfr file in each
 * service folder, or just the current doc. processIssue does a case-insensitive substring match
 * over each article's title, text and file contents. The worker posts progress and final text
 * through new_text and RefreshDelegate, so the viewer is only touched on the UI thread. Results
 * sit in the static p, so a new form shows the previous search again.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;


namespace PelraRa
{
	/// <summary>
	/// Summary description for SearchResults.
	/// </summary>
	public class SearchResults : Form
	{
		/// <summary>
		/// These statics outlive the form; doc is only searched when all_issues is false.
		/// </summary>
		static public MobileNewspaperFile doc=null;
		static public string query;
		static public bool all_issues=true;

		private VScrollBar sbViewer;
		// threading

		Thread thread;
		/// <summary>
		/// Both flags are shared by the UI and worker threads: the worker polls request_to_stop,
		/// and thread_is_done drives the menu state and whether closing is allowed.
		/// </summary>
		bool thread_is_done=true;
		bool request_to_stop=false;
		public SearchItem result_item = null;
		static public SearchResults_parameters p = new SearchResults_parameters();
		static public string new_text="";


		/// <summary>
		/// The worker passes this to Invoke so that RefreshCallProc runs on the UI thread.
		/// </summary>
		public EventHandler RefreshDelegate;
		public SearchResults()
		{
			p.me=this;

			RefreshDelegate=new EventHandler(RefreshCallProc);

			InitializeComponent();
			viewer=new ViewerControl(sbViewer);
			viewer.BackColor=sbViewer.BackColor=Color.White;
			viewer.ForeColor=sbViewer.ForeColor=Color.Black;

			
			viewer.onAnchor+=new ViewerControl.AnchorEvent(onAnchor);
			
			viewer.READ_LINE=0;
			viewer.MARGIN=2;
			Controls.Add(viewer);
		}

		
		void StopWorkingThread()
		{
			// stop an old thread
			request_to_stop=true;
		}
		

		/// <summary>
		/// Shows whatever new_text the worker last wrote, and flips the two menu items according to
		/// thread_is_done.
		/// </summary>
		void RefreshCallProc(object sender, EventArgs e)
		{
			{
				viewer.set_text(new_text);
				menuNewSearch.Enabled = thread_is_done;
				menuStop.Enabled = !thread_is_done;
			}
		}



		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}

		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.MenuItem menuNewSearch;
		private System.Windows.Forms.MenuItem menuStop;
		public ViewerControl viewer;

		private void InitializeComponent()
		{
			this.sbViewer = new System.Windows.Forms.VScrollBar();
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.menuNewSearch = new System.Windows.Forms.MenuItem();
			this.menuStop = new System.Windows.Forms.MenuItem();
			// 
			// sbViewer
			// 
			this.sbViewer.Location = new System.Drawing.Point(192, 8);
			this.sbViewer.Maximum = 91;
			this.sbViewer.Size = new System.Drawing.Size(13,248);
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.Add(this.menuNewSearch);
			this.mainMenu1.MenuItems.Add(this.menuStop);
			// 
			// menuNewSearch
			// 
			this.menuNewSearch.Text = "New Search";
			this.menuNewSearch.Click += new System.EventHandler(this.menuNewSearch_Click);
			// 
			// menuStop
			// 
			this.menuStop.Text = "Stop";
			this.menuStop.Click += new System.EventHandler(this.menuStop_Click);
			// 
			// SearchResults
			// 
			this.ClientSize = new System.Drawing.Size(634, 464);
			this.Controls.Add(this.sbViewer);
			this.Menu = this.mainMenu1;
			this.Text = "Search Results";
			this.Resize += new System.EventHandler(this.SearchResults_Resize);
			this.Closing += new System.ComponentModel.CancelEventHandler(this.SearchResults_Closing);
			this.Load += new System.EventHandler(this.SearchResults_Load);
			this.Closed += new System.EventHandler(this.SearchResults_Closed);

		}

		private void SearchResults_Load(object sender, System.EventArgs e)
		{
			SearchResults_Resize(this, e);
			viewer.Focus();
			menuNewSearch.Enabled = true;
			menuStop.Enabled = false;
			
			// Results kept in p from an earlier search are shown again; with none, the query
			// dialog opens at once.
			if(p.found.Count>0)
			{
				viewer.set_text( build_results(p.found) );
			}
			else
			{
				menuNewSearch_Click(this,null);
			}
		}

		private void SearchResults_Resize(object sender, EventArgs e)
		{
			viewer.Top=0;
			viewer.Height=Height;
			viewer.Width=Width-sbViewer.Width;
			viewer.Left=0;

			sbViewer.Top=viewer.Top;
			sbViewer.Height=viewer.Height;
			sbViewer.Left=Width-sbViewer.Width;
		}
		
		public void processIssue(MobileNewspaperFile doc, string file)
		{
			string title = doc.xml.DocumentElement.GetAttribute("title");
			string date = doc.xml.DocumentElement.GetAttribute("date");

			XmlDocument d = doc.xml;
			foreach(XmlNode articles_group in d.DocumentElement.ChildNodes)
			{
				// для каждой группы статей
				if(articles_group.Name!="articles")
					continue;

				// для каждой статьи
				foreach(XmlNode node in articles_group.ChildNodes)
				{
					// Stop is checked once per article, so a request takes effect within one
					// article.
					if(request_to_stop)
						return;
					// node - элемент
					if(node.Name=="article")
					{
						// для начала ищем только по заголовку
						string a=node.Attributes["title"].Value;
						new_text="Searching...(found "+p.found.Count+" articles)\r\n\r\n" +
											"Newspaper:\r\n<b>"+title+"</b>\r\n<b>"+date+"</b>\r\n\r\n"+
								"Article: \r\n<b>"+a+"</b>\r\n";
						this.Invoke(this.RefreshDelegate);
						// for each node
						string s=a;
						int page=0;
						// s holds the title and every text or file child, one per line. An empty
						// query matches every article, since IndexOf("") is 0.
						foreach(XmlNode articleObj in node.ChildNodes)
						{
							if(articleObj.Name=="text")
								s+="\n"+articleObj.InnerText;
							else if(articleObj.Name=="file")
								s+="\n"+doc.getResource(articleObj.InnerText, false);
							else if(articleObj.Name=="regions")
							{
								// ищем первый регион, чтобы определить страницу
								foreach(XmlNode regionObj in articleObj.ChildNodes)
								{
									if(regionObj.Name=="region")
									{
										// Region page numbers are 1-based and stored 0-based, so
										// page "3" gives 2. An article with no region keeps page
										// 0.
										page=Int32.Parse(regionObj.Attributes["page"].Value)-1;
										break;
									}
								}
							}
						}
						
						// проверяем, есть ли вхождение нашей строки в заголовок или текст
						if(s.ToLower().IndexOf(query.ToLower())>=0)
						{
							// положительный результат, добавляем в результаты
							SearchItem si=new SearchItem();
							si.page=page;
							si.file=file;
							si.title=title;
							si.date=date;
							si.article=a;
							p.found.Add(si);
						}
					}
				}
			}
		}

		public void run()
		{
			thread_is_done=false;
			string error="";
			try
			{
				// if we need to search all issues
				if(all_issues)
				{
					bool stopped=false;
					foreach(Service service in Options.services)
					{
						// construct path to folder with issues
						string folder=Options.getServiceIssuesFolder(service.Name);
						// search all npf files
						MobileNewspaperFile d=new MobileNewspaperFile();
						// One document object is reopened for each file. A file that fails to open
						// is skipped, but the stop check still runs after it.
						foreach(string file in Directory.GetFiles(folder,"*.npf"))
						{
							if(d.Open(file, false))
								processIssue(d, file);
							if(request_to_stop)
							{
								stopped=true;
								break;
							}
						}
						if(stopped)
							break;
						foreach(string file in Directory.GetFiles(folder,"*.npfr"))
						{
							if(d.Open(file, false))
								processIssue(d, file);
							if(request_to_stop)
							{
								stopped=true;
								break;
							}
						}
						if(stopped)
							break;
					}
				}
				else
				{
					// file is null here, so matches from the current issue carry a null
					// SearchItem.file.
					if(doc!=null)
						processIssue(doc, null);
				}
			}
			catch(Exception e)
			{
				// A search that fails part-way says so under what it found.
				error="\n Search stopped: "+e.Message;
			}

			new_text="";
			// The results found so far are kept and shown even after a stop or an error.
			new_text=build_results(p.found)+error;
			thread_is_done=true;
			if(request_to_stop)
				new_text+="\n Aborted by user...";
			// Goes through p.me, the form that started this search.
			p.me.Invoke(p.me.RefreshDelegate);
		}

		private string build_results(ArrayList r)
		{
			string result="";

			if(r.Count==0)
				result="No issue found.\n";
			else
			{
				// onAnchor uses its argument as an index into p.found, in the same order as the
				// items written here.
				foreach(SearchItem si in r)
					result+=string.Format("<b>{0} {1}</b>\n<a>{2}</a><hr>", si.title, si.date, si.article);

			}

			
			return result;
		}

		private void onAnchor(int i)
		{
			// An index past the end of the list is ignored and the form stays open.
			if(i<p.found.Count)
			{
				result_item=(SearchItem)p.found[i];
				this.DialogResult=DialogResult.OK;
				Close();
			}
		}

		private void SearchResults_Closed(object sender, System.EventArgs e)
		{

		}

		private void menuStop_Click(object sender, System.EventArgs e)
		{
			request_to_stop=true;
		}

		private void menuNewSearch_Click(object sender, System.EventArgs e)
		{
			SearchQuery q=new SearchQuery();
			q.all_issues=all_issues;
			// Cancelling the dialog leaves the previous results and state untouched.
			if(q.ShowDialog()==DialogResult.OK)
			{
				query=q.query;
				all_issues=q.all_issues;
				viewer.set_text( "Searching..." );
				// The list is cleared before the thread starts, since the worker appends to it.
				p.found.Clear();

				thread=new Thread(new ThreadStart(run));
				menuNewSearch.Enabled=false;
				menuStop.Enabled=true;
				request_to_stop=false;
				// Set before the start, so a close in the meantime is refused as well.
				thread_is_done=false;
				thread.Start();
				viewer.Focus();
			}
		}

		/// <summary>
		/// While the worker runs, closing is refused but stop is requested; a later close succeeds
		/// once run has finished.
		/// </summary>
		private void SearchResults_Closing(object sender, CancelEventArgs e)
		{
			request_to_stop=true;
			e.Cancel=!thread_is_done;
		}

	}

	/// <summary>
	/// Структура с результатом поиска
	/// </summary>
	public class SearchItem
	{
		/// <summary>
		/// Zero-based page index taken from the article's first region.
		/// </summary>
		public int page;
		public string file;
		public string title;
		public string date;
		public string article;
	}

	public class SearchResults_parameters
	{
		/// <summary>
		/// Each new SearchResults sets this in its constructor.
		/// </summary>
		public SearchResults me;
		public string results="";
		public ArrayList found = new ArrayList();
	}
}
