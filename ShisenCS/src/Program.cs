using System;
using System.Windows.Forms;
using ShisenTS;
using ShisenDLL;

namespace ShisenCS
{
	static class Program
	{
		// flags, test and see if DLLs are correct versions
		static bool nls = false;
		static bool ts = false;

		public static MyShisenWindow myWindow;

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main()
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			
			// test if DLL correct version
			try {
				// Any exception from the version probe, including a failure to load the assembly,
				// leaves nls false, so the window still opens without that library.
				checkDLL();	// throws if wrong version here.
				nls = true;
			} catch {
				// wrong version and back in Main().
				nls = false;
			}

			// The second library is checked on its own, so one failing does not hide the result of
			// the other.
			try {
				checkTS();
				ts = true;
			}catch {
				ts = false;
			}
			
			// The window gets both flags and is kept in a public static field for other code to
			// reach.
			myWindow = new MyShisenWindow(nls, ts);
			Application.Run(myWindow);
		}

		// the DLL has this static member function, and SHOULD have matching version numbers in the 
		// assembly file.  If the member function name isn't there, the exception will be thrown
		// if its there, but doesn't match the assembly number, the exception will also be thrown.
		static void checkDLL() {
			ShisenNls.getAssemblyVersion();
		}

		static void checkTS() {
			TileSet.getAssemblyVersion();
		}
	}
}
