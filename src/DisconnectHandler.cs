using System;
using System.Runtime.InteropServices;
using System.Collections;
using System.Diagnostics;
using System.IO;


namespace WelsaRio
{
	/// <summary>
	/// Logs off the terminal session of a watched application when it is no longer usable.
	/// </summary>
	class DisconnectHandler
	{
		// **********************************************************
		// Important!
		// This program does not have a user interface 
		// and must be run from the command line.
		// It watches the session of the given process and forces
		// a log-off when the session is disconnected, the process
		// loses its main window or exits, or an error reporting
		// process shows up in the same session.
		// **********************************************************

		public enum WTS_CONNECTSTATE_CLASS 
		{
			WTSActive,              // User logged on to WinStation
			WTSConnected,           // WinStation connected to client
			WTSConnectQuery,        // In the process of connecting to client
			WTSShadow,              // Shadowing another WinStation
			WTSDisconnected,        // WinStation logged on without client
			WTSIdle,                // Waiting for client to connect
			WTSListen,              // WinStation is listening for connection
			WTSReset,               // WinStation is being reset
			WTSDown,                // WinStation is down due to error
			WTSInit                 // WinStation in initialization
		}

		internal const int EWX_LOGOFF = 0;
		/// <summary>
		/// EWX_LOGOFF is zero, so passing EWX_FORCE alone requests a forced log-off that does not
		/// wait for applications to close.
		/// </summary>
		internal const int EWX_FORCE = 4;


		[DllImport("kernel32.dll")]
		static extern bool ProcessIdToSessionId(uint dwProcessId, out uint pSessionId);

		[DllImport("User32.Dll")]
		static extern int ExitWindowsEx (int uFlags, int dwReserved );
		[DllImport("wtsapi32.dll")]
		static extern IntPtr WTSOpenServer([MarshalAs(UnmanagedType.LPStr)] String pServerName);
		[DllImport("wtsapi32.dll")]
		static extern void WTSCloseServer(IntPtr hServer);

		[DllImport("wtsapi32.dll")]
		static extern Int32 WTSEnumerateSessions(
			IntPtr hServer,
			[MarshalAs(UnmanagedType.U4)] Int32 Reserved,
			[MarshalAs(UnmanagedType.U4)] Int32 Version,
			ref IntPtr ppSessionInfo,
			[MarshalAs(UnmanagedType.U4)] ref Int32 pCount);


		[DllImport("wtsapi32.dll")]
		static extern void WTSFreeMemory(IntPtr pMemory);

		struct WTS_SESSION_INFO
		{
			public Int32 SessionID;

			[MarshalAs(UnmanagedType.LPStr)]
			public String pWinStationName;

			public WTS_CONNECTSTATE_CLASS State;
		} 

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		/// <param name="args">Command-line args: id of the watched process, and whether disconnects are allowed without log-off</param>


		[STAThread]

		public static void Main(string[] args)
		{

			// A process id and the clean-logoff flag must
			// be specified, or this application will end
			if ( args.Length != 2 )
				return;

			// A malformed id, or one with no running process, throws here and ends the program.
			int pid = int.Parse(args[0]);

			Process process = Process.GetProcessById(pid);
			bool cleanLogoff = bool.Parse(args[1]);

			uint mySession;
			// The session is read once at start, and every later check compares against this id.
			ProcessIdToSessionId((uint)pid, out mySession);

			while (true) {

				ArrayList sessions = ListSessions(System.Environment.MachineName);
				foreach (WTS_SESSION_INFO session in sessions)
				{
					if (session.SessionID == (int)mySession)
					{
						// An exception here (the process gone, say) is logged and logs off, and the
						// crash-reporter checks below still run on every pass.
						try
						{
							// The window and exit state are read anew on each pass.
							process.Refresh();

							// If disconnects are allowed, a disconnected session falls through to
							// the window and exit checks instead.
							if (session.State == WTS_CONNECTSTATE_CLASS.WTSDisconnected && !cleanLogoff)
							{
								log("Session " + mySession + ": WTS Disconnected");
								ExitWindowsEx(EWX_FORCE, 0);
							}
							else if (process.MainWindowHandle == IntPtr.Zero)
							{
								log("Session " + mySession + ": MainWindowHandle NULL");
								ExitWindowsEx(EWX_FORCE, 0);
							}
							else if (process.HasExited)
							{
								log("Sesssion " + mySession + ": application exited");
								ExitWindowsEx(EWX_FORCE, 0);
							}

						}
						catch (Exception ex)
						{
							log("Session " + mySession + ": " + ex.Message);
							ExitWindowsEx(EWX_FORCE, 0);
						}

						// These checks run on every pass, whatever the branches above did.
						if (checkAppRunning((int)mySession, "WerFault"))
						{
							ExitWindowsEx(EWX_FORCE, 0);
						}

						if (checkAppRunning((int)mySession, "dwwin"))
						{
							ExitWindowsEx(EWX_FORCE, 0);
						}
						if (checkAppRunning((int)mySession, "dw20"))
						{
							ExitWindowsEx(EWX_FORCE, 0);
						}

					}
				}

				// The session list is rebuilt and checked every two seconds.
				System.Threading.Thread.Sleep(2000);
			}
		}

		private static bool checkAppRunning(int sessionId, string name)
		{
			try 
			{
				// Get all instances of the named process
				Process[] procs = Process.GetProcessesByName(name);

				// Check that any exist
				if (procs != null && procs.Length > 0)
				{
					foreach (Process proc in procs)
					{
						uint processSessionId;
						ProcessIdToSessionId((uint)proc.Id, out processSessionId);

						// Check if the process is running in the watched session
						if (sessionId == processSessionId)
						{
							log("Session " + sessionId + ": WerFault process detected");
							return true;
						}
					}
				}
			} 
			catch (Exception ex)
			{}

			return false;
		}

		private static void log(string s)
		{
			try
			{
				// The file is appended to and closed on each call. A missing folder or a locked
				// file only loses that line.
				StreamWriter sw = new StreamWriter(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\ValnoTo\\dc.log", true);
				sw.WriteLine(DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss.fff") + ": " + s);
				sw.Close();

			} catch (Exception e) {} // just ignore errors, this is just for debugging
		}


		private static IntPtr OpenServer(String Name)
		{
			return WTSOpenServer(Name);
		}
	
		private static void CloseServer(IntPtr ServerHandle)
		{
			WTSCloseServer(ServerHandle);
		}

		private static ArrayList ListSessions(String ServerName)
		{
			IntPtr server = IntPtr.Zero;
			ArrayList ret = new ArrayList();
			
			try
			{
				server = OpenServer(ServerName);

				IntPtr ppSessionInfo = IntPtr.Zero;

				Int32 Count = 0;

				Int32 dataSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));

				// Reserved must be 0 and Version must be 1 for this call.
				Int32 returnValue = WTSEnumerateSessions(
					server, 
					0, 
					1, 
					ref ppSessionInfo,
					ref Count);

				// The entries lie back to back, so the address is stepped by the marshaled struct
				// size. A 64-bit integer holds the address on either pointer width.
				Int64 current = (Int64)ppSessionInfo;

				// A nonzero return means success. Only then is the buffer filled and freed.
				if (returnValue != 0)
				{
					for (int i=0; i<Count; i++)
					{
						WTS_SESSION_INFO si;
						// This copies each entry into a managed value, so the list stays valid
						// after the native buffer is released.
						si = (WTS_SESSION_INFO)Marshal.PtrToStructure((System.IntPtr)current, typeof(WTS_SESSION_INFO));
						current += dataSize;

						ret.Add(si);
					}
					// Release memory above
					WTSFreeMemory(ppSessionInfo);
				}
			}
			catch(Exception ex)
			{
				throw(ex);
			}
			finally
			{
				CloseServer(server);
			}
			return ret;
		}
	}
}
