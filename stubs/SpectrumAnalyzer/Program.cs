// A plain stand-in for the network spectrum analyzer: it serves the SCPI commands that
// src/Program.cs sends on 127.0.0.1 port 8888 and sweeps a flat noise floor plus the tones
// given on its command line as MHz=dBm pairs (2400=-20 10500=-5).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SpectrumAnalyzer
{
    class Program
    {
        const double Floor = -90;
        static Dictionary<double, double> tones = new Dictionary<double, double>();
        static Queue<string> errors = new Queue<string>();
        static Dictionary<string, string> traces;
        static double start, stop, markerStart, markerStop;
        static int points;
        static double[] trace;

        static void Main(string[] args)
        {
            foreach (string arg in args.Length > 0 ? args : new[] { "5000=-30" })
            {
                string[] pair = arg.Split('=');
                tones[double.Parse(pair[0], CultureInfo.InvariantCulture) * 1e6] = double.Parse(pair[1], CultureInfo.InvariantCulture);
            }
            Reset();
            TcpListener listener = new TcpListener(IPAddress.Loopback, 8888);
            listener.Start();
            Console.Out.WriteLine("Listening on 127.0.0.1:8888");
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    try
                    {
                        NetworkStream stream = client.GetStream();
                        StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            // After ';' a header without a leading ':' continues the node of the one before.
                            string path = "";
                            foreach (string part in line.Split(';'))
                            {
                                string command = part.Trim();
                                int space = command.IndexOf(' ');
                                string header = space < 0 ? command : command.Substring(0, space);
                                string value = space < 0 ? "" : command.Substring(space + 1).Trim();
                                if (header.StartsWith(":"))
                                {
                                    header = header.Substring(1);
                                    path = "";
                                }
                                if (!header.StartsWith("*"))
                                {
                                    header = path + header;
                                    path = header.Substring(0, header.LastIndexOf(':') + 1);
                                }
                                Execute(header.ToUpperInvariant(), value, stream);
                            }
                        }
                    }
                    catch (IOException)
                    {
                    }
                }
            }
        }

        static void Reset()
        {
            traces = new Dictionary<string, string> { { "Trc1", "POWer" } };
            start = 9e3;
            stop = 12e9;
            markerStart = 0;
            markerStop = double.MaxValue;
            points = 201;
            trace = new double[0];
        }

        static void Execute(string header, string value, NetworkStream stream)
        {
            try
            {
                // Headers match only in full long form. A short form such as SYST:ERR?, or one
                // that leaves out an optional node such as SENSe, is queued as -113, whereas SCPI
                // instruments accept both.
                switch (header)
                {
                    case "*RST": Reset(); break;
                    case "*CLS": errors.Clear(); break;
                    case "*OPC?": Reply(stream, "1"); break;
                    case "SYSTEM:ERROR?": Reply(stream, errors.Count > 0 ? errors.Dequeue() : "0,\"No error\""); break;
                    case "SYSTEM:MCLASS:CATALOG?": Reply(stream, "\"SA\""); break;
                    case "CALCULATE:PARAMETER:DELETE:ALL": traces.Clear(); break;
                    case "CALCULATE:PARAMETER:DEFINE":
                        string[] definition = value.Split(',');
                        traces[definition[0].Trim('"')] = definition[1];
                        break;
                    case "CALCULATE:PARAMETER:CATALOG?":
                        Reply(stream, "\"" + string.Join(",", traces.Select(t => t.Key + "," + t.Value)) + "\"");
                        break;
                    case "CALCULATE:PARAMETER:SELECT":
                    case "CALCULATE:MARKER1:FUNCTION:TRACKING:SOURCE":
                        CheckTrace(value);
                        break;
                    // These settings are accepted and dropped with no effect on the sweep or the
                    // marker, whereas an analyzer applies them.
                    case "SENSE:POWER:RLEVEL":
                    case "SENSE:BANDWIDTH:RESOLUTION:AUTO":
                    case "SENSE:BANDWIDTH":
                    case "SENSE:BANDWIDTH:VIDEO:AUTO":
                    case "SENSE:BANDWIDTH:VIDEO":
                    case "SENSE:DETECTOR:FUNCTION":
                    case "CALCULATE:MARKER1:STATE":
                    case "CALCULATE:MARKER1:FUNCTION:DOMAIN:USER:RANGE":
                    case "CALCULATE:MARKER1:FUNCTION:SELECT":
                    case "INITIATE:CONTINUOUS":
                    case "FORMAT":
                        break;
                    case "SENSE:FREQUENCY:START": start = Frequency(value); break;
                    case "SENSE:FREQUENCY:STOP": stop = Frequency(value); break;
                    case "SENSE:SWEEP:POINTS": points = int.Parse(value, CultureInfo.InvariantCulture); break;
                    case "CALCULATE:MARKER1:FUNCTION:DOMAIN:USER:START": markerStart = Frequency(value); break;
                    case "CALCULATE:MARKER1:FUNCTION:DOMAIN:USER:STOP": markerStop = Frequency(value); break;
                    case "INITIATE:IMMEDIATE":
                        // Each point takes the strongest tone within half a point step of it, else the floor.
                        double step = (stop - start) / (points - 1);
                        trace = new double[points];
                        for (int i = 0; i < points; i++)
                        {
                            trace[i] = tones.Where(t => Math.Abs(t.Key - PointFrequency(i)) <= step / 2).Select(t => t.Value).DefaultIfEmpty(Floor).Max();
                        }
                        break;
                    case "CALCULATE:DATA?":
                        // IEEE 488.2 definite-length block of REAL,64 values.
                        byte[] data = new byte[trace.Length * 8];
                        Buffer.BlockCopy(trace, 0, data, 0, data.Length);
                        string length = data.Length.ToString(CultureInfo.InvariantCulture);
                        stream.Write(Encoding.ASCII.GetBytes("#" + length.Length + length));
                        stream.Write(data);
                        Reply(stream, "");
                        break;
                    case "CALCULATE:MARKER1:Y?":
                        if (CheckTrace(value))
                        {
                            double max = double.NegativeInfinity;
                            for (int i = 0; i < trace.Length; i++)
                            {
                                if (PointFrequency(i) >= markerStart && PointFrequency(i) <= markerStop && trace[i] > max)
                                {
                                    max = trace[i];
                                }
                            }
                            Reply(stream, max.ToString("R", CultureInfo.InvariantCulture));
                        }
                        break;
                    default: errors.Enqueue("-113,\"Undefined header\""); break;
                }
            }
            catch (FormatException)
            {
                errors.Enqueue("-104,\"Data type error\"");
            }
        }

        static bool CheckTrace(string value)
        {
            if (traces.ContainsKey(value.Trim('"')))
            {
                return true;
            }
            errors.Enqueue("-224,\"Illegal parameter value\"");
            return false;
        }

        static double PointFrequency(int i)
        {
            return start + i * (stop - start) / (points - 1);
        }

        static double Frequency(string value)
        {
            string number = value.ToUpperInvariant();
            double scale = number.EndsWith("GHZ") ? 1e9 : number.EndsWith("MHZ") ? 1e6 : number.EndsWith("KHZ") ? 1e3 : 1;
            return double.Parse(number.TrimEnd('G', 'M', 'K', 'H', 'Z'), CultureInfo.InvariantCulture) * scale;
        }

        static void Reply(NetworkStream stream, string text)
        {
            stream.Write(Encoding.ASCII.GetBytes(text + "\n"));
        }
    }
}
