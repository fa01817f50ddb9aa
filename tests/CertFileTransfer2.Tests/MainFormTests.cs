/*
 * Drives MainForm as a user would: it finds controls by name, types into them, clicks buttons and
 * pumps window messages while the send thread works. Devices are played in one of two ways. One is
 * a TcpListener on a loopback address at port 23, scripted by hand from the test. The other is a
 * DeviceStub process run under mono, which really fetches and saves the file. Each test gets its
 * own shown form and temp folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CertFileTransfer2.Tests
{
    // One class, so one xunit collection: the tests open windows and ports one at a time.
    public class MainFormTests : IDisposable
    {
        /// <summary>
        /// xunit builds a new instance for every test, so each test gets a fresh form and a unique
        /// folder that Dispose deletes.
        /// </summary>
        private MainForm form = new MainForm();
        private string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        /// <summary>
        /// Set only by Answer; Dispose stops it so the next test can bind port 23 again.
        /// </summary>
        private TcpListener device;

        public MainFormTests()
        {
            // A row or button touched off the window's thread throws.
            Control.CheckForIllegalCrossThreadCalls = true;
            Directory.CreateDirectory(folder);
            form.Show();
        }

        public void Dispose()
        {
            if (device != null)
                device.Stop();
            form.Close();
            Directory.Delete(folder, true);
        }

        private Control Find(string name)
        {
            // Searches child controls too and takes the first match; an unknown name throws.
            return form.Controls.Find(name, true)[0];
        }

        private ListView Devices
        {
            get { return (ListView)Find("listViewDevices"); }
        }

        private void Click(string name)
        {
            ((Button)Find(name)).PerformClick();
        }

        private bool SendEnabled()
        {
            return Find("buttonSend").Enabled;
        }

        // Pumps the window's messages until done() holds.
        private static void Pump(Func<bool> done, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            // Application.DoEvents lets the form handle queued messages, including the worker's
            // Invoke of EnableSend, which would otherwise wait on this thread forever. The assert
            // fails the test once the deadline passes.
            while (!done())
            {
                Assert.True(DateTime.Now < end, "Waited " + seconds + " s in vain.");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        // Runs the call and closes the message box it shows; returns the box's caption, or null.
        private static string CloseMessage(ThreadStart call)
        {
            string caption = null;
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 100;
            // A modal box blocks call(), but this timer still ticks inside the box's message loop
            // on the same thread. It relies on the box appearing in Application.OpenForms as a
            // form other than MainForm, and it closes only the first such form it finds.
            timer.Tick += delegate
            {
                foreach (Form open in Application.OpenForms)
                    if (!(open is MainForm))
                    {
                        caption = open.Text;
                        timer.Stop();
                        open.Close();
                        break;
                    }
            };
            timer.Start();
            call();
            // If no box appeared, the caption stays null, which Add's callers read as the address
            // being accepted without a message.
            timer.Stop();
            return caption;
        }

        private string Add(string ipAddr)
        {
            Find("textBoxIPAddress").Text = ipAddr;
            return CloseMessage(delegate { Click("buttonAdd"); });
        }

        private string WriteFile(string name, string text)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, text);
            return path;
        }

        private void ClickSend(string cert, params string[] devices)
        {
            foreach (string device in devices)
                Assert.Null(Add(device));
            // This is the server the device is told to fetch from; the delivery test expects each
            // stub to report 127.0.0.1.
            Find("comboBoxServer").Text = "127.0.0.1";
            Find("textBoxCertFile").Text = cert;
            Click("buttonSend");
        }

        // Plays the device at the address: sends it the certificate and accepts the program's connection.
        private Socket Answer(string ipAddr, string cert)
        {
            // Listening starts before Send is clicked, so the program's connection is queued
            // rather than refused; the returned socket lets the test script the device's side.
            device = new TcpListener(IPAddress.Parse(ipAddr), 23);
            device.Start();
            ClickSend(cert, ipAddr);
            Pump(device.Pending, 10);
            return device.AcceptSocket();
        }

        private Process StartDevice(string ipAddr)
        {
            Directory.CreateDirectory(Path.Combine(folder, ipAddr));
            // Each device saves into its own subfolder named after its address, so both copies can
            // be compared. Reading the Listening line waits until the stub is bound before
            // anything is sent.
            ProcessStartInfo info = new ProcessStartInfo("mono", "DeviceStub.exe " + ipAddr + " " + Path.Combine(folder, ipAddr) + " 23");
            info.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            Process device = Process.Start(info);
            Assert.Equal("Listening on " + ipAddr + ":23", device.StandardOutput.ReadLine());
            return device;
        }

        [Fact]
        public void LoadIPFileListsACheckedRowPerAddress()
        {
            form.LoadIPFile(WriteFile("ips.txt", "10.0.0.1\n10.0.0.2\n"));
            Assert.Equal(2, Devices.Items.Count);
            Assert.Equal("10.0.0.2", Devices.Items[1].Text);
            Assert.True(Devices.Items[0].Checked && Devices.Items[1].Checked);
        }

        [Fact]
        public void LoadIPFileKeepsTheAddressesBeforeABadLine()
        {
            // The third line has only three parts, so a message box is expected, and only the two
            // addresses before it are kept.
            string file = WriteFile("ips.txt", "10.0.0.1\n10.0.0.2\n10.0.0\n10.0.0.4\n");
            Assert.NotNull(CloseMessage(delegate { form.LoadIPFile(file); }));
            Assert.Equal(2, Devices.Items.Count);
        }

        [Fact]
        public void AddStripsSpacesFromTheTypedAddress()
        {
            Assert.Null(Add(" 10.0.0.5 "));
            Assert.Equal("10.0.0.5", Devices.Items[0].Text);
            Assert.Equal("23", Devices.Items[0].SubItems[1].Text);
        }

        [Fact]
        public void AddRefusesEmptyZeroAndMulticastAddresses()
        {
            Assert.Equal("Invalid IP Address", Add(""));
            Assert.Equal("Invalid Internet Protocol (IP) Address", Add("0.1.2.3"));
            Assert.Equal("Invalid Internet Protocol (IP) Address.", Add("224.1.2.3"));
            Assert.Empty(Devices.Items);
        }

        [Fact]
        public void IsValidIPAddressRules()
        {
            // Leading zeros pass but surrounding spaces fail, which is why the Add button strips
            // them first.
            Assert.True(FileProcessing.IsValidIPAddress("001.2.3.4"));
            Assert.False(FileProcessing.IsValidIPAddress("1.2.3"));
            Assert.False(FileProcessing.IsValidIPAddress("256.1.1.1"));
            Assert.False(FileProcessing.IsValidIPAddress("1.2.3.4.5"));
            Assert.False(FileProcessing.IsValidIPAddress(" 1.2.3.4"));
        }

        [Fact]
        public void SendDeliversTheFileToEveryCheckedDevice()
        {
            byte[] bytes = new byte[5000];
            // The seed makes the content repeatable; 5000 bytes take several of the stub's
            // 1024-byte reads.
            new Random(1).NextBytes(bytes);
            string cert = Path.Combine(folder, "device.pem");
            File.WriteAllBytes(cert, bytes);
            Process[] devices = { StartDevice("127.0.0.2"), StartDevice("127.0.0.3") };
            try
            {
                ClickSend(cert, "127.0.0.2", "127.0.0.3");
                // Send is re-enabled only after both devices have been served in turn; each stub's
                // output line then confirms the name, size and server it got.
                Pump(SendEnabled, 60);
                foreach (Process device in devices)
                    Assert.Equal("device.pem 5000 bytes from 127.0.0.1", device.StandardOutput.ReadLine());
            }
            finally
            {
                // The stubs loop forever, so they are killed even when an assert fails.
                foreach (Process device in devices)
                    device.Kill();
            }
            foreach (ListViewItem item in Devices.Items)
            {
                Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(Path.Combine(folder, item.Text), "device.pem")));
                Assert.Equal("5000 bytes of 5000 sent.", item.SubItems[2].Text);
                Assert.Equal("Completed", item.SubItems[3].Text);
                Assert.Equal("Download completed successfully.", item.SubItems[4].Text);
                // A delivered row ends unchecked, so a repeated Send skips it.
                Assert.False(item.Checked);
            }
            // Nothing switched the cross-thread check off for the transfer.
            Assert.True(Control.CheckForIllegalCrossThreadCalls);
        }

        [Fact]
        public void SendToAnAddressWhereNothingListensMarksTheRowAsError()
        {
            ClickSend(WriteFile("device.pem", "certificate"), "127.0.0.9");
            Pump(SendEnabled, 30);
            Assert.Equal("Error", Devices.Items[0].SubItems[3].Text);
            Assert.Equal("Unable to connect to device...", Devices.Items[0].SubItems[4].Text);
        }

        [Fact]
        public void SendToADeviceThatNeverFetchesTheFileTimesOut()
        {
            // The fake device gives its prompt but never connects back for the file, so the
            // program's wait runs out.
            Answer("127.0.0.4", WriteFile("device.pem", "certificate")).Send(Encoding.ASCII.GetBytes(">"));
            Pump(SendEnabled, 30);
            Assert.Equal("Error", Devices.Items[0].SubItems[3].Text);
            Assert.Equal("Time Exceeded... Shutting down...", Devices.Items[0].SubItems[4].Text);
        }

        [Fact]
        public void SendToADeviceThatClosesBeforeItsPromptMarksTheRowAsError()
        {
            // Closing at once leaves the program's read of the prompt with nothing to read.
            Answer("127.0.0.5", WriteFile("device.pem", "certificate")).Close();
            Pump(SendEnabled, 10);
            Assert.Equal("Error", Devices.Items[0].SubItems[3].Text);
            Assert.Equal("Read Timeout...", Devices.Items[0].SubItems[4].Text);
        }

        [Fact]
        public void SendToADeviceThatDropsTheTransferMarksTheRowAsError()
        {
            // 100000 bytes keep the transfer running long enough to break it midway.
            Socket prompt = Answer("127.0.0.6", WriteFile("device.pem", new string('x', 100000)));
            prompt.Send(Encoding.ASCII.GetBytes(">"));
            // Data arriving on the device socket means the program has sent its command, so the
            // file should now be served.
            Pump(delegate { return prompt.Available > 0; }, 10);
            // Fetches the first bytes and resets the connection, off the window's thread.
            new Thread(delegate()
            {
                // These blocking calls run off the window's thread, so the Pump below can keep
                // handling messages.
                Socket fetch = new TcpClient("127.0.0.1", 31319).Client;
                fetch.Receive(new byte[10]);
                // A zero linger timeout makes Close reset the connection instead of closing it
                // gracefully.
                fetch.LingerState = new LingerOption(true, 0);
                fetch.Close();
            }).Start();
            Pump(SendEnabled, 30);
            Assert.Equal("Error", Devices.Items[0].SubItems[3].Text);
            Assert.Equal("Transfer failed...", Devices.Items[0].SubItems[4].Text);
        }

        [Fact]
        public void SendWithAMissingCertificateShowsTheErrorAndSendsNothing()
        {
            Assert.Null(Add("127.0.0.9"));
            Find("textBoxCertFile").Text = Path.Combine(folder, "missing.pem");
            Assert.NotNull(CloseMessage(delegate { Click("buttonSend"); }));
            // The failed file check leaves Send enabled and the row's Status empty.
            Assert.True(SendEnabled());
            Assert.Equal("", Devices.Items[0].SubItems[4].Text);
        }
    }
}
