using System;
using System.Collections.Generic;
using System.Linq;
using SensorHub.Servers;
using SuperSocket.SocketBase.Protocol;
using Xunit;

namespace SensorHub.Tests
{
    /// <summary>
    /// FixedHeaderMarkReceiveFilter through FixedHeaderMarkReceiveFilterTest: frames are
    /// A3 20, a 2-byte big-endian body length, then the body; a frame's key is its hex.
    /// </summary>
    public class FixedHeaderMarkReceiveFilterTests
    {
        private static readonly byte[] Frame1 = { 0xA3, 0x20, 0x00, 0x03, 0x11, 0x22, 0x33 };

        private static readonly byte[] Frame2 = { 0xA3, 0x20, 0x00, 0x01, 0x44 };

        /// <summary>
        /// Feeds one read the way the server does: after each request, the last rest bytes of
        /// the input are filtered again. Returns the keys of the requests.
        /// </summary>
        private static List<string> Read(FixedHeaderMarkReceiveFilterTest filter, byte[] input)
        {
            var keys = new List<string>();
            int offset = 0, length = input.Length;
            while (length > 0)
            {
                StringRequestInfo request = filter.Filter(input, offset, length, false, out int rest);
                if (request != null)
                    keys.Add(request.Key);
                if (rest <= 0)
                    break;
                Assert.True(rest < length);
                offset = offset + length - rest;
                length = rest;
            }
            return keys;
        }

        private static string Hex(byte[] frame)
        {
            return BitConverter.ToString(frame).Replace("-", "");
        }

        [Theory]
        [InlineData(1)] // inside the mark
        [InlineData(2)] // after the mark
        [InlineData(3)] // inside the length field
        [InlineData(5)] // inside the body
        public void FrameSplitAcrossReads_IsReturnedOnceComplete(int split)
        {
            var filter = new FixedHeaderMarkReceiveFilterTest();

            Assert.Empty(Read(filter, Frame1.Take(split).ToArray()));
            Assert.Equal(new[] { Hex(Frame1) }, Read(filter, Frame1.Skip(split).ToArray()));
            Assert.Equal(FilterState.Normal, filter.State);

            // The filter is reset and reads the next frame.
            Assert.Equal(new[] { Hex(Frame2) }, Read(filter, Frame2));
        }

        [Fact]
        public void TwoFramesInOneRead_SecondComesBackThroughRest()
        {
            var filter = new FixedHeaderMarkReceiveFilterTest();

            var keys = Read(filter, Frame1.Concat(Frame2).ToArray());

            Assert.Equal(new[] { Hex(Frame1), Hex(Frame2) }, keys);
            Assert.Equal(FilterState.Normal, filter.State);
        }

        [Fact]
        public void InputWithoutMark_IsDropped()
        {
            var filter = new FixedHeaderMarkReceiveFilterTest();

            Assert.Empty(Read(filter, new byte[] { 0x01, 0x02, 0x03, 0xA3, 0x21 }));
            Assert.Equal(FilterState.Normal, filter.State);
            Assert.Equal(new[] { Hex(Frame2) }, Read(filter, Frame2));

            // Bytes before a mark are skipped, and nothing of that frame is read twice.
            byte[] endsInMarkByte = { 0xA3, 0x20, 0x00, 0x01, 0xA3 };
            Assert.Equal(new[] { Hex(endsInMarkByte) }, Read(filter, new byte[] { 0x55 }.Concat(endsInMarkByte).ToArray()));
            Assert.Equal(new[] { Hex(Frame2) }, Read(filter, Frame2));
        }

        [Fact]
        public void PartialMarkThatDoesNotContinue_IsAnError()
        {
            var filter = new FixedHeaderMarkReceiveFilterTest();

            Assert.Empty(Read(filter, new byte[] { 0xA3 }));
            Assert.Equal(FilterState.Normal, filter.State);

            Assert.Empty(Read(filter, new byte[] { 0x55, 0x66 }));
            Assert.Equal(FilterState.Error, filter.State);
        }
    }
}
