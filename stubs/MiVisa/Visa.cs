// Stands in for the VISA library and its MiVisa wrapper: only the members that Program.cs calls,
// for TCPIP SOCKET resources, doing their I/O over a real TCP socket.
using System;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace MiVisa
{
    public enum ViStatus
    {
        VI_SUCCESS = 0,
        VI_ERROR_RSRC_NFOUND = unchecked((int)0xBFFF0011),
        VI_ERROR_INV_RSRC_NAME = unchecked((int)0xBFFF0012),
        VI_ERROR_TMO = unchecked((int)0xBFFF0015),
        VI_ERROR_CONN_LOST = unchecked((int)0xBFFF00A6)
    }

    public enum ViAccessMode
    {
        VI_EXCLUSIVE_LOCK = 1
    }

    public enum ViAttr
    {
        VI_ATTR_TMO_VALUE = 0x3FFF001A
    }

    public class ViSession
    {
        internal Socket Socket;
        internal int Timeout = 2000;
    }

    public static class Visa
    {
        public static ViStatus GetDefaultRM(out ViSession vi)
        {
            vi = new ViSession();
            return ViStatus.VI_SUCCESS;
        }

        // Resource: TCPIP::host::port::SOCKET, anything after SOCKET is left alone.
        public static ViStatus Open(ViSession rm, string resource, ViAccessMode mode, int openTimeout, out ViSession vi)
        {
            vi = null;
            string[] parts = resource.Split("::");
            int port;
            if (parts.Length < 4 || !parts[0].Equals("TCPIP", StringComparison.OrdinalIgnoreCase) || parts[1] == ""
                || !int.TryParse(parts[2], out port) || !parts[3].Equals("SOCKET", StringComparison.OrdinalIgnoreCase))
            {
                return ViStatus.VI_ERROR_INV_RSRC_NAME;
            }
            // The access mode and resource manager are not used, so no lock is taken, unlike VISA,
            // where VI_EXCLUSIVE_LOCK locks the resource against other sessions.
            Socket socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
            bool connected;
            try
            {
                connected = socket.ConnectAsync(parts[1], port).Wait(openTimeout);
            }
            catch (AggregateException)
            {
                connected = false;
            }
            if (!connected)
            {
                socket.Dispose();
                return ViStatus.VI_ERROR_RSRC_NFOUND;
            }
            vi = new ViSession();
            vi.Socket = socket;
            return ViStatus.VI_SUCCESS;
        }

        public static ViStatus StatusDesc(ViSession vi, ViStatus status, StringBuilder desc)
        {
            desc.Clear();
            switch (status)
            {
                case ViStatus.VI_SUCCESS: desc.Append("Operation completed successfully."); break;
                case ViStatus.VI_ERROR_RSRC_NFOUND: desc.Append("The resource is not present: nothing answers at that address and port."); break;
                case ViStatus.VI_ERROR_INV_RSRC_NAME: desc.Append("The resource name cannot be parsed."); break;
                case ViStatus.VI_ERROR_TMO: desc.Append("The timeout expired before the operation completed."); break;
                case ViStatus.VI_ERROR_CONN_LOST: desc.Append("The connection for the session has been lost."); break;
                default: desc.Append("Unknown status " + (int)status + "."); break;
            }
            return ViStatus.VI_SUCCESS;
        }

        public static ViStatus SetAttribute(ViSession vi, ViAttr attribute, int value)
        {
            // The attribute argument is ignored: every call sets the read timeout, whereas VISA
            // sets only the attribute named.
            vi.Timeout = value;
            return ViStatus.VI_SUCCESS;
        }

        // Fills C-style %d and %lf (six decimals) from args; with no args the text goes as it is.
        public static ViStatus Printf(ViSession vi, string format, params object[] args)
        {
            int next = 0;
            string text = args.Length == 0 ? format : Regex.Replace(format, "%(lf|d)", m => m.Value == "%d"
                ? Convert.ToString(args[next++], CultureInfo.InvariantCulture)
                : Convert.ToDouble(args[next++]).ToString("F6", CultureInfo.InvariantCulture));
            try
            {
                vi.Socket.Send(Encoding.ASCII.GetBytes(text));
            }
            catch (SocketException)
            {
                return ViStatus.VI_ERROR_CONN_LOST;
            }
            return ViStatus.VI_SUCCESS;
        }

        public static ViStatus Queryf(ViSession vi, string writeFormat, string readFormat, StringBuilder reply)
        {
            ViStatus status = Printf(vi, writeFormat);
            return status == ViStatus.VI_SUCCESS ? Scanf(vi, readFormat, reply) : status;
        }

        // %T: one reply up to and including its '\n', read byte by byte so that nothing after it is taken.
        public static ViStatus Scanf(ViSession vi, string format, StringBuilder reply)
        {
            // The format is ignored and every call reads one line up to '\n', whereas VISA's
            // viScanf parses the reply according to the format given.
            reply.Clear();
            byte[] one = new byte[1];
            uint count;
            do
            {
                ViStatus status = Read(vi, one, 1, out count);
                if (status != ViStatus.VI_SUCCESS)
                {
                    return status;
                }
                reply.Append((char)one[0]);
            } while (one[0] != '\n');
            return ViStatus.VI_SUCCESS;
        }

        public static ViStatus Read(ViSession vi, byte[] buffer, uint count, out uint retCount)
        {
            retCount = 0;
            try
            {
                while (retCount < count)
                {
                    if (!vi.Socket.Poll(TimeSpan.FromMilliseconds(vi.Timeout), SelectMode.SelectRead))
                    {
                        return ViStatus.VI_ERROR_TMO;
                    }
                    int received = vi.Socket.Receive(buffer, (int)retCount, (int)(count - retCount), SocketFlags.None);
                    if (received == 0)
                    {
                        return ViStatus.VI_ERROR_CONN_LOST;
                    }
                    retCount += (uint)received;
                }
            }
            catch (SocketException)
            {
                return ViStatus.VI_ERROR_CONN_LOST;
            }
            return ViStatus.VI_SUCCESS;
        }

        public static ViStatus Close(ViSession vi)
        {
            if (vi.Socket != null)
            {
                vi.Socket.Close();
            }
            return ViStatus.VI_SUCCESS;
        }
    }
}
