/*
 * Checks the static packing helpers of USB without a device. GetBytes128 splits 128 ints into two
 * 128-byte buffers, and ToInt16Array and Join rebuild the shorts from them. GetBytes turns those
 * shorts back into the same bytes. U16ToBytes and CalToBytes pack big-endian words.
 */
using System.Linq;
using Xunit;
using usbsw;

namespace usbsw.Tests
{
    public class PackingTests
    {
        [Fact]
        public void SampleBuffersSplitAndJoinBack()
        {
            // The values 0x100*i+1 have distinct high and low bytes, so a swapped byte order would
            // fail: i=2 gives 0x0201, packed as 01 02.
            int[] source = Enumerable.Range(0, 128).Select(i => 0x100 * i + 1).ToArray();
            byte[] buffer1, buffer2;
            USB.GetBytes128(source, out buffer1, out buffer2);

            short[] first, second, all;
            USB.ToInt16Array(buffer1, out first);
            USB.ToInt16Array(buffer2, out second);
            USB.Join(first, second, out all);
            Assert.Equal(source.Select(v => (short)v), all);

            byte[] again;
            USB.GetBytes(all, out again);
            Assert.Equal(buffer1.Concat(buffer2), again);
        }

        [Fact]
        public void SampleBuffersKeepLowTwoBytesLowFirst()
        {
            int[] source = new int[128];
            // 0x12345 keeps only its low two bytes 45 23, and -2 (0xFFFFFFFE) keeps FE FF at the
            // end of buffer1. Index 64 is the first value of buffer2.
            source[0] = 0x12345;
            source[63] = -2;
            source[64] = 0x8001;
            byte[] buffer1, buffer2;
            USB.GetBytes128(source, out buffer1, out buffer2);

            Assert.Equal(128, buffer1.Length);
            Assert.Equal(128, buffer2.Length);
            Assert.Equal(new byte[] { 0x45, 0x23 }, buffer1.Take(2));
            Assert.Equal(new byte[] { 0xFE, 0xFF }, buffer1.Skip(126));
            Assert.Equal(new byte[] { 0x01, 0x80 }, buffer2.Take(2));
        }

        [Fact]
        public void CalibrationPacksDecibelsBigEndian()
        {
            Assert.Equal(new byte[] { 0x12, 0x34 }, USB.U16ToBytes(0x1234));

            byte[] packed = USB.CalToBytes(new float[] { -12.5f, 1.2f, 3f, 0.8f, -31.5f, 1f });
            // Six floats pack into three big-endian words: 12500 (0x30D4), 0 and 31500 (0x7B0C),
            // which are -1000 times -12.5 and -31.5 with zero between them.
            Assert.Equal(new byte[] { 0x30, 0xD4, 0, 0, 0x7B, 0x0C }, packed);
        }
    }
}
