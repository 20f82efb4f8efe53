/*
 * Wraps a single SerialPort for a USB serial device. The constructor sets 115200 baud, a 2000 ms
 * timeout and retry on, then picks the first COM port whose registry entry matches VID, PID and
 * Serial. Once Open succeeds, each Write overload discards pending input, sends a text command or
 * byte block, waits for reply bytes and returns whatever is buffered as a string. Failures are
 * shown in a MessageBox and reported through the success flag. Static helpers convert between
 * short/int arrays and byte buffers, and reverse BitConverter output for multi-byte values.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Threading; 
using System.IO.Ports; 

namespace usbsw
{
    public class USB
    {
        /// <summary>
        /// All members share this port; PortName, IsOpen and DataRate read and write it directly.
        /// </summary>
        public SerialPort serPort = new SerialPort();
        /// <summary>
        /// Combined with PID into the registry key name in CheckPort; with the default PID the key
        /// ends in VID_2047&amp;PID_0aad.
        /// </summary>
        private string VID = "2047";
        /// <summary>
        /// Compared with the last '_'-separated part of a device's first HardwareID. The
        /// constructor has already chosen a port, so changing this or PID afterwards needs another
        /// AllocateDefaultPort call to take effect.
        /// </summary>
        public string Serial = "0100"; 
        public byte[] OperationBuffer = new byte[48]; 

        public ushort vca1, vca2, lpf;
        
        public string PID { get; set; }
        public string PortName { get { return serPort.PortName; } set { serPort.PortName = value; } }
        public bool IsOpen { get { return serPort.IsOpen; } }
        public int DataRate { get { return serPort.BaudRate; } set { serPort.BaudRate = value; }}
        /// <summary>
        /// Milliseconds; compared against Environment.TickCount differences in the Write overloads
        /// that wait for a first reply byte.
        /// </summary>
        public int TimeOut { get; set; }
        /// <summary>
        /// When true, a timed-out send is repeated and the wait restarts with no limit on attempts;
        /// when false the wait throws instead.
        /// </summary>
        public bool Retry { get; set; }

        /// <summary>
        /// PID must be assigned before AllocateDefaultPort, because CheckPort builds the registry
        /// key from it.
        /// </summary>
        public USB(string pid)
        {
            serPort.BaudRate = 115200;  

            TimeOut = 2000;
            Retry = true; 

            Frequency = 4000000000;
            Power = 0;
            RFON = true;

            PID = pid; 
            AllocateDefaultPort();
        }

        public USB()
            : this("0aad")
        {
        }

        /// <summary>
        /// Takes the first match in GetPortNames order. With no match the name becomes "NoPort", so
        /// a later Open fails and shows its message.
        /// </summary>
        public bool AllocateDefaultPort()
        {
            Collection<string> portlist;
            portlist = GetActivePorts();
            if (portlist.Count > 0) 
            {
                serPort.PortName = portlist[0];
                return true;
            }
            serPort.PortName = "NoPort";
            return false;
        }

        /// <summary>
        /// The caller must check the result, because failure is only shown to the user and not
        /// rethrown.
        /// </summary>
        public bool Open()
        {
            try
            {
                serPort.Open();
                return true;
            }
            catch(Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Port", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }
        }

        public bool Close()
        {
            try
            {
                serPort.Close();
                return true;
            }
            catch 
            {
                return false;
            }
        }
       
        /// <summary>
        /// WriteLine adds the port's NewLine after the explicit "\n", so with the default NewLine
        /// the command ends in two line feeds. No reply is read here.
        /// </summary>
        public void Write(string cmd)  
        {
            try
            {
                serPort.WriteLine(cmd + "\n");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Fail To Write USB Port", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Spins without sleeping or a timeout until at least one byte arrives. It then takes only
        /// what is buffered at that moment, so a reply may need several calls.
        /// </summary>
        public void Read(out byte[] buffer)
        {
            while (serPort.BytesToRead == 0){}
            buffer = new byte[serPort.BytesToRead];
            serPort.Read(buffer, 0, buffer.Length);
        }
        
        /// <summary>
        /// Echo check: sends "cmd parm" and polls every 2 ms until at least parm.Length bytes are
        /// buffered, giving up after about 5000 passes. Success means the reply text contains parm;
        /// for parm "12" it waits for 2 bytes, then looks for "12".
        /// </summary>
        public string Write(string cmd, string parm, out bool success)
        {
            try
            {
                // Leftover input is discarded so the reply is not mixed with earlier data.
                if (serPort.BytesToRead > 0) serPort.ReadExisting();
                string value = string.Empty;
                serPort.WriteLine(cmd  + " " + parm + "\n");
                int passes = 0;
                while (serPort.BytesToRead < parm.Length)
                {
                    passes ++;
                    if (passes> 5000)
                        break;
                    Thread.Sleep(2);
                }
                value = serPort.ReadExisting();
                // Breaking out leaves passes at 5001. Partial text is still returned, with success
                // false.
                if (passes >= 5000)
                {
                    success = false;
                    return value;
                }
                
                if (value.Contains(parm))
                {
                    success = true;  
                }
                else 
                {
                    success = false;
                }
                return value;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Fail To Write USB Port", MessageBoxButtons.OK, MessageBoxIcon.Error);
                success = false;
                return string.Empty;
            }
        }

		/// <summary>
		/// Success is set as soon as any byte arrives; the reply content is not checked.
		/// </summary>
		public string Write(string cmd, out bool success)
        {
            try
            {
                if (serPort.BytesToRead > 0)
                    serPort.ReadExisting();
                string value = string.Empty;
                serPort.WriteLine(cmd + "\n");
                // The int subtraction wraps in unchecked arithmetic, so the elapsed time stays
                // correct across a TickCount wrap.
                int t = Environment.TickCount;
                while (serPort.BytesToRead == 0)
                {
                    if (Environment.TickCount - t > TimeOut)
                    {
                        if (Retry)
                        {
                            serPort.WriteLine(cmd + "\n");
                            t = Environment.TickCount;
                        }
                        else
                        {
                            // Caught below like any other failure, so the caller sees a message
                            // box, an empty string and success false.
                            throw new ArgumentOutOfRangeException("Time Out");
                        }
                    }
                    Thread.Sleep(1);
                }
                value = serPort.ReadExisting();
                success = true;  
                return value;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Fail To Write USB Port", MessageBoxButtons.OK, MessageBoxIcon.Error);
                success = false;
                return string.Empty;
            }
        }

        /// <summary>
        /// Always sends exactly 128 bytes from offset 0, the size of the buffers GetBytes128
        /// produces. A shorter array makes the write throw, which ends up as success false.
        /// </summary>
        public string Write(byte[] data, out bool success)
        {
            try
            {
                if (serPort.BytesToRead > 0)
                    serPort.ReadExisting();
                string value = string.Empty;
                serPort.Write(data, 0, 128);  
                int t = Environment.TickCount;
                while (serPort.BytesToRead == 0)
                {
                    if (Environment.TickCount - t > TimeOut)
                    {
                        if (Retry)
                        {
                            serPort.Write(data, 0, 128);
                            t = Environment.TickCount;
                        }
                        else
                        {
                            throw new ArgumentOutOfRangeException("Time Out");
                        }
                    }
                    Thread.Sleep(1);
                }
                value = serPort.ReadExisting();
                success = true;
                return value; 
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Fail To Write USB Port", MessageBoxButtons.OK, MessageBoxIcon.Error);
                success = false;
                return string.Empty;
            }
        }

        /// <summary>
        /// Same wait-and-retry sequence as the 128-byte overload, but the caller chooses the range
        /// that is sent and resent.
        /// </summary>
        public string Write(byte[] data, int start, int len, out bool success)
        {
            try
            {
                if (serPort.BytesToRead > 0)
                    serPort.ReadExisting();
                string value = string.Empty;
                serPort.Write(data, start, len);
                int t = Environment.TickCount;
                while (serPort.BytesToRead == 0)
                {
                    if (Environment.TickCount - t > TimeOut)
                    {
                        if (Retry)
                        {
                            serPort.Write(data, start, len);
                            t = Environment.TickCount;
                        }
                        else
                        {
                            throw new ArgumentOutOfRangeException("Time Out");
                        }
                    }
                    Thread.Sleep(1);
                }
                value = serPort.ReadExisting();
                success = true;
                return value; 
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Fail To Write USB Port", MessageBoxButtons.OK, MessageBoxIcon.Error);
                success = false;
                return string.Empty;
            }
        }

        /// <summary>
        /// Keeps GetPortNames order and includes only names that CheckPort accepts.
        /// </summary>
        public Collection<string> GetActivePorts()
        {
            string[] sPorts;
            Collection<string> activePorts;

            sPorts = SerialPort.GetPortNames();
            // array skal gennemsoeges for tilgaengelige usb_versions, til list
            activePorts = new Collection<string>();
            for (int i = 0; i < sPorts.Length; i++)
            {
                if (CheckPort(sPorts[i]))
                {
                    activePorts.Add(sPorts[i]); 
                }
            }
            return activePorts;
        }

        /// <summary>
        /// Looks up the VID/PID device key, then checks each instance subkey. It takes the text
        /// between the last '(' and the last ')' of FriendlyName, so "Device (COM5)" gives "COM5",
        /// and compares it with portname. When they match, an instance whose first HardwareID ends
        /// in "_0100" matches the default Serial.
        /// </summary>
        public bool CheckPort(string portname)
        {
            bool found = false;
            RegistryKey rkLocalMachine;
            int start = 0;
            int end = 0;

            string vidPid = "VID_" + VID + "&PID_" + PID;
            try
            {
                rkLocalMachine = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB\" + vidPid);
                // Null when no device with this VID and PID has a key, so no port qualifies.
                if (rkLocalMachine == null) return false; 

                string[] hardwareIds;  
                foreach (string instance in rkLocalMachine.GetSubKeyNames())
                {
                    // The parent key is reopened for every device instance because the variable
                    // was moved to the child key on the last pass; each key is closed once used.
                    rkLocalMachine.Close();
                    rkLocalMachine = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB\" + vidPid);
                    RegistryKey rkParent = rkLocalMachine;
                    rkLocalMachine = rkLocalMachine.OpenSubKey(instance);
                    rkParent.Close();

                    String fName = rkLocalMachine.GetValue("FriendlyName", "").ToString();
                    // Without parentheses, start becomes 0 and end -1, so the test below fails and
                    // the instance is skipped.
                    start = fName.LastIndexOf('(') + 1;
                    end = fName.LastIndexOf(')');
                    hardwareIds = (string[])rkLocalMachine.GetValue("HardwareID");
 
                    if (end > start && fName.Substring(start, end - start) == portname)
                    {
                        // found is never reset, so one matching instance is enough, even if later
                        // instances do not match.
                        string[] pom = hardwareIds[0].Split('_');
                        if (pom[pom.Length - 1] == Serial)                       
                           found = true;                        
                    }
                }
                rkLocalMachine.Close();
            }
            catch { }
            return found;
        }

        public ulong Frequency { get; set; }
        public float Power { get; set; }
        public bool RFON { get; set; }
        public bool Ex10 { get; set; }

        /// <summary>
        /// Needs at least 128 ints. Only the low two bytes of each, in BitConverter order, are
        /// kept: items 0–63 fill buffer1 and items 64–127 fill buffer2. On a little-endian host,
        /// 0x12345 gives 0x45, 0x23.
        /// </summary>
        public static void GetBytes128(int[] source, out byte[] buffer1, out byte[] buffer2)
        {
            // to buffers of 128 bytes to serve
            buffer1 = new byte[128];
            buffer2 = new byte[128];
            for (int i = 0; i < 64; i++)
            {
                byte[] pom = BitConverter.GetBytes(source[i]);
                buffer1[2 * i] = pom[0];
                buffer1[2 * i + 1] = pom[1];

                pom = BitConverter.GetBytes(source[64 + i]);  
                buffer2[2 * i] = pom[0];
                buffer2[2 * i + 1] = pom[1];
            }    
        }

        /// <summary>
        /// Two bytes per value in BitConverter (machine) order, so the output is twice as long as
        /// the input.
        /// </summary>
        public static void GetBytes(short[] source, out byte[] buffer)
        {
            buffer = new byte[2 * source.Length];
            for (int i = 0; i < source.Length; i++)
            {
                byte[] pom = BitConverter.GetBytes(source[i]);
                buffer[2 * i] = pom[0];
                buffer[2 * i + 1] = pom[1];
            }
        }

        /// <summary>
        /// An odd trailing byte is ignored; a 5-byte source gives 2 shorts.
        /// </summary>
        public static void ToInt16Array(byte[] source, out short[] buffer)
        {
            int len = source.Length / 2;
            buffer = new short[len];
            for (int i = 0; i < len; i++)
            {
                buffer[i] = BitConverter.ToInt16(source, 2 * i); 
            }
        }

        /// <summary>
        /// ar1's values come first, then ar2's starting at index ar1.Length.
        /// </summary>
        public static void Join(short[] ar1, short[] ar2, out short[] ar)
        {
            ar = new short[ar1.Length + ar2.Length];
            ar1.CopyTo(ar, 0);
            ar2.CopyTo(ar, ar1.Length);
        }

        /// <summary>
        /// Reversing BitConverter output gives big-endian bytes on a little-endian host; 0x1234
        /// becomes 0x12, 0x34.
        /// </summary>
        public static byte[] U16ToBytes(UInt16 val)
        {
            byte[] result = BitConverter.GetBytes(val);
            Array.Reverse(result);
            return result;
        }

        private byte[] U32ToBytes(UInt32 val)
        {
            byte[] result = BitConverter.GetBytes(val);
            Array.Reverse(result);
            return result;
        }

        private byte[] U64ToBytes(UInt64 val)
        {
            byte[] result = BitConverter.GetBytes(val);
            Array.Reverse(result);
            return result;
        }

        /// <summary>
        /// cal.Length must be even. Each even-index value that is not positive is negated, scaled
        /// by 1000 and written as two bytes at i and i+1, so -31.5 becomes 31500 = 0x7B, 0x0C.
        /// Odd-index values are never converted, and positive values leave zeros.
        /// </summary>
        public static byte[] CalToBytes(float[] cal)  //[dB], in [V]
        {
            
            byte[] buffer = new byte[cal.Length];
            //attenuations are in the range 0dB - (-31.5dB)
            for (int i = 0; i < cal.Length; i += 2)
            { 
                if (!(cal[i] > 0))
                   U16ToBytes((ushort)(-(cal[i]) * 1000)).CopyTo(buffer, i);
            }
            return buffer; 
        }
    }
}
