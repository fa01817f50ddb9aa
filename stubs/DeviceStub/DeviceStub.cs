// Stands in for a device's command port, the hardware these machines lack: it gives a '>' prompt,
// takes "load certificate <server> <port>", fetches the file from that server and saves it.
// Usage: DeviceStub <address> <folder> [port, 23 by default]
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace DeviceStub
{
    class Program
    {
        static void Main(string[] args)
        {
            int port = args.Length > 2 ? int.Parse(args[2]) : 23;
            TcpListener listener = new TcpListener(IPAddress.Parse(args[0]), port);
            listener.Start();
            Console.WriteLine("Listening on " + listener.LocalEndpoint);
            while (true)
            {
                TcpClient command = listener.AcceptTcpClient();
                try
                {
                    Serve(command.GetStream(), args[1]);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error: " + ex.Message);
                }
                command.Close();
            }
        }

        static void Serve(NetworkStream ns, string folder)
        {
            byte[] prompt = Encoding.ASCII.GetBytes("device>");
            ns.Write(prompt, 0, prompt.Length);
            string line = new StreamReader(ns, Encoding.ASCII).ReadLine();
            Match command = Regex.Match(line == null ? "" : line, "^load certificate (\\S+) (\\d+)$");
            if (!command.Success)
                throw new IOException("Unknown command: " + line);

            string server = command.Groups[1].Value;
            TcpClient download = new TcpClient(server, int.Parse(command.Groups[2].Value));
            NetworkStream stream = download.GetStream();

            // The header "filename=<name>;filesize=<n>;" has no length, so it is read a byte at a
            // time up to the ';' that ends the filesize field, leaving the file's bytes unread.
            StringBuilder header = new StringBuilder();
            Match fields;
            do
            {
                int b = stream.ReadByte();
                if (b < 0)
                    throw new IOException("Connection closed in the header: " + header);
                header.Append((char)b);
                fields = Regex.Match(header.ToString(), "^filename=(.*);filesize=(\\d+);$");
            } while (!fields.Success);

            string name = Path.GetFileName(fields.Groups[1].Value);
            long size = long.Parse(fields.Groups[2].Value);
            byte[] buffer = new byte[1024];
            FileStream file = File.Create(Path.Combine(folder, name));
            for (long left = size; left > 0; )
            {
                int read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                if (read == 0)
                    throw new IOException("Connection closed after " + (size - left) + " of " + size + " bytes.");
                file.Write(buffer, 0, read);
                left -= read;
            }
            file.Close();
            download.Close();
            Console.WriteLine(name + " " + size + " bytes from " + server);
        }
    }
}
