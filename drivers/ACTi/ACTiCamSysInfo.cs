/*
 * Fetches a camera's system information with a hand-built HTTP/1.1 GET over TCP port 80 and parses
 * the response body, read as name=value lines, into the public fields. The constructor stores the
 * address and credentials and sets every result field to empty or null. GetCameraSysInfo must run
 * before ToString can show anything but empty values. MACStrToInt turns each received two-digit
 * hex MAC group into an int, and MACIntToStr turns those ints back into uppercase hex for
 * ToString, so the MAC is held as six ints between parsing and display.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Text;

namespace Zaltevo.EasyView.Driver.ACTi
{
    public class CACTiCamSysInfo
    {
        private IPAddress m_IPAddress;
        private string m_Name        = "";
        private string m_Password    = "";
        public string  m_FirmwareVersion;
        /// <summary>
        /// Stays null until a response holds a MAC Address line with exactly six colon-separated
        /// groups; each element is then in 0..255.
        /// </summary>
        public int[]   m_MACAddress;
        public string  m_ProductionID;
        public string  m_FactoryDefaultType;
        public string  m_CompanyName;
        public string  m_WebSite;


        public CACTiCamSysInfo(IPAddress IpAddress, string Name, string Password)
        {
            m_IPAddress = IpAddress;
            m_Name = Name;
            m_Password = Password;

            m_FirmwareVersion = "";
            m_MACAddress = null;
            m_ProductionID = "";
            m_FactoryDefaultType = "";
            m_CompanyName = "";
            m_WebSite = "";
        }

        /// <summary>
        /// Reads only the first two characters as one hex byte, the high digit times 16 plus the
        /// low digit, and ignores any characters after them. A string shorter than two characters,
        /// or a non-hex character in either position, gives 0, the same as "00". Example: "3F"
        /// gives 3*16 + 15 = 63.
        /// </summary>
        private int MACStrToInt(string str)
        {
            if (str.Length < 2)
            {
                return 0;
            }

            int i = 0;

            char[] charArray = str.ToCharArray();

            if (charArray[0] >= '0' && charArray[0] <= '9')
            {
                i += (charArray[0] - '0') * 16;
            }
            else if (charArray[0] >= 'A' && charArray[0] <= 'F')
            {
                i += (charArray[0] - 'A' + 0xa) * 16;
            }
            else if (charArray[0] >= 'a' && charArray[0] <= 'f')
            {
                i += (charArray[0] - 'a' + 0xa) * 16;
            }
            else
            {
                return 0;
            }

            if (charArray[1] >= '0' && charArray[1] <= '9')
            {
                i += (charArray[1] - '0');
            }
            else if (charArray[1] >= 'A' && charArray[1] <= 'F')
            {
                i += (charArray[1] - 'A' + 0xa);
            }
            else if (charArray[1] >= 'a' && charArray[1] <= 'f')
            {
                i += (charArray[1] - 'a' + 0xa);
            }
            else
            {
                return 0;
            }

            return i;
        }

        /// <summary>
        /// Gives an empty string for values outside 0..255, otherwise two uppercase hex digits. The
        /// high digit is intvalue/16 and the low digit is the remainder. Example: 63 gives first 3
        /// and second 63 - 48 = 15, so "3F". Values below 16 keep the leading zero, so 10 becomes
        /// "0A".
        /// </summary>
        private string MACIntToStr(int intvalue)
        {
            int first;
            int second;

            if (intvalue < 0 || intvalue > 255)
            {
                return "";
            }

            StringBuilder sb = new StringBuilder();

            first = intvalue / 16;

            char c;

            if (first >= 0 && first <= 9)
            {
                c = (char)('0' + first);
                sb.Append(c);
            }
            else
            {
                c = (char)('A' + first - 10);
                sb.Append(c);
            }

            second = intvalue - (first * 16);

            if (second >= 0 && second <= 9)
            {
                c = (char)('0' + second);
                sb.Append(c);
            }
            else
            {
                c = (char)('A' + second - 10);
                sb.Append(c);
            }

            return sb.ToString();
        }


        public override string ToString()
        {
            string str = "";

            str += "Firmware Version = " + m_FirmwareVersion + "\n";

            // The MAC is formatted only when at least six entries exist; otherwise the label is
            // written with an empty value.
            if (m_MACAddress != null && m_MACAddress.Length >= 6)
            {
                str += "MAC Address = " + MACIntToStr(m_MACAddress[0]) + ":" + MACIntToStr(m_MACAddress[1]) + ":" + MACIntToStr(m_MACAddress[2]) + ":" + MACIntToStr(m_MACAddress[3]) + ":" + MACIntToStr(m_MACAddress[4]) + ":" + MACIntToStr(m_MACAddress[5]) + "\n";
            }
            else
            {
                str += "MAC Address = " + "\n";
            }

            str += "Production ID = " + m_ProductionID + "\n";
            str += "Factory Default Type = " + m_FactoryDefaultType + "\n";
            str += "Company Name = " + m_CompanyName + "\n";
            str += "Web Site = " + m_WebSite + "\n";

            return str;
        }


        /// <summary>
        /// Returns true once the whole response has been read and scanned, even if none of the
        /// known names appeared. Any exception from connecting, sending, receiving or parsing gives
        /// false, and fields assigned before the exception keep their new values. The finally block
        /// closes the socket on both paths.
        /// </summary>
        public bool GetCameraSysInfo()
        {
            bool result;
            StringBuilder sb;
            char[] cr;
            byte[] br;
            int i;
            IPEndPoint endpoint;
            Socket skt = null;
            int revlen = 0;
            StringBuilder   HttpResponse;
            int             ridx;
            StringBuilder   HttpContent;
            string          content;
            string[]        lines;
            string[]        nvpair;
            string          name,value;
            string[]        macArray;
            int             k;

            try
            {
                // GET /cgi-bin/system?USER=ADMIN&PWD=123456&SYSTEM_INFO HTTP/1.1<CR><LF>
                // Connection: close<CR><LF>
                // Host: x.x.x.x<CR><LF>
                // <CR><LF>

                sb = new StringBuilder();

                sb.Append("GET /cgi-bin/system?");
                // Percent-escaping keeps an '&' or '=' in the name or password from splitting the
                // query string; null is sent as an empty value.
                sb.Append("USER=" + Uri.EscapeDataString(m_Name ?? "") + "&");
                sb.Append("PWD=" + Uri.EscapeDataString(m_Password ?? "") + "&");
                sb.Append("SYSTEM_INFO HTTP/1.1\r\n");
                sb.Append("Connection: close\r\n");
                sb.Append("Host: " + m_IPAddress.ToString() + "\r\n");
                sb.Append("\r\n");

                // Each char is narrowed to one byte. This is enough because the escaped request is
                // plain ASCII, so the byte count equals sb.Length.
                cr = sb.ToString().ToCharArray();

                br = new Byte[sb.Length];

                for (i = 0; i < sb.Length; i++)
                {
                    br[i] = (Byte)(cr[i]);
                }

                endpoint = new IPEndPoint(m_IPAddress, 80);
                skt = new Socket(endpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                // Each Receive waits at most 3000 ms. A timeout throws SocketException, so a
                // camera that never closes the connection ends in the catch with a false result.
                skt.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 3000);
                skt.Connect(endpoint);
                skt.Send(br);

                revlen = 0;
                HttpResponse = new StringBuilder();

                // Reads 256-byte chunks until Receive returns 0, which happens when the server
                // closes the connection, as the Connection: close header asks. Each byte becomes
                // one char with no decoding.
                while (true)
                {
                    br = new byte[256];
                    revlen = skt.Receive(br, br.Length, SocketFlags.None);
                    if (revlen <= 0)
                    {
                        break;
                    }
                    for (i = 0; i < revlen; i++)
                    {
                        HttpResponse.Append((char)br[i]);
                    }
                }

                cr = HttpResponse.ToString().ToCharArray();

                HttpContent = new StringBuilder();
                // Finds the blank line that ends the headers. ridx stops on the second '\n' of
                // "\n\n" or, after the increment, on the '\n' of "\n\r\n". If no blank line
                // exists, ridx ends at Length and the body comes out empty.
                for (ridx = 1; ridx < HttpResponse.Length; ridx++)
                {
                    if (cr[ridx - 1] == '\n' && cr[ridx] == '\n')
                    {
                        break;
                    }
                    if (cr[ridx - 1] == '\n' && cr[ridx] == '\r' && ridx + 1 < HttpResponse.Length && cr[ridx + 1] == '\n')
                    {
                        ridx++;
                        break;
                    }
                }

                // Steps past that final newline so the body starts on the next character; for an
                // empty response ridx becomes 2 and nothing is copied.
                ridx++;

                for (; ridx < HttpResponse.Length; ridx++)
                {
                    HttpContent.Append(cr[ridx]);
                }

                content = HttpContent.ToString();
                // Splitting on '\n' leaves a trailing '\r' on each line; the Trim calls below
                // remove it.
                lines = content.Split('\n');

                for (i = 0; i < lines.Length; i++)
                {
                    nvpair = lines[i].Split('=');

                    // Only lines with exactly one '=' are used, so a value that itself contains
                    // '=' is skipped. Example: "Firmware Version = A1.2\r" gives name "Firmware
                    // Version" and value "A1.2".
                    if (nvpair.Length == 2)
                    {
                        name = nvpair[0].Trim();
                        value = nvpair[1].Trim();

                        if (name.CompareTo("Firmware Version") == 0)
                        {
                            m_FirmwareVersion = value;
                        }

                        if (name.CompareTo("MAC Address") == 0)
                        {
                            macArray = value.Split(':');
                            // A MAC value with any other number of groups leaves the previous
                            // m_MACAddress as it was.
                            if (macArray.Length == 6)
                            {
                                m_MACAddress = new int[6];
                                for (k = 0; k < macArray.Length; k++)
                                {
                                    m_MACAddress[k] = MACStrToInt(macArray[k]);
                                }
                            }
                        }

                        if (name.CompareTo("Production ID") == 0)
                        {
                            m_ProductionID = value;
                        }

                        if (name.CompareTo("Factory Default Type") == 0)
                        {
                            m_FactoryDefaultType = value;
                        }

                        if (name.CompareTo("Company Name") == 0)
                        {
                            m_CompanyName = value;
                        }

                        if (name.CompareTo("Web Site") == 0)
                        {
                            m_WebSite = value;
                        }
                    }
                }

                result = true;
            }
            catch
            {
                result = false;
            }
            finally
            {
                if (skt != null)
                {
                    skt.Close();
                }
            }

            return result;
        }
    }
}
