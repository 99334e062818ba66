using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using PelraRa;

namespace PelraRa.Tests
{
	public delegate void FormAction(Form f);

	/// <summary>
	/// Runs the program's forms on a thread of their own and answers the windows they open, in
	/// the order the test expects them, as a user would.
	/// </summary>
	public class Ui
	{
		static ArrayList steps = new ArrayList();
		static Exception failure;
		static System.Windows.Forms.Timer timer;

		class Step
		{
			public string form_type;
			public FormAction action;
		}

		/// <summary>
		/// When a window of that class (MessageBoxForm for a message box) is open on top, act.
		/// </summary>
		public static void When(string form_type, FormAction action)
		{
			Step s = new Step();
			s.form_type = form_type;
			s.action = action;
			steps.Add(s);
		}

		/// <summary>
		/// Runs body on a UI thread; fails if it throws, if a step throws, or if a step is left.
		/// </summary>
		public static void Run(ThreadStart body)
		{
			failure = null;
			if (!handling)
			{
				Application.ThreadException += new ThreadExceptionEventHandler(Failed);
				handling = true;
			}
			Thread t = new Thread(new ThreadStart(delegate
			{
				// Mono's WinForms context posts to a control of the first UI thread, which has ended
				// when a later run starts: the web requests' inner continuations would then never
				// run. The program has one UI thread; each run here has its own, with no context.
				WindowsFormsSynchronizationContext.AutoInstall = false;
				timer = new System.Windows.Forms.Timer();
				timer.Interval = 100;
				timer.Tick += new EventHandler(Tick);
				timer.Start();
				try { body(); }
				catch (Exception e) { if (failure == null) failure = e; }
				timer.Stop();
				// Mono's finalizer of an undisposed form fails at exit, so each is disposed here.
				foreach (Form f in seen)
					if (!f.IsDisposed)
						f.Dispose();
				seen.Clear();
			}));
			t.SetApartmentState(ApartmentState.STA);
			t.Start();
			if (!t.Join(60000))
			{
				t.Abort();
				failure = new Exception("timed out; steps left: " + steps.Count);
			}
			if (failure == null && steps.Count > 0)
				failure = new Exception("a window never opened: " + ((Step)steps[0]).form_type);
			steps.Clear();
			if (failure != null)
				throw new Exception("UI run failed", failure);
		}

		static bool handling;
		static Form posted;
		static ArrayList answered = new ArrayList();
		static ArrayList seen = new ArrayList();

		static void Failed(object sender, ThreadExceptionEventArgs e)
		{
			Fail(e.Exception);
		}

		static void Fail(Exception ex)
		{
			if (failure == null) failure = ex;
			steps.Clear();
			foreach (Form f in new ArrayList(Application.OpenForms))
				f.Close();
		}

		static void Tick(object sender, EventArgs e)
		{
			Form top = null;
			foreach (Form f in Application.OpenForms)
			{
				if (!seen.Contains(f))
					seen.Add(f);
				if (f.Visible)
					top = f;
			}
			if (steps.Count == 0)
				return;
			Step s = (Step)steps[0];
			if (top == null || top == posted || answered.Contains(top) || top.GetType().Name != s.form_type)
				return;
			steps.RemoveAt(0);
			// Run outside the tick, so that the timer goes on ticking in any window it opens.
			Form form = posted = top;
			form.BeginInvoke(new MethodInvoker(delegate
			{
				posted = null;
				try { s.action(form); }
				catch (Exception ex) { Fail(ex); }
			}));
		}

		public static object Get(object o, string field)
		{
			Type t = o.GetType();
			while (t != null)
			{
				FieldInfo fi = t.GetField(field, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
				if (fi != null)
					return fi.GetValue(o);
				t = t.BaseType;
			}
			throw new MissingFieldException(o.GetType().Name, field);
		}

		public static object Call(object o, string method, params object[] args)
		{
			Type t = o as Type;
			if (t == null) t = o.GetType();
			MethodInfo mi = null;
			foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public))
				if (m.Name == method && m.GetParameters().Length == args.Length)
					mi = m;
			try { return mi.Invoke(o is Type ? null : o, args); }
			catch (TargetInvocationException e) { throw e.InnerException; }
		}

		public static void Click(object o, string menu)
		{
			((MenuItem)Get(o, menu)).PerformClick();
		}

		public delegate bool Condition();

		/// <summary>
		/// Lets the forms run until condition holds, for 30 seconds at the most.
		/// </summary>
		public static void Until(Condition condition)
		{
			DateTime end = DateTime.Now.AddSeconds(30);
			while (!condition() && DateTime.Now < end)
			{
				Application.DoEvents();
				Thread.Sleep(20);
			}
		}

		/// <summary>
		/// Lets the main window's update run until it ends.
		/// </summary>
		public static void WaitForUpdate(Form main)
		{
			WaitForState(main, "INIT");
			Application.DoEvents();
		}

		/// <summary>
		/// Lets the main window's update run until it reaches that state and its thread has let
		/// go of the window.
		/// </summary>
		public static void WaitForState(Form main, string state)
		{
			Until(delegate { return Get(main, "status").ToString() == state && Free(main); });
		}

		/// <summary>
		/// True when no thread of the update run holds the main window, which its callbacks lock.
		/// A request that completes at once runs the next step on the same thread, inside the
		/// lock, and that thread may still have a list refresh to hand to the window.
		/// </summary>
		static bool Free(Form main)
		{
			if (!Monitor.TryEnter(main))
				return false;
			Monitor.Exit(main);
			return true;
		}

		public static string MessageText(Form box)
		{
			return (string)Get(box, "msgbox_text");
		}

		/// <summary>
		/// Answers a message box and keeps its text in the list given.
		/// </summary>
		public static void Answer(ArrayList texts, DialogResult answer)
		{
			When("MessageBoxForm", delegate(Form f)
			{
				texts.Add(MessageText(f));
				answered.Add(f);
				f.DialogResult = answer;
			});
		}

		/// <summary>
		/// A fresh settings folder for the program: Options.init reads it from here.
		/// </summary>
		public static string NewHome()
		{
			string home = Path.Combine(Path.GetTempPath(), "alvalin-test-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(home);
			typeof(Options).GetField("folder", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, home);
			typeof(Options).GetField("client_number", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
			Options.my_country = null;
			Options.max_issues_to_store = 10;
			Options.max_issues_at_once = 5;
			Options.update_on_start = Options.auto_update = Options.allow_automatic_GPRS = false;
			Options.auto_update_minutes = 120;
			return home;
		}

		/// <summary>
		/// Starts the program as its Main does; returns when its main window is closed.
		/// </summary>
		public static void Main()
		{
			Call(typeof(AlvaLin), "Main");
		}
	}
}
