// A small stand-in for SuperSocket 1.6, written for SensorHub: the ready-made receive filters
// (terminator, begin/end mark, command line) and the factories that give one filter per session.
using System;
using System.Text;
using SuperSocket.SocketBase.Protocol;

namespace SuperSocket.SocketBase.Protocol
{
    /// <summary>
    /// A request is every byte up to a terminator, which is not passed on.
    /// </summary>
    public abstract class TerminatorReceiveFilter<TRequestInfo> : ReceiveFilterBase<TRequestInfo>
        where TRequestInfo : IRequestInfo
    {
        private readonly byte[] m_Terminator;

        protected TerminatorReceiveFilter(byte[] terminator)
        {
            m_Terminator = terminator;
        }

        public override TRequestInfo Filter(byte[] readBuffer, int offset, int length, bool toBeCopied, out int rest)
        {
            rest = 0;
            int before = BufferSegments.Count;
            AddArraySegment(readBuffer, offset, length, toBeCopied);
            byte[] data = BufferSegments.ToArray();
            // The terminator may have begun in the bytes buffered before.
            int pos = IndexOf(data, m_Terminator, before - m_Terminator.Length + 1);
            if (pos < 0)
                return default(TRequestInfo);
            rest = data.Length - (pos + m_Terminator.Length);
            Reset();
            return ProcessMatchedRequest(data, 0, pos);
        }

        protected abstract TRequestInfo ProcessMatchedRequest(byte[] data, int offset, int length);
    }

    public interface IReceiveFilterFactory<TRequestInfo> where TRequestInfo : IRequestInfo
    {
        // A new filter for a new connection.
        IReceiveFilter<TRequestInfo> CreateFilter();
    }

    public class DefaultReceiveFilterFactory<TFilter, TRequestInfo> : IReceiveFilterFactory<TRequestInfo>
        where TFilter : IReceiveFilter<TRequestInfo>, new()
        where TRequestInfo : IRequestInfo
    {
        public IReceiveFilter<TRequestInfo> CreateFilter()
        {
            return new TFilter();
        }
    }

    /// <summary>
    /// Lines ending in "\r\n", decoded with the encoding and parsed with the parser.
    /// </summary>
    public class CommandLineReceiveFilterFactory : IReceiveFilterFactory<StringRequestInfo>
    {
        private readonly Encoding m_Encoding;
        private readonly IRequestInfoParser<StringRequestInfo> m_Parser;

        public CommandLineReceiveFilterFactory(Encoding encoding, IRequestInfoParser<StringRequestInfo> parser)
        {
            m_Encoding = encoding;
            m_Parser = parser;
        }

        public IReceiveFilter<StringRequestInfo> CreateFilter()
        {
            return new LineFilter(this);
        }

        private class LineFilter : TerminatorReceiveFilter<StringRequestInfo>
        {
            private readonly CommandLineReceiveFilterFactory m_Factory;

            public LineFilter(CommandLineReceiveFilterFactory factory)
                : base(new byte[] { 0x0D, 0x0A })
            {
                m_Factory = factory;
            }

            protected override StringRequestInfo ProcessMatchedRequest(byte[] data, int offset, int length)
            {
                return m_Factory.m_Parser.ParseRequestInfo(m_Factory.m_Encoding.GetString(data, offset, length));
            }
        }
    }
}

namespace SuperSocket.Facility.Protocol
{
    /// <summary>
    /// A request runs from a begin mark to the next end mark, both passed on. Bytes before the
    /// begin mark are dropped.
    /// </summary>
    public abstract class BeginEndMarkReceiveFilter<TRequestInfo> : ReceiveFilterBase<TRequestInfo>
        where TRequestInfo : IRequestInfo
    {
        private readonly byte[] m_BeginMark;
        private readonly byte[] m_EndMark;

        protected BeginEndMarkReceiveFilter(byte[] beginMark, byte[] endMark)
        {
            m_BeginMark = beginMark;
            m_EndMark = endMark;
        }

        public override TRequestInfo Filter(byte[] readBuffer, int offset, int length, bool toBeCopied, out int rest)
        {
            rest = 0;
            AddArraySegment(readBuffer, offset, length, toBeCopied);
            byte[] data = BufferSegments.ToArray();
            int begin = IndexOf(data, m_BeginMark, 0);
            // Without a begin mark only a tail that may start one is kept.
            int keepFrom = begin >= 0 ? begin : Math.Max(data.Length - m_BeginMark.Length + 1, 0);
            int end = begin < 0 ? -1 : IndexOf(data, m_EndMark, begin + m_BeginMark.Length);
            if (end < 0)
            {
                Reset();
                AddArraySegment(data, keepFrom, data.Length - keepFrom, true);
                return default(TRequestInfo);
            }
            // An earlier call would have returned a request ending earlier, so the bytes after
            // the end mark all come from this input.
            int requestEnd = end + m_EndMark.Length;
            rest = data.Length - requestEnd;
            Reset();
            return ProcessMatchedRequest(data, begin, requestEnd - begin);
        }

        protected abstract TRequestInfo ProcessMatchedRequest(byte[] readBuffer, int offset, int length);
    }
}
