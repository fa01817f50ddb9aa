using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Text;
using System.Windows.Forms;


namespace CertFileTransfer2
{
	/// <summary>
	/// Serves one file to one receiver over a single TCP connection and reports progress into the
	/// columns of one list row.
	/// </summary>
	internal class TcpPollServer
	{
		private string	ipAddr	= "";
		private int		port	= 31319;
		private ListViewItem item = null;
		private FileInfo fileInfo = null;

		/// <summary>
		/// Returns the local host's addresses as strings, in the order the resolver lists them.
		/// </summary>
		public static IList GetNetwork()
		{
            ArrayList _ipAddresses = new ArrayList();
            string _hostName = Dns.GetHostName();
            IPHostEntry _ipEntry = Dns.GetHostEntry(_hostName);
            IPAddress _ipAddr;

            foreach (IPAddress _ipAddr_loopVariable in _ipEntry.AddressList)
            {
                _ipAddr = _ipAddr_loopVariable;
				_ipAddresses.Add(_ipAddr.ToString());
            }
            return _ipAddresses;
		}
		public TcpPollServer(string ipAddr, int port, FileInfo info, ref ListViewItem item)
		{
			this.ipAddr = ipAddr;
			this.port = port;
			this.fileInfo = info;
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
			// Column 4 holds status text, column 3 the state and column 2 the byte count.
			item.SubItems[4].Text = "Starting Server(" + ipAddr + ":" + port + ")";
			item.ListView.Update();

			Socket server = new Socket(AddressFamily.InterNetwork,
				SocketType.Stream, ProtocolType.Tcp);
			server.Bind(ep);
			server.Listen(10);

			// The row is updated from whatever thread runs this method, so the cross-thread check
			// is switched off for the whole process.
			Control.CheckForIllegalCrossThreadCalls = false;
			count = 0;
			while (true)
			{
				count++;
				item.SubItems[4].Text = "Waiting for connection (" + count + ")...";
				item.ListView.Update();
				bool readble;
				try
				{
					// Each poll waits up to one second (the timeout is in microseconds); a
					// readable listening socket means a connection is pending.
					readble = server.Poll(1000000, SelectMode.SelectRead);
					if (readble)
						break;
					else if (count > 10)
					{
						item.SubItems[3].Text = "Error";
						item.SubItems[4].Text = "Time Exceeded... Shutting down...";
						item.ListView.Update();
						server.Shutdown(SocketShutdown.Both);
					}
				}
				catch (SocketException)
				{
					server.Close();
					return;
				}
			}

			Socket client = server.Accept();
			IPEndPoint clientInfo = (IPEndPoint) client.RemoteEndPoint;

			item.SubItems[3].Text = "Connected";
			item.SubItems[4].Text = "Connected with " + clientInfo.Address + " at port " + clientInfo.Port + ".";
			item.ListView.Update();

			// The header has no length prefix or terminator, so the receiver must split it from
			// the file bytes by the final ";" of the filesize field.
			string headerInfo = "filename=" + fName + 
				";filesize=" + fSize + ";";
			ASCIIEncoding encoding = new ASCIIEncoding();
			sendBuffer = encoding.GetBytes(headerInfo);
			// The header length is counted in characters, which equals the byte count only because
			// ASCII encodes one byte per character.
			client.Send(sendBuffer, headerInfo.Length, SocketFlags.None);

			int read;
			int sent = 0;
			// The buffer here is the header's byte array, so each file chunk is limited to the
			// header's length rather than 1024 bytes.
			read = fStream.Read(sendBuffer, 0, sendBuffer.Length);
			item.SubItems[2].Text = sent + " bytes of " + fSize + " sent.";
			item.ListView.Update();
			while (read > 0)
			{
				sent += read;
				client.Send(sendBuffer, read, SocketFlags.None);
				item.SubItems[2].Text = sent + " bytes of " + fSize + " sent.";
				item.ListView.Update();
				read = fStream.Read(sendBuffer, 0, sendBuffer.Length);
			}
			fStream.Close();

			item.SubItems[4].Text = "Disconnected from " + clientInfo.Address;
			client.Close();
			server.Close();
		
			item.Checked = false;
			item.SubItems[3].Text = "Completed";
			item.SubItems[4].Text = "Download completed successfully.";
			item.ListView.Update();
		}
	}
}
