// Stand-in for the Remote Desktop ActiveX control (the AxMSTSCLib / MSTSCLib interop of mstscax) and for
// the remote host, where there is no COM. Connect() opens a plain TCP connection to Server:RDPPort; while
// connected the control paints the settings it was given in place of the remote desktop.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;
using MSTSCLib;

namespace MSTSCLib
{
    public interface IMsRdpClientAdvancedSettings8
    {
        int RDPPort { get; set; }
        uint AuthenticationLevel { get; set; }
        bool RedirectPrinters { get; set; }
        bool RedirectPorts { get; set; }
        bool RedirectSmartCards { get; set; }
        bool RedirectClipboard { get; set; }
        bool RedirectPOSDevices { get; set; }
        bool RedirectDrives { get; set; }
        bool RedirectDevices { get; set; }
    }

    public interface IMsRdpClientSecuredSettings2
    {
        string StartProgram { get; set; }
        string WorkDir { get; set; }
        int AudioRedirectionMode { get; set; }
    }

    public interface ITSRemoteProgram2
    {
        bool RemoteProgramMode { get; set; }
        string RemoteApplicationName { get; set; }
        void ServerStartProgram(string program, string file, string folder, bool expand_folder, string args, bool expand_args);
    }

    public interface IMsRdpClientNonScriptable3
    {
        string ClearTextPassword { set; }
        IMsRdpDriveCollection DriveCollection { get; }
        IMsRdpDeviceCollection DeviceCollection { get; }
    }

    public interface IMsRdpDriveCollection
    {
        uint DriveCount { get; }
        IMsRdpDrive get_DriveByIndex(uint index);
    }

    public interface IMsRdpDrive
    {
        string Name { get; }
        bool RedirectionState { get; set; }
    }

    public interface IMsRdpDeviceCollection
    {
        uint DeviceCount { get; }
        IMsRdpDevice get_DeviceByIndex(uint index);
    }

    public interface IMsRdpDevice
    {
        string DeviceInstanceId { get; }
        bool RedirectionState { get; set; }
    }
}

namespace AxMSTSCLib
{
    public class IMsTscAxEvents_OnDisconnectedEvent
    {
        public int discReason;

        public IMsTscAxEvents_OnDisconnectedEvent(int discReason)
        {
            this.discReason = discReason;
        }
    }

    public delegate void IMsTscAxEvents_OnDisconnectedEventHandler(object sender, IMsTscAxEvents_OnDisconnectedEvent e);

    public class AxMsRdpClient9NotSafeForScripting : Control, IMsRdpClientAdvancedSettings8, IMsRdpClientSecuredSettings2,
        ITSRemoteProgram2, IMsRdpClientNonScriptable3
    {
        // A drive (by its name) or a device (by its instance id).
        private class Item : IMsRdpDrive, IMsRdpDevice
        {
            public string Name { get; set; }
            public string DeviceInstanceId => Name;
            public bool RedirectionState { get; set; }
        }

        private class Items : IMsRdpDriveCollection, IMsRdpDeviceCollection
        {
            public List<Item> list = new List<Item>();
            public uint DriveCount => (uint)list.Count;
            public uint DeviceCount => (uint)list.Count;
            public IMsRdpDrive get_DriveByIndex(uint index) => list[(int)index];
            public IMsRdpDevice get_DeviceByIndex(uint index) => list[(int)index];
            public string redirected => String.Join(" ", list.Where(i => i.RedirectionState).Select(i => i.Name));
        }

        private TcpClient client;
        private string started;
        private readonly Items drives = new Items { list = DriveInfo.GetDrives().Select(d => new Item { Name = d.Name }).ToList() };
        /// <summary>
        /// Always empty in this stub, so DeviceCount is 0 and no device ever matches. The real
        /// control lists the client's redirectable devices.
        /// </summary>
        private readonly Items devices = new Items();

        public string Server { get; set; }
        public string UserName { get; set; }
        public string Domain { get; set; }
        public int DesktopWidth { get; set; }
        public int DesktopHeight { get; set; }
        public int ColorDepth { get; set; }
        public bool FullScreen { get; set; }
        public int RDPPort { get; set; } = 3389;
        public uint AuthenticationLevel { get; set; }
        public bool RedirectPrinters { get; set; }
        public bool RedirectPorts { get; set; }
        public bool RedirectSmartCards { get; set; }
        public bool RedirectClipboard { get; set; }
        public bool RedirectPOSDevices { get; set; }
        public bool RedirectDrives { get; set; }
        public bool RedirectDevices { get; set; }
        public string StartProgram { get; set; }
        public string WorkDir { get; set; }
        public int AudioRedirectionMode { get; set; }
        public bool RemoteProgramMode { get; set; }
        public string RemoteApplicationName { get; set; }
        /// <summary>
        /// Stored but never used: the stub reports login without checking or sending the password,
        /// whereas the real control uses it to log on.
        /// </summary>
        public string ClearTextPassword { private get; set; }
        public IMsRdpDriveCollection DriveCollection => drives;
        public IMsRdpDeviceCollection DeviceCollection => devices;
        public IMsRdpClientAdvancedSettings8 AdvancedSettings9 => this;
        public IMsRdpClientSecuredSettings2 SecuredSettings3 => this;
        public ITSRemoteProgram2 RemoteProgram2 => this;

        public event EventHandler OnConnected;
        public event EventHandler OnLoginComplete;
        public event IMsTscAxEvents_OnDisconnectedEventHandler OnDisconnected;

        public object GetOcx()
        {
            return this;
        }

        public void ServerStartProgram(string program, string file, string folder, bool expand_folder, string args, bool expand_args)
        {
            // Only records the request for display, whereas the real control starts the program on
            // the remote host.
            started = program + " " + file + " " + args + " in " + folder;
            show_settings();
        }

        // Raises on the UI thread OnConnected and OnLoginComplete, or OnDisconnected with 260 (host not
        // found), 516 (refused or unreachable) or, once the host closes the connection, 3.
        public void Connect()
        {
            Task.Run(() =>
            {
                int reason = 260;
                try
                {
                    Dns.GetHostAddresses(Server);
                    reason = 516;
                    client = new TcpClient(Server, RDPPort);
                    BeginInvoke((Action)(() =>
                    {
                        show_settings();
                        OnConnected?.Invoke(this, EventArgs.Empty);
                        // OnLoginComplete follows OnConnected at once with no logon step, whereas
                        // the real control raises it only after the session has logged on.
                        OnLoginComplete?.Invoke(this, EventArgs.Empty);
                    }));
                    reason = 3;
                    while (client.GetStream().Read(new byte[256], 0, 256) > 0) { }
                }
                catch (Exception) { }
                BeginInvoke((Action)(() => OnDisconnected?.Invoke(this, new IMsTscAxEvents_OnDisconnectedEvent(reason))));
            });
        }

        private void show_settings()
        {
            Text = String.Join("\n",
                "Server: " + Server + ":" + RDPPort,
                "User: " + Domain + "\\" + UserName,
                "Size: " + DesktopWidth + "x" + DesktopHeight,
                "ColorDepth: " + ColorDepth,
                "FullScreen: " + FullScreen,
                "StartProgram: " + StartProgram + " in " + WorkDir,
                "RemoteProgramMode: " + RemoteProgramMode + " " + RemoteApplicationName,
                "ServerStartProgram: " + started,
                "RedirectPrinters: " + RedirectPrinters,
                "RedirectPorts: " + RedirectPorts,
                "RedirectSmartCards: " + RedirectSmartCards,
                "RedirectClipboard: " + RedirectClipboard,
                "RedirectPOSDevices: " + RedirectPOSDevices,
                "RedirectDrives: " + RedirectDrives + " " + drives.redirected,
                "RedirectDevices: " + RedirectDevices + " " + devices.redirected,
                "AudioRedirectionMode: " + AudioRedirectionMode,
                "AuthenticationLevel: " + AuthenticationLevel);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.DrawString(Text, Font, Brushes.Black, 4, 4);
        }

        protected override void Dispose(bool disposing)
        {
            client?.Close();
            base.Dispose(disposing);
        }
    }
}
