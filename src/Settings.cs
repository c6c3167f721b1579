/*
 * Turns command-line arguments given as alternating key/value pairs into connection options and
 * checks that they are usable. parse matches each key against a fixed set of names, removes an
 * "i:" or "s:" prefix from the value, and stores it in the matching field; unknown keys are
 * ignored and unset fields keep their defaults. check runs at the end of parse and decides its
 * return value. parse_drivers and parse_devices split the stored drivers and devices strings on
 * ';' into lists.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Windows.Forms;

namespace RDCShell
{
    public class Settings
    {
        public bool enable_remote_app = false;
        public string server = null;
        /// <summary>
        /// The defaults 3389, 16 and 2 for port, bpp and audio_redirect_mode stay in effect when
        /// their keys are absent; "full address" without ":port" also leaves port at 3389.
        /// </summary>
        public int port = 3389;
        public string domain = null;
        public string alt_shell = null;
        public string username = null;
        public string password = null;
        public bool fullscreen = false;
        public int width;
        public int height;
        public int bpp = 16;
        public bool redirect_clipboard;
        public bool redirect_printer = false;
        public bool redirect_device = false;
        public bool redirect_driver = false;
        public bool redirect_port = false;
        public bool redirect_pos_device = false;
        public bool redirect_smartcard = false;
        public int audio_redirect_mode = 2;
        public int authentication_level = 0;
        public string drivers = null;
        public string devices = null;
        public string app = null;
        public string app_name = null;
        public string app_args = null;
        public string work_dir = null;
        public string ts_host = null;
        public string session_name = null;

        /// <summary>
        /// Returns the character before the last ':' together with the colon, upper-cased:
        /// "d:\\data" gives "D:". Returns null when there is no ':' or when it is the first
        /// character, because then no letter comes before it.
        /// </summary>
        public string extract_driver_number(string path)
        {
            int i = path.LastIndexOf(':');
            if (i > 0) {
                return path.Substring(i - 1, 2).ToUpper();
            }
            return null;
        }

        /// <summary>
        /// Returns null for null or empty input. Otherwise it returns one token per non-empty entry
        /// that extract_driver_number accepts, skips the other entries, and keeps duplicates. For
        /// example, "c:\\;;e:;foo" gives ["C:", "E:"].
        /// </summary>
        public ArrayList parse_drivers(string drives)
        {
            if (String.IsNullOrEmpty(drives))
            {
                return null;
            }
            ArrayList list = new ArrayList();
            String[] entries = drives.Split(';');
            for (int i = 0; i < entries.Length; i++)
            {
                if (String.IsNullOrEmpty(entries[i]))
                {
                    continue;
                }
                String driver = extract_driver_number(entries[i]);
                if (driver != null)
                {
                    list.Add(driver);
                }
            }
            return list;
        }

        /// <summary>
        /// Returns null for null or empty input, else the non-empty ';'-separated device instance ids,
        /// unchanged.
        /// </summary>
        public ArrayList parse_devices(string devices)
        {
            if (String.IsNullOrEmpty(devices))
            {
                return null;
            }
            return new ArrayList(devices.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
        }

        public bool parse(string[] args)
        {
            Trace.WriteLine("---args---");
            // Each pass consumes one key/value pair, because i advances once in switch (args[i++])
            // and once more in the loop. Keys therefore sit at even indexes, and a trailing key
            // with no value is never read.
            for (int i = 0; i < args.Length - 1; i++)
            {
                String key = args[i];
                String value = args[i+1];
                // Only the value of the exact key "password" is masked. The value is logged before
                // its type prefix is removed.
                Trace.WriteLine(String.Format("{0}:{1} ", key, "password".Equals(key) ? "******" : value));
                // Removes a two-character type prefix, so "s:myhost" becomes "myhost" and "i:1"
                // becomes "1".
                if (value.StartsWith("i:") || value.StartsWith("s:"))
                {
                    value = value.Substring(2);
                }
                // Keys are matched case-sensitively, and "SessionHost" and "SessionName" differ in
                // case from the other keys.
                switch (args[i++])
                {
                    case "remoteapplicationmode":
                        // Every flag key is true only for exactly "1"; "true" or "01" leave it
                        // false.
                        this.enable_remote_app = "1".Equals(value);
                        break;
                    case "alternate shell":
                        this.alt_shell = value;
                        break;
                    case "remoteapplicationprogram":
                        this.app = value;
                        break;
                    case "remoteapplicationname":
                        this.app_name = value;
                        break;
                    case "remoteapplicationcmdline":
                        this.app_args = value;
                        break;
                    case "shell working directory":
                        this.work_dir = value;
                        break;
                    case "session bpp":
                        // Convert.ToInt32 throws FormatException on non-numeric text. The
                        // exception leaves parse and reaches Main's catch, so none of the later
                        // pairs are read.
                        this.bpp = Convert.ToInt32(value, 10);
                        break;
                    case "screen mode id":
                        // Only "2" turns on fullscreen; any other value leaves the field
                        // unchanged.
                        if ("2".Equals(value))
                        {
                            this.fullscreen = true;
                        }
                        break;
                    case "desktopwidth":
                        this.width = Convert.ToInt32(value, 10);
                        break;
                    case "desktopheight":
                        this.height = Convert.ToInt32(value, 10);
                        break;
                    case "full address":
                        // Splits at the last ':', so "host:3390" gives server "host" and port
                        // 3390. An empty port text, as in "host:", makes Convert.ToInt32 throw.
                        int p = value.LastIndexOf(':');
                        if (p < 0)
                        {
                            this.server = value;
                            break;
                        }
                        this.port = Convert.ToInt32(value.Substring(p + 1));
                        this.server = value.Substring(0, p);
                        break;
                    case "username":
                        this.username = value;
                        break;
                    case "domain":
                        this.domain = value;
                        break;
                    case "SessionHost":
                        this.ts_host = value;
                        break;
                    case "SessionName":
                        this.session_name = value;
                        break;
                    case "password":
                        this.password = value;
                        break;
                    case "redirectprinters":
                        this.redirect_printer = "1".Equals(value);
                        break;
                    case "redirectcomports":
                        this.redirect_port = "1".Equals(value);
                        break;
                    case "redirectsmartcards":
                        this.redirect_smartcard = "1".Equals(value);
                        break;
                    case "redirectclipboard":
                        this.redirect_clipboard = "1".Equals(value);
                        break;
                    case "redirectposdevices":
                        this.redirect_pos_device = "1".Equals(value);
                        break;
                    case "audiomode":
                        this.audio_redirect_mode = Convert.ToInt32(value, 10);
                        break;
                    case "redirectdrives":
                        this.redirect_driver = "1".Equals(value);
                        break;
                    case "redirectdevices":
                        this.redirect_device = "1".Equals(value);
                        break;
                    case "drivestoredirect":
                        this.drivers = value;
                        break;
                    case "devicestoredirect":
                        this.devices = value;
                        break;
                    case "authentication level":
                        this.authentication_level = Convert.ToInt32(value, 10);
                        break;
                    // Unrecognised keys are skipped without error.
                    default:
                        break;
                }
            }
            Trace.WriteLine("");
            // Writes the argument log to the file before check runs.
            Trace.Flush();
            return check();
        }

        /// <summary>
        /// Needs ts_host or server to be non-empty. In remote-app mode the program must also start
        /// with "||" and be at least three characters long, so "||calc" passes while "||" and
        /// "calc" fail.
        /// </summary>
        private bool check()
        {
            if (String.IsNullOrEmpty(this.ts_host) && String.IsNullOrEmpty(this.server))
            {
                MessageBox.Show("ERROR: invalid host.");
                return false;
            }
            if (this.enable_remote_app)
            {
                if (String.IsNullOrEmpty(this.app) || !this.app.StartsWith("||") || this.app.Length < 3)
                {
                    Trace.WriteLine("ERROR: invalid remoteapplicationprogram.");
                    Trace.Flush();
                    MessageBox.Show("ERROR: invalid remoteapplicationprogram.");
                    return false;
                }
            }
            else
            {
                // Outside remote-app mode only a warning is logged, and the check still succeeds.
                Trace.WriteLine("WARN: not remote app mode.");
            }
            return true;
        }
    }
}
