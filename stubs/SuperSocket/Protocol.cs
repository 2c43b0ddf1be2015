// A small stand-in for SuperSocket 1.6, written for SensorHub: requests, their parser and the
// base of the receive filters that cut a byte stream into requests.
using System;
using System.Collections.Generic;

namespace SuperSocket.SocketBase.Protocol
{
    public interface IRequestInfo
    {
        string Key { get; }
    }

    public class StringRequestInfo : IRequestInfo
    {
        public StringRequestInfo(string key, string body, string[] parameters)
        {
            Key = key;
            Body = body;
            Parameters = parameters;
        }

        public string Key { get; private set; }
        public string Body { get; private set; }
        public string[] Parameters { get; private set; }
    }

    public interface IRequestInfoParser<TRequestInfo>
    {
        TRequestInfo ParseRequestInfo(string source);
    }

    /// <summary>
    /// "key{spliter}p0{parameterSpliter}p1" gives Key "key", Body "p0,p1" and Parameters {p0, p1};
    /// empty parameters are kept so that positions hold. Without the spliter the whole text is
    /// the key, with an empty body and no parameters.
    /// </summary>
    public class BasicRequestInfoParser : IRequestInfoParser<StringRequestInfo>
    {
        private readonly string m_Spliter;
        private readonly string m_ParameterSpliter;

        public BasicRequestInfoParser(string spliter, string parameterSpliter)
        {
            m_Spliter = spliter;
            m_ParameterSpliter = parameterSpliter;
        }

        public StringRequestInfo ParseRequestInfo(string source)
        {
            int pos = source.IndexOf(m_Spliter, StringComparison.Ordinal);
            if (pos < 0)
                return new StringRequestInfo(source, string.Empty, new string[0]);
            string body = source.Substring(pos + m_Spliter.Length);
            string[] parameters = body.Length == 0 ? new string[0] : body.Split(new string[] { m_ParameterSpliter }, StringSplitOptions.None);
            return new StringRequestInfo(source.Substring(0, pos), body, parameters);
        }
    }

    public enum FilterState { Normal, Error }

    public interface IReceiveFilter<TRequestInfo>
    {
        /// <summary>
        /// Filters readBuffer[offset, offset + length) and returns a request or null. rest counts the
        /// bytes at the end of the input that were not used; the caller filters them again.
        /// </summary>
        TRequestInfo Filter(byte[] readBuffer, int offset, int length, bool toBeCopied, out int rest);
        void Reset();
        FilterState State { get; }
        // Set by the server right after it creates the filter.
        IAppSession Session { get; set; }
    }

    /// <summary>
    /// Bytes kept from earlier reads, in order.
    /// </summary>
    public class BufferSegmentList
    {
        private readonly List<byte[]> m_Segments = new List<byte[]>();

        // Total count of buffered bytes.
        public int Count { get; private set; }

        public void Add(byte[] buffer, int offset, int length)
        {
            if (length <= 0)
                return;
            byte[] copy = new byte[length];
            Array.Copy(buffer, offset, copy, 0, length);
            m_Segments.Add(copy);
            Count += length;
        }

        public void Clear()
        {
            m_Segments.Clear();
            Count = 0;
        }

        // Copies length buffered bytes, from the srcIndex-th on, to to[toIndex...].
        public void CopyTo(byte[] to, int srcIndex, int toIndex, int length)
        {
            int position = 0;
            foreach (byte[] segment in m_Segments)
            {
                if (length > 0 && srcIndex < position + segment.Length)
                {
                    int from = Math.Max(srcIndex - position, 0);
                    int count = Math.Min(segment.Length - from, length);
                    Array.Copy(segment, from, to, toIndex, count);
                    toIndex += count;
                    srcIndex += count;
                    length -= count;
                }
                position += segment.Length;
            }
        }

        public byte[] ToArray()
        {
            byte[] all = new byte[Count];
            CopyTo(all, 0, 0, Count);
            return all;
        }
    }

    public abstract class ReceiveFilterBase<TRequestInfo> : IReceiveFilter<TRequestInfo>
        where TRequestInfo : IRequestInfo
    {
        private readonly BufferSegmentList m_BufferSegments = new BufferSegmentList();

        public abstract TRequestInfo Filter(byte[] readBuffer, int offset, int length, bool toBeCopied, out int rest);

        public FilterState State { get; protected set; }

        public IAppSession Session { get; set; }

        // Bytes buffered from earlier reads.
        protected BufferSegmentList BufferSegments
        {
            get { return m_BufferSegments; }
        }

        // The bytes are always copied, since the server reuses its receive buffer.
        protected void AddArraySegment(byte[] buffer, int offset, int length, bool toBeCopied)
        {
            m_BufferSegments.Add(buffer, offset, length);
        }

        // Drops the buffered bytes and returns to the normal state.
        public virtual void Reset()
        {
            m_BufferSegments.Clear();
            State = FilterState.Normal;
        }

        // Index of mark in data at or after start, or -1.
        internal static int IndexOf(byte[] data, byte[] mark, int start)
        {
            for (int pos = Math.Max(start, 0); pos + mark.Length <= data.Length; pos++)
            {
                int j = 0;
                while (j < mark.Length && data[pos + j] == mark[j])
                    j++;
                if (j == mark.Length)
                    return pos;
            }
            return -1;
        }
    }
}
