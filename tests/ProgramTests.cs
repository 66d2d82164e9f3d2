using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace ConsoleApplication1.Tests
{
    public class ProgramTests
    {
        // Runs the built program in a terminal, types the address and then a key, and returns its lines.
        private static string[] Run(string address)
        {
            string program = Path.Combine(AppContext.BaseDirectory, "ConsoleApplication1.dll");
            // script runs the program under a pseudo-terminal rather than a pipe as its console,
            // and /dev/null discards the typescript file it would write.
            ProcessStartInfo info = new ProcessStartInfo("script", "-qec \"dotnet " + program + "\" /dev/null");
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            using (Process process = Process.Start(info))
            {
                process.StandardInput.Write(address + "\nx");
                process.StandardInput.Flush();
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000));
                Assert.Equal(0, process.ExitCode);
                // The terminal turns each '\n' into "\r\n", so the trailing '\r' is removed before
                // comparing lines.
                return output.Split('\n').Select(line => line.Trim('\r')).ToArray();
            }
        }

        [Fact]
        public void WrongAddressPrintsTheOpenError()
        {
            string[] lines = Run("127.0.0.1");

            Assert.Contains(lines, line => line.StartsWith("viOpen: The resource is not present"));
        }

        [Fact]
        public void MeasurementPrintsTraceAndMarker()
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "SpectrumAnalyzer.dll") + " 2400=-20 10500=-5");
            info.RedirectStandardOutput = true;
            using (Process analyzer = Process.Start(info))
            {
                try
                {
                    // Waiting for the "Listening on" line ensures the listener is up before the
                    // program connects.
                    analyzer.StandardOutput.ReadLine();
                    string[] lines = Run("127.0.0.1");

                    Assert.Contains("Options: \"SA\"", lines);
                    Assert.Contains("Traces: \"Trc1,POWer\"", lines);
                    Assert.Equal(2, lines.Count(line => line == "SYSTem:ERRor? 0,\"No error\", status = VI_SUCCESS"));
                    Assert.Contains("Data ready", lines);
                    string[] points = lines.Where(line => line.Contains(" MHz\tPow: ")).ToArray();
                    Assert.Equal(201, points.Length);
                    Assert.StartsWith("100 MHz\t", points[0]);
                    Assert.StartsWith("12000 MHz\t", points[200]);
                    // The sweep step is (12000 - 100) / 200 = 59.5 MHz, so point 39 lies at 100 +
                    // 39 × 59.5 = 2420.5 MHz. It is 20.5 MHz from the 2400 MHz tone, within half a
                    // step (29.75), and takes its -20. Point 175 lies at 10512.5 MHz, 12.5 MHz
                    // from the tone at 10500, and takes -5.
                    Assert.Equal("2420.5 MHz\tPow: -20", points[39]);
                    Assert.Equal("10512.5 MHz\tPow: -5", points[175]);
                    Assert.Contains("Marker #1 value: -20", lines);
                }
                finally
                {
                    // The analyzer accepts clients forever, so it must be killed even when an
                    // assertion fails.
                    analyzer.Kill();
                }
            }
        }
    }
}
