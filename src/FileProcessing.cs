/*
 * Reads and checks IPv4 address lists and opens files. ReadIPFile validates each line with
 * IsValidIPAddress, and AdvanceLevel adds two rejection rules, each reported in a message box.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Net.Sockets;

namespace CertFileTransfer2
{
    internal class FileProcessing
    {
        //Reads the IP Address file and returns a list of the IP Addresses
		public static IList ReadIPFile(string fileName)
		{
			// Declared outside the try so the catch block can close the reader if reading stops
			// partway.
			StreamReader SR = null; 
			ArrayList aryList = null;
			try
			{

				SR = new StreamReader(fileName);
				aryList = new ArrayList();
				int length = 0;
				string myLine;
                while ((myLine = SR.ReadLine()) != null)
                {
                    length += myLine.Length;
                    // IsValidIPAddress anchors both ends, so a line with surrounding spaces or
                    // other extra text ends the read here.
                    if (!IsValidIPAddress(myLine))
                        throw new Exception("Invalid IP Address found in file.");

                    aryList.Add(myLine);
                }
				SR.Close();

			}
			catch(Exception ex)
			{
				MessageBox.Show(ex.Message);
				if (SR!=null) 
					SR.Close();
			}
			// After an error the list holds only the lines read before it, and it stays null if
			// the file could not be opened.
			return aryList;
		}

		/// <summary>
		/// Verifies inbound a.b.c.d string to ensure entry is valid..prevents mistaken input of 0.x.y.z errors
		/// </summary>
        public static bool AdvanceLevel(string strIPAddressField)
        {
            bool _flag = !Regex.IsMatch(strIPAddressField, "^\\b([0]?)\\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\\b");
            if (!_flag)
            {
                MessageBox.Show("Internet Protocol (IP) Address cannot begin with a 0 (zero)." + Environment.NewLine + "To continue please enter a valid IP address.", "Invalid Internet Protocol (IP) Address", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return false;
            }
            _flag = !Regex.IsMatch(strIPAddressField, "^\\b(224).(\\d{1,2}|1\\d\\d|2[0-4]\\d|25[0-5])\\.(\\d{1,2}|1\\d\\d|2[0-4]\\d|25[0-5])\\.(\\d{1,2}|1\\d\\d|2[0-4]\\d|25[0-5]?)\\b");
            if (!_flag)
            {
                MessageBox.Show("Multicast addresses (224.0.0.0 - 224.255.255.255) cannot be used." + Environment.NewLine + "To continue please enter a valid IP address.", "Invalid Internet Protocol (IP) Address.", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return false;
            }
            return true;
        }
		/// <summary>
		/// Tests string to see if itis valid IP Address
		/// </summary>
		public static bool IsValidIPAddress(string ipAddr)
		{
			// One octet from 0 to 255. Leading zeros are accepted, so "010" matches and "256" does
			// not.
			string ValidIpAddressRegex = @"(?:25[0-5]|2[0-4]\d|[01]?\d?\d)";
			Regex IP4Regex = new Regex(@"^" + ValidIpAddressRegex + @"\." + ValidIpAddressRegex + @"\." 
				+ ValidIpAddressRegex + @"\." + ValidIpAddressRegex + "$", RegexOptions.Singleline);
			if (IP4Regex.IsMatch(ipAddr))
				return true;
			else
				return false;
		}
		/// <summary>
		/// Utility for input file..strips spaces from string
		/// </summary>
		public static string StripSpaces(string txt)
		{
			StringBuilder p = new StringBuilder(25);
			if (p != null)
			{
				char[] chrs = txt.ToCharArray();

				for(int x = 0; x < chrs.Length; x++)
				{
					// Only the space character is removed. Tabs and other whitespace stay.
					if (chrs[x] != ' ')
						p.Append(chrs[x]);
				}
			}

			return p.ToString();
		}

		public static FileStream ReadFile(string fileName)
		{
			FileInfo info = new FileInfo(fileName);
			// The caller owns the returned stream and must close it.
			FileStream ReadStream = info.OpenRead();
			return ReadStream;
		}
    }
}
