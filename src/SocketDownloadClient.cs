/*
 * Drives a device over a TCP session so that it fetches a certificate file from this machine. It
 * connects to the device, reads until the device's '>' prompt arrives, then starts a TcpPollServer
 * thread that serves the file. Next it sends the device a load command naming that server's
 * address and port, and waits for the server thread to end. Progress and errors are written to the
 * given list item through TcpPollServer.Show.
 */
using System;
using System.Windows.Forms;

using System.Net.Sockets;
using System.Threading;
using System.IO;
using System.Text;

namespace CertFileTransfer2
{
    class SocketDownloadClient
    {
        private ListViewItem item;
        // Data buffer for incoming data.
        private int recv = 0;
        private byte[] data = new byte[1024];
        private int clientPort = 23;
        /// <summary>
        /// The same port is given to the local server and named in the command, so the device
        /// connects back to that server.
        /// </summary>
        private int serverPort = 31319;
        private string clientIPAddr = null;
        private string serverIPAddr = null;

        private FileInfo fileInfo = null;

        public SocketDownloadClient(FileInfo fileInfo, string ipAddr, int port, string serverIPAddr, ref ListViewItem item)
        {
            this.fileInfo = fileInfo;
            this.clientIPAddr = ipAddr;
            this.serverIPAddr = serverIPAddr;
            this.clientPort = port;
            this.item = item;
        }

        public void StartClientConnection()
        {
            // Data buffer for this client.
            byte[] sbytes = new Byte[1024];

            // With server address A this becomes "load certificate A 31319" followed by the
            // platform newline.
            String commandToClient = "load certificate " + serverIPAddr + " " + serverPort + Environment.NewLine;

            NetworkStream ns = null;
            Thread t_server = null;

            TcpClient tcpclnt;

            try
            {
                TcpPollServer.Show(item, 4, "Connecting to address " +  clientIPAddr + ":" + clientPort);
                // The constructor connects before returning; a refused or unreachable host raises
                // SocketException and the method ends.
                tcpclnt = new TcpClient(clientIPAddr, clientPort);

                TcpPollServer.Show(item, 4, "Connected to device(" +  clientIPAddr + ":" + clientPort + ")");
                // EnsureVisible runs through Invoke so that it executes on the list view's UI
                // thread.
                item.ListView.Invoke(new MethodInvoker(item.EnsureVisible));
                Thread.Sleep(500);
            }
            catch (SocketException)
            {
                TcpPollServer.Show(item, 4, "Unable to connect to device...");
                TcpPollServer.Show(item, 3, "Error");
                Thread.Sleep(500);
                return;
            }

            try
            {
                ns = tcpclnt.GetStream();

                bool looking = true;
                while (looking)
                {
                    // A read of zero bytes means the device closed the stream, which leaves
                    // looking true so the check below throws.
                    recv = ns.Read(sbytes, 0, sbytes.Length);
                    if (recv == 0)
                    {
                        break;
                    }

                    for (int i = 0; i < recv; ++i)
                    {
                        if ((char)sbytes[i] == '>')
                        {
                            looking = false;
                            break;
                        }
                    }
                }
                // Any failure here, a close before the prompt included, is reported as a read
                // timeout.
                if (looking)
                    throw new IOException("The device closed the connection before its prompt.");
            }
            catch (Exception)
            {
                TcpPollServer.Show(item, 3, "Error");
                TcpPollServer.Show(item, 4, "Read Timeout...");
                tcpclnt.Close();
                return;
            }

            TcpPollServer.Show(item, 4, "Starting Server....");
            Thread.Sleep(500);

            // start server
            TcpPollServer tcpsrv = new TcpPollServer(serverIPAddr, serverPort, fileInfo, ref item);
            // The server thread starts before the command is sent, with a short pause, so the
            // device has a server to connect back to.
            t_server = new Thread(new ThreadStart(tcpsrv.StartServer));
            t_server.Start();

            TcpPollServer.Show(item, 4, "client sending command...");
            Thread.Sleep(500);
            // send command
            ASCIIEncoding asen = new ASCIIEncoding();
            sbytes = asen.GetBytes(commandToClient);
            ns.Write(sbytes, 0, sbytes.Length);

            // wait for server to be finished
            t_server.Join();

            // The device session stays open until Join returns, and is closed only after the
            // server has finished.
            ns.Close();
            tcpclnt.Close();
        }
    }
}
