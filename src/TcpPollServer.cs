/*
 * Sends one file over TCP to the first client that connects and shows progress in columns of a
 * ListView row (2 for bytes, 3 for state, 4 for detail). StartServer listens on the given address
 * and polls once a second for a client. It then sends an ASCII header with the file's name and
 * size, streams the file and closes everything. Show moves each update onto the thread that owns
 * the list.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Text;
using System.Windows.Forms;


namespace CertFileTransfer2
{
	internal class TcpPollServer
	{
		private string	ipAddr	= "";
		private int		port	= 31319;
		private ListViewItem item = null;
		private FileInfo fileInfo = null;

		public static IList GetNetwork()
		{
            ArrayList _ipAddresses = new ArrayList();
            string _hostName = Dns.GetHostName();
            // Resolving the local host name gives every address the machine has, which can include
            // IPv6 entries.
            IPHostEntry _ipEntry = Dns.GetHostEntry(_hostName);
            IPAddress _ipAddr;

            foreach (IPAddress _ipAddr_loopVariable in _ipEntry.AddressList)
            {
                _ipAddr = _ipAddr_loopVariable;
				_ipAddresses.Add(_ipAddr.ToString());
            }
            return _ipAddresses;
		}
		private delegate void ShowHandler(ListViewItem item, int column, string text);

		/// <summary>
		/// Sets one column of the row and repaints the list, on the thread that owns the list.
		/// </summary>
		internal static void Show(ListViewItem item, int column, string text)
		{
			// From another thread, Invoke runs this same method on the UI thread, and the caller
			// waits until the text is set.
			if (item.ListView.InvokeRequired)
			{
				item.ListView.Invoke(new ShowHandler(Show), new object[] { item, column, text });
				return;
			}
			item.SubItems[column].Text = text;
			// Update repaints at once, so progress shows while the send loop is still running.
			item.ListView.Update();
		}

		private void Uncheck()
		{
			item.Checked = false;
		}

		public TcpPollServer(string ipAddr, int port, FileInfo info, ref ListViewItem item)
		{
			this.ipAddr = ipAddr;
			this.port = port;
			this.fileInfo = info;
			// The reference to the caller's row is stored, so every update changes that visible
			// row.
			this.item = item;
		}

		public void StartServer()
		{
			int	count;
			byte[] sendBuffer = new Byte[1024];
			long fSize = fileInfo.Length;
			string fName = fileInfo.Name;
			FileStream fStream = fileInfo.OpenRead();
			IPEndPoint ep = new IPEndPoint(IPAddress.Parse(ipAddr), port);
			Show(item, 4, "Starting Server(" + ipAddr + ":" + port + ")");

			Socket server = new Socket(AddressFamily.InterNetwork,
				SocketType.Stream, ProtocolType.Tcp);
			server.Bind(ep);
			server.Listen(10);

			count = 0;
			while (true)
			{
				count++;
				Show(item, 4, "Waiting for connection (" + count + ")...");
				bool readble;
				try
				{
					// This waits up to 1,000,000 microseconds (one second). A readable listening
					// socket means a connection is pending, so Accept below returns with a client.
					readble = server.Poll(1000000, SelectMode.SelectRead);
					if (readble)
						break;
					else if (count > 10)
					{
						// After eleven failed polls the row shows an error and the listener is
						// shut down. A SocketException from this block closes the file and the
						// socket and ends the method.
						Show(item, 3, "Error");
						Show(item, 4, "Time Exceeded... Shutting down...");
						server.Shutdown(SocketShutdown.Both);
					}
				}
				catch (SocketException)
				{
					fStream.Close();
					server.Close();
					return;
				}
			}

			Socket client = server.Accept();
			IPEndPoint clientInfo = (IPEndPoint) client.RemoteEndPoint;

			Show(item, 3, "Connected");
			Show(item, 4, "Connected with " + clientInfo.Address + " at port " + clientInfo.Port + ".");

			// For a 100-byte file "a.txt" the header is "filename=a.txt;filesize=100;" (28 bytes),
			// and the file's raw bytes follow with no separator.
			string headerInfo = "filename=" + fName + 
				";filesize=" + fSize + ";";
			ASCIIEncoding encoding = new ASCIIEncoding();
			sendBuffer = encoding.GetBytes(headerInfo);
			try
			{
				client.Send(sendBuffer, headerInfo.Length, SocketFlags.None);

				int read;
				int sent = 0;
				read = fStream.Read(sendBuffer, 0, sendBuffer.Length);
				Show(item, 2, sent + " bytes of " + fSize + " sent.");
				while (read > 0)
				{
					sent += read;
					client.Send(sendBuffer, read, SocketFlags.None);
					Show(item, 2, sent + " bytes of " + fSize + " sent.");
					read = fStream.Read(sendBuffer, 0, sendBuffer.Length);
				}
			}
			catch (SocketException)
			{
				// The receiver went away during the transfer.
				fStream.Close();
				client.Close();
				server.Close();
				Show(item, 3, "Error");
				Show(item, 4, "Transfer failed...");
				return;
			}
			fStream.Close();

			Show(item, 4, "Disconnected from " + clientInfo.Address);
			client.Close();
			server.Close();
		
			// Unchecking the row must run on the UI thread, so it goes through the list's Invoke.
			item.ListView.Invoke(new MethodInvoker(Uncheck));
			Show(item, 3, "Completed");
			Show(item, 4, "Download completed successfully.");
		}
	}
}
