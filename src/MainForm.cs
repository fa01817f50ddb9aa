/*
 * Builds a window listing device addresses, where a row's checkbox marks a device still to receive
 * the certificate. Rows come from a typed address or an address file. Send first checks that the
 * certificate opens, then copies the checked rows, the file and the server text into fields and
 * starts a worker thread. That thread hands each row to a SocketDownloadClient in turn, then
 * returns to the window's thread to re-enable Send, which stays disabled while a batch runs.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace CertFileTransfer2
{
    /// <summary>
    /// The main window: the list of devices, the server address the devices fetch the file from,
    /// the certificate file, and the button that sends it to every checked device.
    /// </summary>
    internal class MainForm : Form
    {
        // The device's command port, as in SocketDownloadClient.
        private const int DevicePort = 23;

        private ListView listViewDevices;
        private TextBox textBoxIPAddress;
        private Button buttonAdd;
        private Button buttonLoadIPFile;
        private ComboBox comboBoxServer;
        private TextBox textBoxCertFile;
        private Button buttonBrowse;
        private Button buttonSend;

        // What the send thread works on, taken when Send is clicked.
        private ArrayList sendItems;
        private string sendFile;
        private string sendServer;

        [STAThread]
        static void Main()
        {
            Application.Run(new MainForm());
        }

        public MainForm()
        {
            InitializeComponent();
            // Fills the server list from TcpPollServer.GetNetwork and preselects the first entry;
            // when that returns nothing, the box stays empty until text is typed.
            foreach (string addr in TcpPollServer.GetNetwork())
                comboBoxServer.Items.Add(addr);
            if (comboBoxServer.Items.Count > 0)
                comboBoxServer.SelectedIndex = 0;
        }

        private void InitializeComponent()
        {
            Text = "Certificate File Transfer";
            ClientSize = new Size(636, 400);

            Place(new Label(), "labelIPAddress", "IP Address:", 12, 15, 75);
            textBoxIPAddress = (TextBox)Place(new TextBox(), "textBoxIPAddress", "", 90, 12, 130);
            buttonAdd = (Button)Place(new Button(), "buttonAdd", "Add", 226, 10, 75);
            buttonAdd.Click += new EventHandler(buttonAdd_Click);
            buttonLoadIPFile = (Button)Place(new Button(), "buttonLoadIPFile", "Load IP File...", 307, 10, 110);
            buttonLoadIPFile.Click += new EventHandler(buttonLoadIPFile_Click);

            Place(new Label(), "labelServer", "Server:", 12, 45, 75);
            comboBoxServer = (ComboBox)Place(new ComboBox(), "comboBoxServer", "", 90, 42, 211);

            Place(new Label(), "labelCertFile", "Certificate:", 12, 75, 75);
            textBoxCertFile = (TextBox)Place(new TextBox(), "textBoxCertFile", "", 90, 72, 327);
            buttonBrowse = (Button)Place(new Button(), "buttonBrowse", "Browse...", 423, 70, 75);
            buttonBrowse.Click += new EventHandler(buttonBrowse_Click);
            buttonSend = (Button)Place(new Button(), "buttonSend", "Send Certificate", 504, 70, 120);
            buttonSend.Click += new EventHandler(buttonSend_Click);

            listViewDevices = (ListView)Place(new ListView(), "listViewDevices", "", 12, 105, 612);
            listViewDevices.Height = 283;
            listViewDevices.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            listViewDevices.View = View.Details;
            listViewDevices.CheckBoxes = true;
            listViewDevices.FullRowSelect = true;
            listViewDevices.Columns.Add("IP Address", 110, HorizontalAlignment.Left);
            listViewDevices.Columns.Add("Port", 45, HorizontalAlignment.Left);
            listViewDevices.Columns.Add("Progress", 150, HorizontalAlignment.Left);
            listViewDevices.Columns.Add("State", 75, HorizontalAlignment.Left);
            listViewDevices.Columns.Add("Status", 225, HorizontalAlignment.Left);
        }

        /// <summary>
        /// Sets the properties every control here shares, adds the control to the form and returns
        /// it, so callers can cast it and keep it in a field.
        /// </summary>
        private Control Place(Control control, string name, string text, int x, int y, int width)
        {
            control.Name = name;
            control.Text = text;
            control.Location = new Point(x, y);
            control.Width = width;
            Controls.Add(control);
            return control;
        }

        /// <summary>
        /// Adds a checked row for the address: checked means the certificate is still to be sent.
        /// </summary>
        private void AddDevice(string ipAddr)
        {
            ListViewItem item = new ListViewItem(new string[] { ipAddr, DevicePort.ToString(), "", "", "" });
            item.Checked = true;
            listViewDevices.Items.Add(item);
        }

        private void buttonAdd_Click(object sender, EventArgs e)
        {
            string ipAddr = FileProcessing.StripSpaces(textBoxIPAddress.Text);
            if (!FileProcessing.IsValidIPAddress(ipAddr))
            {
                MessageBox.Show("The IP address is invalid.", "Invalid IP Address", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }
            // Even a valid address gets a row only when FileProcessing.AdvanceLevel returns true.
            if (FileProcessing.AdvanceLevel(ipAddr))
                AddDevice(ipAddr);
        }

        private void buttonLoadIPFile_Click(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            if (dialog.ShowDialog(this) == DialogResult.OK)
                LoadIPFile(dialog.FileName);
        }

        /// <summary>
        /// Adds a row for each address that ReadIPFile returns, which after a bad line are the
        /// ones read before it.
        /// </summary>
        internal void LoadIPFile(string fileName)
        {
            IList addresses = FileProcessing.ReadIPFile(fileName);
            if (addresses == null)
                return;
            foreach (string addr in addresses)
                AddDevice(addr);
        }

        private void buttonBrowse_Click(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            if (dialog.ShowDialog(this) == DialogResult.OK)
                textBoxCertFile.Text = dialog.FileName;
        }

        private void buttonSend_Click(object sender, EventArgs e)
        {
            try
            {
                // Opens and closes the certificate only to check that it can be read; on failure
                // the message is shown, Send stays enabled and no row changes.
                FileProcessing.ReadFile(textBoxCertFile.Text).Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return;
            }
            // Copies the checked rows and both texts here on the window's thread, so the worker
            // reads these fields instead of the list and the boxes.
            sendItems = new ArrayList(listViewDevices.CheckedItems);
            sendFile = textBoxCertFile.Text;
            sendServer = comboBoxServer.Text;
            // Stays disabled until EnableSend runs, so a second batch cannot be started while this
            // one is in progress.
            buttonSend.Enabled = false;
            new Thread(new ThreadStart(SendToDevices)).Start();
        }

        /// <summary>
        /// Sends to the devices one at a time, as every transfer's server listens on the same port.
        /// </summary>
        private void SendToDevices()
        {
            for (int i = 0; i < sendItems.Count; i++)
            {
                ListViewItem item = (ListViewItem)sendItems[i];
                // The row goes to the client, which the tests show filling its Progress, State and
                // Status columns and unchecking it on success.
                SocketDownloadClient client = new SocketDownloadClient(new FileInfo(sendFile), item.Text, DevicePort, sendServer, ref item);
                client.StartClientConnection();
            }
            // Invoke runs EnableSend on the window's thread and waits for it; setting the button
            // from this thread would throw while cross-thread checks are on.
            Invoke(new MethodInvoker(EnableSend));
        }

        private void EnableSend()
        {
            buttonSend.Enabled = true;
        }
    }
}
