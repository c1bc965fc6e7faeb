using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Diagnostics;
using System.Security;
using System.Runtime.InteropServices;
using System.Reflection;
using Sony.Utilities.VPM.SPMCommon;

namespace Sony.Utilities.VPM.SPMDeviceWizard
{
    static class Program
    {
        private const int SW_SHOWNORMAL = 1;

        [DllImport("User32.dll")]
        static extern bool ShowWindowAsync(IntPtr hWnd, int cmdShow);

        [DllImport("User32.dll")]
        static extern bool SetForegroundWindow(IntPtr WindowHandle);

        [DllImport("User32.dll")]
        static extern IntPtr FindWindow(string lpClassName, string lpWindowName); 

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(String[] args)
        {
            // Anything other than exactly one argument ends the program without showing a window.
            if (args.Length != 1)
            {
                return;
            }
            // The switch is compared case-sensitively, so "/start" or "/START" also exits
            // silently.
            if (!string.Equals(args[0], "/Start"))
            {
                return;
            } 
            // A null result means no other copy is running, so this process shows the wizard
            // itself.
            Process instance = GetRunningInstance();
            if (instance == null)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());                
            }
            else
            {
                HandleRunningInstance(instance);
            }            
        }

        /// <summary>
        /// Get the running instance of the wizard application process
        /// </summary>
        private static Process GetRunningInstance()
        {
            // Other copies are found by process name, and the loop below skips this process by
            // comparing Ids.
            Process current = Process.GetCurrentProcess();

            Process[] processes = Process.GetProcessesByName(current.ProcessName);
            //Loop through the running processes in with the same name 
            foreach (Process process in processes)
            {
                //Ignore the current process 
                if (process.Id != current.Id)
                {
                    // This compares this assembly's path, with forward slashes turned into
                    // backslashes, against the candidate process's main module. A process whose
                    // module cannot be read, such as another user's, is not taken for this one.
                    string fileName = string.Empty;
                    try
                    {
                        fileName = process.MainModule.FileName;
                    }
                    catch (Win32Exception)
                    {
                    }
                    if (Assembly.GetExecutingAssembly().Location.Replace("/", "\\") == fileName)
                    {
                        //Return the other process instance.  
                        return process;
                    }
                }
            }
            //No other instance was found, return null.  
            return null;
        }

        /// <summary>
        /// Handle instance running wizard utility
        /// </summary>
        public static void HandleRunningInstance(Process instance)
        {
            // A process may report a zero main window handle, for example while its window is
            // hidden, so the window is then looked up by its localized title instead.
            if (instance.MainWindowHandle != IntPtr.Zero)
            {
                ShowWindowAsync(instance.MainWindowHandle, SW_SHOWNORMAL);
                SetForegroundWindow(instance.MainWindowHandle);
            }
            else
            {
                StringTable strTab = new StringTable();
                String formTitle = strTab.GetString("IDS_FORMTILE");
                // If no window has that title, FindWindow returns a zero handle and the two calls
                // below receive it.
                IntPtr ptHwd = FindWindow(null, formTitle);  

                ShowWindowAsync(ptHwd, SW_SHOWNORMAL);
                SetForegroundWindow(ptHwd);  
            }
        }
    }
}
