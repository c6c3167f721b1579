/*
 * Sets up a trace log, parses the command-line arguments into Settings, and runs mainForm with
 * them on an STA thread. The log goes to a fixed file name in the temp directory, and an existing
 * file larger than 200 KB is deleted first so that the log does not keep growing. A failed
 * argument check and any exception from setup or from the form both end the process with exit code
 * 1, after the trace log has been closed.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;

namespace RDCShell
{
    static class Program
    {
        private static String LOG_FILE = "_rdcshell.tmp.log";
        private static void prepare_log_context()
        {
            String logFile = null;
            try
            {
                logFile = Path.GetTempPath() + LOG_FILE;
                if (File.Exists(logFile))
                {
                    FileInfo info = new FileInfo(logFile);
                    // 1024 * 200 = 204,800 bytes, so a 204,801-byte log is deleted and the
                    // listener starts a new file.
                    if (info.Length > (1024 * 200))
                    {
                        info.Delete();
                    }
                }
            }
            catch (Exception e)
            {
                // Errors here come before any file listener exists, so a message box is the only
                // place they are reported; the rethrow sends them to Main's catch.
                MessageBox.Show(e.Message);
                throw e;
            }
            if (logFile != null)
            {
                Trace.Listeners.Add(new TextWriterTraceListener(logFile));
            }
        }

        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                prepare_log_context();

                Settings opt = new Settings();
                // Environment.Exit skips the rest of Main, including the Trace.Close below, so the
                // log is closed here first.
                if (!opt.parse(args))
                {
                    Trace.WriteLine("parse args failed");
                    Trace.Close();
                    Environment.Exit(1);
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Trace.WriteLine("before run main form");
                Application.Run(new mainForm(opt));
                Trace.WriteLine("after run main form");
                // Close flushes the log before the process ends.
                Trace.Close();
            }
            catch (Exception e)
            {
                // If prepare_log_context threw, no file listener was added, so this text never
                // reaches the log file.
                Trace.WriteLine(e.ToString());
                Trace.Close();
                Environment.Exit(1);
            }
        }
    }
}
