/*
 * Opens the USB device it finds, sends a FREQ command carrying the device's current frequency,
 * then sends one packed 128-byte block and prints each reply with its confirmation flag before
 * closing the port.
 */
using System;
using System.Linq;
using usbsw;

namespace usbsw.Example
{
    class Program
    {
        static void Main()
        {
            USB usb = new USB();
            Console.WriteLine("Port: " + usb.PortName);
            if (!usb.Open())
                return;

            bool success;
            string reply = usb.Write("FREQ", usb.Frequency.ToString(), out success);
            Console.WriteLine("Reply: " + reply.Trim() + ", confirmed: " + success);

            byte[] buffer1, buffer2;
            // The values 0 to 127 are packed into two 128-byte buffers, and only the first is
            // sent.
            USB.GetBytes128(Enumerable.Range(0, 128).ToArray(), out buffer1, out buffer2);
            reply = usb.Write(buffer1, out success);
            Console.WriteLine("Block: " + reply.Length + " bytes back, success: " + success);

            usb.Close();
        }
    }
}
