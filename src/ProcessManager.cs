using System;
using System.Runtime.InteropServices;
namespace PelraRa
{
 public class ProcessManager
 {
  #region External Constants

  //ToolHelp Constants
  private const int TH32CS_SNAPPROCESS = 0x00000002;

  //Others
  private const int PROCESS_TERMINATE = 0x0001;
  private const int INVALID_HANDLE_VALUE = -1;

  #endregion

  #region External Declarations

  // Low level declarations ---------
  
  // TOOLHELP.DLL ------
  [DllImport("toolhelp.dll")]
  public static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint processid);
  [DllImport("toolhelp.dll")]
  public static extern int CloseToolhelp32Snapshot(IntPtr handle);
  [DllImport("toolhelp.dll")]
  public static extern int Process32First(IntPtr handle, byte[] pe);
  [DllImport("toolhelp.dll")]
  public static extern int Process32Next(IntPtr handle, byte[] pe);

  // CoreDLL -------- 
  [DllImport("coredll.dll")]
  private extern static IntPtr OpenProcess(int flags, bool fInherit, int PID);
  [DllImport("coredll.dll")]
  private extern static bool TerminateProcess(IntPtr hProcess, uint ExitCode);
  [DllImport("coredll.dll")]
  private extern static bool CloseHandle(IntPtr handle);
  [DllImport("CoreDll.dll")]
  private extern static int GetLastError();
  [DllImport("CoreDll.dll")]
  private extern static int WaitForSingleObject(IntPtr Handle, int Wait);
  [DllImport("coredll.dll", SetLastError = true)]
  private extern static bool CreateProcess(string imageName, string cmdLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, bool boolInheritHandles, int dwCreationFlags, IntPtr lpEnvironment, IntPtr lpszCurrentDir, byte[] si, ProcessInfo pi);


  #endregion

  /// <summary>
  /// Creates and start a Windows CE process.
  /// </summary>
  public static bool CreateProcess(String ExeName, String CmdLine, ProcessInfo pi)
  {
   // Handles that the caller did not ask for are closed once the process has started.
   bool close_handles = pi == null;
   if (pi == null)
   {
    pi = new ProcessInfo();
   }
   // The 128-byte array serves as the startup-information buffer passed to the native call.
   byte[] sia = new byte[128];
   // The native call's result is returned: false when the process did not start.
   bool started = CreateProcess(ExeName, CmdLine, IntPtr.Zero, IntPtr.Zero, false, 0, IntPtr.Zero, IntPtr.Zero, sia, pi);
   if (started && close_handles)
   {
    CloseHandle(pi.hProcess);
    CloseHandle(pi.hThread);
   }
   return started;
  }

 }
}
