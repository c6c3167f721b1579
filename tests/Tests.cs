/*
 * Tests the shell against a loopback TcpListener that plays the remote host. Some tests drive
 * mainForm in process, pumping the WinForms message loop until a condition on the form holds.
 * Others start the built RDCShell.exe under mono to check its exit code and log file. Each test
 * instance gets its own listener on a free port and its own temp folder, so tests don't share a
 * host or a log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace RDCShell.Tests
{
    public class Tests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port. The constructor reads it back into address in
        /// the "s:" typed-value form, which is why asserts strip the first two characters.
        /// </summary>
        TcpListener host = new TcpListener(IPAddress.Loopback, 0);
        string address;
        /// <summary>
        /// Lives in a fresh GUID folder. start_program points TMPDIR at that folder, and the
        /// program runs expect their log under this name there.
        /// </summary>
        string log = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "_rdcshell.tmp.log");

        public Tests()
        {
            host.Start();
            address = "s:127.0.0.1:" + ((IPEndPoint)host.LocalEndpoint).Port;
            Directory.CreateDirectory(Path.GetDirectoryName(log));
        }

        public void Dispose()
        {
            host.Stop();
        }

        static void pump(Func<bool> done)
        {
            // Pumps messages every 10 ms until done holds or 20 seconds pass. A timeout is not a
            // failure by itself, so callers assert the outcome afterwards.
            for (Stopwatch watch = Stopwatch.StartNew(); !done() && watch.ElapsedMilliseconds < 20000; Thread.Sleep(10))
            {
                Application.DoEvents();
            }
        }

        // As Program.Main does: parse the arguments and show mainForm, then pump until done.
        static mainForm show(Func<mainForm, bool> done, params string[] args)
        {
            Settings opt = new Settings();
            // Show raises Load, which applies the settings and connects, so pumping is what lets
            // the connection events reach the form.
            Assert.True(opt.parse(args));
            mainForm form = new mainForm(opt);
            form.Show();
            pump(() => done(form));
            return form;
        }

        // Closes the message boxes that a call shows, leaving mainForm to close itself.
        static System.Windows.Forms.Timer close_dialogs()
        {
            // Every 300 ms closes all open forms except mainForm. Disposing the returned timer in
            // a using block stops it.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 300 };
            timer.Tick += (s, e) => Application.OpenForms.Cast<Form>().Where(f => !(f is mainForm)).ToList().ForEach(f => f.Close());
            timer.Start();
            return timer;
        }

        // Runs RDCShell.exe under mono with TMPDIR set to the folder of this test's log.
        Process start_program(params string[] args)
        {
            // Each argument, including the executable beside the test assembly, is wrapped in
            // double quotes so names with spaces such as "full address" stay one argument.
            ProcessStartInfo info = new ProcessStartInfo("mono", String.Join(" ",
                new[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RDCShell.exe") }.Concat(args).Select(a => "\"" + a + "\"")));
            info.UseShellExecute = false;
            info.EnvironmentVariables["TMPDIR"] = Path.GetDirectoryName(log);
            return Process.Start(info);
        }

        [Fact]
        public void desktop_session_applies_settings_reaches_done_and_closes_with_the_host()
        {
            // Waits only for DONE, then checks the title from SessionName, the client size and the
            // settings painted by the control, and that the password never appears.
            mainForm form = show(f => f.status == ConnectionStatus.DONE, "full address", address, "username", "s:alice",
                "domain", "s:CORP", "password", "s:secret", "desktopwidth", "i:640", "desktopheight", "i:480",
                "alternate shell", "s:explorer", "shell working directory", "s:C:\\work", "redirectclipboard", "i:1",
                "audiomode", "i:1", "SessionName", "s:Work");
            Assert.Equal("Work", form.Text);
            Assert.Equal(640, form.ClientSize.Width);
            string[] shown = form.rdp.Text.Split('\n');
            Assert.Contains("Server: " + address.Substring(2), shown);
            Assert.Contains("User: CORP\\alice", shown);
            Assert.Contains("Size: 640x480", shown);
            Assert.Contains("StartProgram: explorer in C:\\work", shown);
            Assert.Contains("RedirectClipboard: True", shown);
            Assert.Contains("AudioRedirectionMode: 1", shown);
            Assert.DoesNotContain("secret", form.rdp.Text);
            // Accepting and closing the pending connection ends the session from the host side.
            // Because status is already DONE, the form closes without an error box.
            host.AcceptSocket().Close();
            pump(() => form.IsDisposed);
            Assert.True(form.IsDisposed);
        }

        [Fact]
        public void remote_app_session_starts_the_program_with_its_arguments_and_folder()
        {
            mainForm form = show(f => f.status == ConnectionStatus.DONE, "full address", address,
                "remoteapplicationmode", "i:1", "remoteapplicationprogram", "s:||notepad", "remoteapplicationname", "s:Notepad",
                "remoteapplicationcmdline", "s:a.txt", "shell working directory", "s:C:\\docs");
            string[] shown = form.rdp.Text.Split('\n');
            // The text is captured and the form closed before asserting, so a failed assert
            // doesn't leave the window open.
            form.Close();
            Assert.Contains("RemoteProgramMode: True Notepad", shown);
            // The double space comes from the empty file argument passed by rdp_OnConnected.
            Assert.Contains("ServerStartProgram: ||notepad  a.txt in C:\\docs", shown);
            // Remote app mode skips the alternate shell branch, so StartProgram and WorkDir stay
            // empty.
            Assert.Contains("StartProgram:  in ", shown);
        }

        [Fact]
        public void check_refuses_a_missing_host_and_a_bad_remote_program()
        {
            // The timer closes any dialog parse may show to report a refusal, so these calls don't
            // wait for a click.
            using (close_dialogs())
            {
                Assert.False(new Settings().parse(new[] { "username", "s:alice" }));
                foreach (string program in new[] { "s:notepad", "s:||" })
                {
                    // A remote program is refused when it lacks the "||" prefix or has nothing
                    // after it.
                    Assert.False(new Settings().parse(new[] { "SessionHost", "s:h", "remoteapplicationmode", "i:1", "remoteapplicationprogram", program }));
                }
            }
        }

        [Fact]
        public void refused_port_ends_in_error_and_closes_the_window()
        {
            // Stopping the listener makes the connection refused, so the disconnect arrives before
            // DONE and the status must end as ERROR.
            host.Stop();
            using (close_dialogs())
            {
                mainForm form = show(f => f.IsDisposed, "full address", address);
                Assert.Equal(ConnectionStatus.ERROR, form.status);
                Assert.True(form.IsDisposed);
            }
        }

        [Fact]
        public void parse_drivers_and_devices_drop_empty_entries()
        {
            Settings opt = new Settings();
            Assert.Null(opt.parse_drivers(""));
            // Empty entries and "abc" are dropped, letters are upper-cased and anything after the
            // drive letter is cut, so "e:\x" becomes "E:".
            Assert.Equal(new[] { "C:", "E:" }, opt.parse_drivers("c:;;e:\\x;abc").ToArray());
            Assert.Null(opt.parse_devices(null));
            Assert.Equal(new[] { "USB\\VID_1", "*" }, opt.parse_devices("USB\\VID_1;;*").ToArray());
        }

        [Fact]
        public void program_run_logs_the_whole_run_and_exits_0_when_the_host_closes()
        {
            Process program = start_program("full address", address, "username", "s:u", "password", "s:p");
            // Poll takes microseconds, so this waits up to 20 seconds for the program to reach the
            // listener.
            Assert.True(host.Server.Poll(20000000, SelectMode.SelectRead));
            host.AcceptSocket().Close();
            Assert.True(program.WaitForExit(30000));
            Assert.Equal(0, program.ExitCode);
            Assert.EndsWith("after run main form", File.ReadAllText(log).TrimEnd());
        }

        [Fact]
        public void program_with_a_bad_number_exits_1_after_deleting_a_large_log()
        {
            // 200 KiB plus one byte (204801 bytes). The asserts below show such a log is gone
            // after the run while the new FormatException entry is written.
            File.WriteAllText(log, new string('x', 1024 * 200 + 1));
            // "deep" is not a number for session bpp, so the run is expected to fail with exit
            // code 1.
            Process program = start_program("full address", "s:h", "session bpp", "i:deep");
            Assert.True(program.WaitForExit(30000));
            Assert.Equal(1, program.ExitCode);
            Assert.DoesNotContain("xxx", File.ReadAllText(log));
            Assert.Contains("FormatException", File.ReadAllText(log));
        }
    }
}
