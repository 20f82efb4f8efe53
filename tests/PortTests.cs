/*
 * Drives USB against an attached device on /dev/ttyACM0, whose replies repeat what it was sent,
 * and against a pseudo-terminal that never answers. Each test wraps its device calls in Boxes,
 * which closes and counts any modal boxes, so an error path is asserted by its box count and never
 * blocks. OpenDevice switches Retry off so that a missing reply ends the wait. The tests cover
 * port lookup, opening and closing, commands with and without parameters, timeouts and binary
 * blocks.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using usbsw;

namespace usbsw.Tests
{
    // One device: the tests of this class run one after another, never beside each other.
    public class PortTests
    {
        // Runs calls that may show a modal message box, closes each box from this thread, and
        // returns how many were shown, so that a failure path never waits for a click.
        static int Boxes(Action run)
        {
            int shown = 0;
            // A WinForms timer ticks on this thread only while messages are pumped, and a modal
            // box runs its own message loop, so the tick fires while run() is blocked inside the
            // box.
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    // ToList copies OpenForms first, because closing a form removes it from the
                    // collection being enumerated.
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                    {
                        form.Close();
                        shown++;
                    }
                };
                timer.Start();
                run();
            }
            return shown;
        }

        // Retry off: where the echo is broken, a reply wait fails instead of going on forever.
        static USB OpenDevice()
        {
            USB usb = new USB();
            usb.Retry = false;
            Assert.True(usb.Open());
            return usb;
        }

        [Fact]
        public void FindsTheDevicePortByVidPidAndSerial()
        {
            USB usb = new USB();
            // The parameterless constructor is expected to locate the attached device by itself.
            Assert.Equal("/dev/ttyACM0", usb.PortName);
            Assert.True(usb.CheckPort("/dev/ttyACM0"));

            // A serial that the device does not have makes the same port fail the check.
            usb.Serial = "0200";
            Assert.False(usb.CheckPort("/dev/ttyACM0"));
            Assert.Equal("NoPort", new USB("ffff").PortName);
        }

        [Fact]
        public void OpensAndClosesThePort()
        {
            Assert.Equal(0, Boxes(() =>
            {
                USB usb = OpenDevice();
                Assert.True(usb.IsOpen);
                Assert.True(usb.Close());
                Assert.False(usb.IsOpen);
            }));

            bool opened = true;
            USB none = new USB("ffff");
            // Opening a USB that found no port shows exactly one box and returns false.
            Assert.Equal(1, Boxes(() => opened = none.Open()));
            Assert.False(opened);
        }

        [Fact]
        public void CommandIsEchoedAndRead()
        {
            byte[] buffer = null;
            Assert.Equal(0, Boxes(() =>
            {
                USB usb = OpenDevice();
                usb.Write("STATUS");
                // The pause lets the reply arrive, because the next assertion needs bytes already
                // waiting.
                Thread.Sleep(200);
                Assert.True(usb.serPort.BytesToRead > 0); // else Read would wait forever
                usb.Read(out buffer);
                usb.Close();
            }));
            // The bytes read back are the command followed by two newlines.
            Assert.Equal("STATUS\n\n", Encoding.ASCII.GetString(buffer));
        }

        [Fact]
        public void CommandWithParameterIsConfirmed()
        {
            bool success = false;
            string reply = null;
            Assert.Equal(0, Boxes(() =>
            {
                USB usb = OpenDevice();
                reply = usb.Write("FREQ", "4000000000", out success);
                usb.Close();
            }));
            Assert.True(success);
            // The confirmed reply must contain the value that was sent.
            Assert.Contains("4000000000", reply);
        }

        [DllImport("libc")] static extern int posix_openpt(int flags);
        [DllImport("libc")] static extern int grantpt(int fd);
        [DllImport("libc")] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc")] static extern int close(int fd);

        [Fact]
        public void CommandGetsReplyAndFailsWhereNothingAnswers()
        {
            bool success = false;
            string reply = null;
            Assert.Equal(0, Boxes(() =>
            {
                USB usb = OpenDevice();
                reply = usb.Write("RFON", out success);
                usb.Close();
            }));
            Assert.Equal("RFON\n\n", reply);
            Assert.True(success);

            // A second pseudo-terminal whose far end is held open but never answers.
            int master = posix_openpt(2 | 256); // O_RDWR | O_NOCTTY
            // grantpt and unlockpt must succeed before the slave device named by ptsname can be
            // opened.
            Assert.True(master >= 0 && grantpt(master) == 0 && unlockpt(master) == 0);
            try
            {
                USB silent = new USB();
                silent.PortName = Marshal.PtrToStringAnsi(ptsname(master));
                silent.Retry = false;
                // The short timeout makes the unanswered wait end quickly.
                silent.TimeOut = 200;
                Assert.True(silent.Open());
                // The failed wait shows one box, leaves an empty reply and clears success.
                Assert.Equal(1, Boxes(() => reply = silent.Write("RFON", out success)));
                Assert.Equal(string.Empty, reply);
                Assert.False(success);
                silent.Close();
            }
            finally
            {
                // Closing the master in finally releases the pseudo-terminal even when an
                // assertion throws.
                close(master);
            }
        }

        [Fact]
        public void BinaryBlocksAreSentWhole()
        {
            // Bytes 32 to 121 are all printable ASCII, so the echoed reply can be compared as a
            // string.
            byte[] data = Enumerable.Range(0, 128).Select(i => (byte)(32 + i % 90)).ToArray();
            bool success = false, sliceSuccess = false;
            string reply = null, slice = null;
            USB usb = null;
            Assert.Equal(0, Boxes(() =>
            {
                usb = OpenDevice();
                reply = usb.Write(data, out success);
                // The offset and count overload sends only bytes 10 to 29 and gets just those
                // back.
                slice = usb.Write(data, 10, 20, out sliceSuccess);
            }));
            Assert.Equal(Encoding.ASCII.GetString(data), reply);
            Assert.True(success);
            Assert.Equal(Encoding.ASCII.GetString(data, 10, 20), slice);
            Assert.True(sliceSuccess);

            // The port opened above stays open here. A 64-byte block of zeros gets no confirming
            // reply: one box, an empty string and success false.
            Assert.Equal(1, Boxes(() => reply = usb.Write(new byte[64], out success)));
            Assert.Equal(string.Empty, reply);
            Assert.False(success);
            usb.Close();
        }
    }
}
