/*
 * Drives an instrument over a VISA raw-socket session, using an address typed at the console. It
 * resets the instrument and defines a power trace. It sets the reference level, bandwidths,
 * detector, frequency span and sweep points, and makes marker 1 track the maximum. It then runs
 * one sweep and reads the trace back as a binary block of 64-bit reals. Each point is printed with
 * its computed frequency, followed by the marker value. CheckError and WaitOPC send a query and
 * keep reading while the read times out. One StringBuilder is reused for every text reply, so each
 * read overwrites the last.
 */
using System;
using System.Text;

using MiVisa;

namespace ConsoleApplication1
{
    class Program
    {
        static void Main(string[] args)
        {
            // Shared reply buffer; every Queryf/Scanf below writes into it, so its content is only
            // valid until the next read.
            StringBuilder stringBuilder = new StringBuilder(1000);
            ViStatus status;
            ViSession defaultRM;
            string instrumentAddress;
            ViSession instr;
            //==========================================================
            // Open instrument session
            //==========================================================
            status = Visa.GetDefaultRM(out defaultRM);
            Console.Write("Enter instrument address: ");
            instrumentAddress = Console.In.ReadLine().Trim();
            // Resource string is TCPIP::<address>::8888::SOCKET::SA, a raw socket on port 8888,
            // opened with an exclusive lock and a 10000 ms open timeout.
            status = Visa.Open(defaultRM, "TCPIP::" + instrumentAddress + "::8888::SOCKET::SA", ViAccessMode.VI_EXCLUSIVE_LOCK, 10000, out instr);            
            if (status != ViStatus.VI_SUCCESS)
            {
                // No instrument session exists here, so the status text is looked up through the
                // resource manager.
                Visa.StatusDesc(defaultRM, status, stringBuilder);
                Console.Out.WriteLine("viOpen: " + stringBuilder);
                Console.ReadKey();
                return;
            }

            // 10000 ms I/O timeout; the wait loops retry on VI_ERROR_TMO, so this is how often
            // WaitOPC prints a progress dot.
            Visa.SetAttribute(instr, ViAttr.VI_ATTR_TMO_VALUE, 10000);


            //==========================================================
            // Preset instrument
            //==========================================================
            status = Visa.Printf(instr, "*RST\r\n");
            status = Visa.Printf(instr, "*CLS\r\n");

            //==========================================================
            // Check available options
            //==========================================================            
            status = Visa.Queryf(instr, "SYSTem:MCLass:CATalog?\n", "%T", stringBuilder);
            Console.Out.WriteLine("Options: " + stringBuilder);

            //==========================================================
            // Define trace and prepare for measurements
            //==========================================================            
            status = Visa.Printf(instr, "CALCulate:PARameter:DELete:ALL \n");
            // Later commands select "Trc1" by name, so the name must match here.
            status = Visa.Printf(instr, "CALCulate:PARameter:DEFine \"Trc1\",POWer\n");

            //==========================================================
            // Check available traces
            //==========================================================
            status = Visa.Queryf(instr, "CALCulate:PARameter:CATalog?\n", "%T", stringBuilder);
            Console.Out.WriteLine("Traces: " + stringBuilder);
            // Reads one entry from the error queue and prints it.
            status = CheckError(instr, ref stringBuilder);
            
            //==========================================================
            // Set parameters 
            //==========================================================
            double rlevel = 0;            
            status = Visa.Printf(instr, "SENSe:POWer:RLEVel %lf\n", rlevel);

            status = Visa.Printf(instr, "SENSe:BANDwidth:RESolution:AUTO OFF\n");
            double rbw = 1;            
            status = Visa.Printf(instr, "SENSe:BANDwidth %lfMHz\n", rbw);

            status = Visa.Printf(instr, "SENSe:BANDwidth:VIDeo:AUTO OFF\n");
            double vbw = 100;
            status = Visa.Printf(instr, "SENSe:BANDwidth:VIDeo %lfkHz\n", vbw);

            status = Visa.Printf(instr, "SENSe:DETector:FUNCtion NORMal\n");

            double start = 100;
            double stop = 12000;
            // Start and stop go in one command separated by a semicolon; the same values are
            // reused to compute each point's frequency.
            status = Visa.Printf(instr, string.Format(":SENSe:FREQuency:STARt {0}MHz;STOP {1}MHz\r\n", start, stop));

            int num = 201;
            // num also sizes the data array and the frequency step, so it must match the sweep
            // point count sent here.
            status = Visa.Printf(instr, "SENSe:SWEEp:POINts %d\n", num);

            //==========================================================
            // Enable marker 1 tracking
            //==========================================================
            status = Visa.Printf(instr, "CALCulate:MARKer1:STATe ON\n");
            status = Visa.Printf(instr, "CALCulate:MARKer1:FUNCtion:TRACking:SOURce \"Trc1\"\n");
            // User range 1 limits the marker search to 1–9 GHz; MAXimum makes the marker follow
            // the peak inside that range.
            status = Visa.Printf(instr, "CALCulate:MARKer1:FUNCtion:DOMain:USER:RANGe 1\n");
            status = Visa.Printf(instr, "CALCulate:MARKer1:FUNCtion:DOMain:USER:STARt 1GHz\n");
            status = Visa.Printf(instr, "CALCulate:MARKer1:FUNCtion:DOMain:USER:STOP 9GHz\n");
            status = Visa.Printf(instr, "CALCulate:MARKer1:FUNCtion:SELect MAXimum\n");
            status = CheckError(instr, ref stringBuilder);
            
            //==========================================================
            // Start measurements
            //==========================================================
            status = Visa.Printf(instr, "INITiate:CONTinuous OFF\n");
            status = Visa.Printf(instr, "INITiate:IMMediate\n");

            Print("Waiting for data");
            if (WaitOPC(instr, ref stringBuilder))
            {
                Console.Out.WriteLine("Data ready");

                //==========================================================
                // Get Data
                //==========================================================
                status = Visa.Printf(instr, "FORMat REAL,64\n");

                status = Visa.Printf(instr, "CALCulate:PARameter:SELect \"Trc1\"\n");
            
                status = Visa.Printf(instr, "CALCulate:DATA? FDATA\n");            
        
                // The reply is a definite-length block: '#', a digit n, n digits giving the byte
                // count, then data. With 201 points the header is "#41608": the digit is 4, the
                // count is 1608. This first read takes '#' and the digit.
                byte[] tmpByte = new byte[2];
                UInt32 BytesRet = 0;        

                if (Visa.Read(instr, tmpByte, 2, out BytesRet) < 0)
                {                
                    status = Visa.Close(instr);
                    status = Visa.Close(defaultRM);
                    return;
                }
                UInt32 blkSizeLen = Convert.ToUInt32(System.Text.Encoding.ASCII.GetString(tmpByte, 1, 1));
                // A zero digit gives no length to read, so the sessions are closed and the program
                // exits.
                if (blkSizeLen == 0)
                {
                    status = Visa.Close(instr);
                    status = Visa.Close(defaultRM);
                    return;
                }
                tmpByte = new byte[blkSizeLen]; 
                if (Visa.Read(instr, tmpByte, blkSizeLen, out BytesRet) < 0)
                {                
                    status = Visa.Close(instr);
                    status = Visa.Close(defaultRM);
                    return;
                }
                // The n count digits are parsed as a decimal byte count, e.g. "1608".
                UInt32 chDataLength = Convert.ToUInt32(System.Text.Encoding.ASCII.GetString(tmpByte, 0, (int)blkSizeLen));

                if (chDataLength == 0)
                {
                    status = Visa.Close(instr);
                    status = Visa.Close(defaultRM);
                    return;
                }

                // One byte more than the count is read to take the terminator that follows the
                // block.
                tmpByte = new byte[chDataLength + 1];
                if (Visa.Read(instr, tmpByte, chDataLength + 1, out BytesRet) < 0)
                {                
                    status = Visa.Close(instr);
                    status = Visa.Close(defaultRM);
                    return;
                }
                double[] data = new double[num];
                for (int i=0; i < num; i++)
                {
                    try
                    {
                        data[i] = BitConverter.ToDouble(tmpByte, 8 * i);
                        // Frequencies are spaced linearly. With 100–12000 MHz and 201 points the
                        // step is 11900/200 = 59.5 MHz, so i = 2 gives 219 MHz.
                        Console.Out.WriteLine("{0} MHz\tPow: {1}", start + (i * (stop - start) / (num - 1)), data[i]);
                    }
                    catch
                    {
                        Console.Out.WriteLine("Incorrect data");
                    }
                }

                status = Visa.Printf(instr, "CALCulate:MARKer1:Y? \"Trc1\"\n");
                // The marker reply is read as text into the shared buffer.
                status = Visa.Scanf(instr, "%T", stringBuilder);
                Console.Out.WriteLine(string.Format("Marker #1 value: {0}\r\n", stringBuilder));
            }
            else
            {
                // Reached when the *OPC? read ended with a status other than success.
                Print("Data timeout\r\n");
            }
            
            //==========================================================
            // Close instrument session
            //==========================================================
            Print("Press any key to exit...");
            Console.ReadKey();
            // The instrument session is closed before the resource manager that opened it.
            status = Visa.Close(instr);
            status = Visa.Close(defaultRM);
        }

        //==========================================================
        // Error Checking
        //========================================================== 
        private static ViStatus CheckError(ViSession vi, ref StringBuilder buff)
        {
            // Returns the status of the final read, not of the write. The loop blocks with no
            // limit while reads keep timing out.
            ViStatus status = Visa.Printf(vi, "SYSTem:ERRor?\n");
            do
            {
                status = Visa.Scanf(vi, "%T", buff);
            } while (status == ViStatus.VI_ERROR_TMO);
            
            Print(string.Format("SYSTem:ERRor? {0}, status = {1}",Trim(buff), status));
            return status;
        }

        private static bool WaitOPC(ViSession vi, ref StringBuilder buff)
        {
            // *OPC? is answered only after pending operations finish. Each timed-out read prints a
            // dot and retries. Returns true only when the final read succeeded.
            ViStatus status = Visa.Printf(vi, "*OPC?\n");

            do
            {
                status = Visa.Scanf(vi, "%T", buff);
                Console.Out.Write(".");
            } while (status == ViStatus.VI_ERROR_TMO);
            Print(string.Format("\n*OPC? {0}, status = {1}", Trim(buff), status));

            return status == ViStatus.VI_SUCCESS;
        }


        private static void Print(string text)
        {
            Console.Out.WriteLine(text);
        }

        private static string Trim(StringBuilder buff)
        {
            // Strips line feeds so the reply prints on one line; carriage returns are kept.
            return buff.ToString().Replace("\n", "");
        }

    }
}
