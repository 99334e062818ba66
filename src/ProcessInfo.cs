using System;
using System.Runtime.InteropServices;

namespace PelraRa
{
	/// <summary>
	/// What CreateProcess fills in about the process it started.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public class ProcessInfo
	{
		public IntPtr hProcess;
		public IntPtr hThread;
		public int dwProcessID;
		public int dwThreadID;
	}
}
