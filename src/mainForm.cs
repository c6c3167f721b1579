/*
 * Runs one remote desktop session window. The constructor takes already parsed Settings, and Load
 * copies them into the ActiveX control and connects. The control's events then move status from
 * INIT to CONN when Connect returns, to LOAD on OnConnected and to DONE on OnLoginComplete, or to
 * ERROR when a disconnect comes before DONE. In remote app mode the program is started only once
 * OnConnected fires. Every status change is traced, and any disconnect closes the form.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using AxMSTSCLib;
using MSTSCLib;

namespace RDCShell
{
    public partial class mainForm : Form
    {
        /// <summary>
        /// Read in Load for every control setting, and again in rdp_OnConnected to start the remote
        /// app.
        /// </summary>
        private Settings opt;
        /// <summary>
        /// Public so callers can watch progress. It stays INIT until Load has called Connect, and
        /// only set_status changes it.
        /// </summary>
        public ConnectionStatus status = ConnectionStatus.INIT;

        public mainForm(Settings opt)
        {
            this.opt = opt;
            InitializeComponent();
        }

        private void set_status(ConnectionStatus status)
        {
            this.status = status;
            // Flushes after every line so each step is in the trace output even if the process
            // ends right after.
            Trace.WriteLine("status: " + status);
            Trace.Flush();
        }

        /// <summary>
        /// Applies every setting to the control, then connects.
        /// </summary>
        private void mainForm_Load(object sender, EventArgs e)
        {
            // An empty server falls back to ts_host: server "" and ts_host "h1" connect to h1.
            // When session_name is empty, the chosen name also becomes the window title.
            rdp.Server = String.IsNullOrEmpty(opt.server) ? opt.ts_host : opt.server;
            rdp.UserName = opt.username;
            rdp.Domain = opt.domain;
            this.Text = String.IsNullOrEmpty(opt.session_name) ? rdp.Server : opt.session_name;
            // Both sizes must be positive. Width 640 with height 0 leaves the control's size and
            // the designer's 800x600 client area unchanged.
            if (opt.width > 0 && opt.height > 0)
            {
                rdp.DesktopWidth = opt.width;
                rdp.DesktopHeight = opt.height;
                this.ClientSize = new Size(opt.width, opt.height);
            }
            rdp.ColorDepth = opt.bpp;
            rdp.FullScreen = opt.fullscreen;

            IMsRdpClientAdvancedSettings8 advanced = rdp.AdvancedSettings9;
            advanced.RDPPort = opt.port;
            advanced.AuthenticationLevel = (uint)opt.authentication_level;
            advanced.RedirectPrinters = opt.redirect_printer;
            advanced.RedirectPorts = opt.redirect_port;
            advanced.RedirectSmartCards = opt.redirect_smartcard;
            advanced.RedirectClipboard = opt.redirect_clipboard;
            advanced.RedirectPOSDevices = opt.redirect_pos_device;
            advanced.RedirectDrives = opt.redirect_driver;
            advanced.RedirectDevices = opt.redirect_device;
            rdp.SecuredSettings3.AudioRedirectionMode = opt.audio_redirect_mode;

            // In remote app mode only the mode and name are set here, and the program itself is
            // started in rdp_OnConnected. work_dir serves as the start folder in both branches.
            if (opt.enable_remote_app)
            {
                rdp.RemoteProgram2.RemoteProgramMode = true;
                rdp.RemoteProgram2.RemoteApplicationName = opt.app_name;
            }
            else
            {
                rdp.SecuredSettings3.StartProgram = opt.alt_shell;
                rdp.SecuredSettings3.WorkDir = opt.work_dir;
            }

            // The password and the drive and device lists are reached through the non-scriptable
            // interface of the underlying control, not through the wrapper.
            IMsRdpClientNonScriptable3 ocx = (IMsRdpClientNonScriptable3)rdp.GetOcx();
            ocx.ClearTextPassword = opt.password;
            // parse_drivers gives null for an empty list, which skips the loop. A drive is
            // redirected when extract_driver_number of its name is in the list. Matching only ever
            // sets RedirectionState to true, never back to false.
            ArrayList drivers = opt.parse_drivers(opt.drivers);
            for (uint i = 0; drivers != null && i < ocx.DriveCollection.DriveCount; i++)
            {
                IMsRdpDrive drive = ocx.DriveCollection.get_DriveByIndex(i);
                if (drivers.Contains(opt.extract_driver_number(drive.Name)))
                {
                    drive.RedirectionState = true;
                }
            }
            // Device ids are compared whole and case-sensitively, through ArrayList.Contains on
            // strings.
            ArrayList devices = opt.parse_devices(opt.devices);
            for (uint i = 0; devices != null && i < ocx.DeviceCollection.DeviceCount; i++)
            {
                IMsRdpDevice device = ocx.DeviceCollection.get_DeviceByIndex(i);
                if (devices.Contains(device.DeviceInstanceId))
                {
                    device.RedirectionState = true;
                }
            }

            // CONN is set after Connect returns, so this relies on the connection events arriving
            // later on the UI thread. An event raised inside Connect would have its LOAD or DONE
            // overwritten by CONN.
            rdp.Connect();
            set_status(ConnectionStatus.CONN);
        }

        private void rdp_OnConnected(object sender, EventArgs e)
        {
            set_status(ConnectionStatus.LOAD);
            if (opt.enable_remote_app)
            {
                // Starts opt.app with no file, work_dir as its folder and app_args as arguments,
                // expanding neither folder nor arguments.
                rdp.RemoteProgram2.ServerStartProgram(opt.app, "", opt.work_dir, false, opt.app_args, false);
            }
        }

        private void rdp_OnLoginComplete(object sender, EventArgs e)
        {
            set_status(ConnectionStatus.DONE);
        }

        /// <summary>
        /// A disconnect before login completes is an error; any disconnect closes the window.
        /// </summary>
        private void rdp_OnDisconnected(object sender, IMsTscAxEvents_OnDisconnectedEvent e)
        {
            // INIT, CONN and LOAD all count as failure, so losing the host after OnConnected but
            // before login still reports an error. A reason of 516, for example, shows "ERROR:
            // connect failed, disconnect reason 516.".
            if (status != ConnectionStatus.DONE)
            {
                set_status(ConnectionStatus.ERROR);
                String msg = String.Format("ERROR: connect failed, disconnect reason {0}.", e.discReason);
                Trace.WriteLine(msg);
                Trace.Flush();
                MessageBox.Show(msg);
            }
            // MessageBox.Show blocks until dismissed, so the window closes only after the error
            // has been shown.
            this.Close();
        }
    }
}
