/*
 * Splits a byte stream into frames made of a begin mark, a fixed-size length field, and a body
 * whose size that field gives, however the frame is spread across Filter calls. Between calls it
 * keeps whether the mark and the whole length field were found, the length bytes collected so far,
 * hasParsedLen, and the partial frame in the base class's BufferSegments. Once every byte is
 * present, it builds one array of mark, length and body, resets its state, and passes the array to
 * the subclass's ProcessMatchedRequest. GetBodyLengthFromHeader decodes the length field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Command;
using SuperSocket.SocketBase.Protocol;
using SuperSocket.Common;

// 这个类的原理是首先寻找一个开始标记，然后根据它的长度位去获取整个请求的实际长度（不包含头）
namespace SensorHub.Servers
{
    public abstract class FixedHeaderMarkReceiveFilter<TRequestInfo> : ReceiveFilterBase<TRequestInfo> where TRequestInfo : IRequestInfo
    {
        /// <summary>
        /// 空请求信息
        /// </summary>
        protected TRequestInfo NullRequestInfo = default(TRequestInfo);

        /// <summary>
        /// 开始标记搜索状态
        /// </summary>
        private readonly SearchMarkState<byte> m_BeginSearchState;
        /// <summary>
        /// 标记，该请求长度
        /// </summary>
        private HeaderLength m_Length;
        /// <summary>
        /// 是否找到开始标记
        /// </summary>
        private bool m_FoundBegin;
        /// <summary>
        /// 是否找到长度
        /// </summary>
        private bool m_FoundLength;
        /// <summary>
        /// 剩余body长度
        /// </summary>
        private int m_BodyLength;
        /// <summary>
        /// 该请求长度的字节长度
        /// </summary>
        private int m_LengthSize;


        /// <summary>
        /// Counts the frame bytes taken so far: first the mark, then length bytes, then stored body
        /// bytes. Reset sets it back to zero.
        /// </summary>
        private int hasParsedLen;
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="beginMark">开始标记</param>
        /// <param name="lengthSize">头信息长度</param>
        protected FixedHeaderMarkReceiveFilter(byte[] beginMark, int lengthSize)
        {
            m_BeginSearchState = new SearchMarkState<byte>(beginMark);
            m_LengthSize = lengthSize;
            m_Length.value = new byte[lengthSize];
        }
        /// <summary>
        /// 返回一个请求信息
        /// </summary>
        /// <param name="readBuffer">缓冲数据</param>
        /// <param name="offset">起始偏移</param>
        /// <param name="length">数据长度</param>
        /// <param name="toBeCopied">是否将数据复制到另一个内存区块</param>
        /// <param name="rest">没有处理的数据长度</param>
        /// <returns>返回请求结果</returns>
        public override TRequestInfo Filter(byte[] readBuffer, int offset, int length, bool toBeCopied, out int rest)
        {

            rest = 0;
            // Start and count of the input not yet parsed; both move past the mark and the length
            // field as each is consumed.
            int paddingBeginMarkMatch = offset;
            int paddingBeginMarkCount = length;
            int matched = 0;
            int beginMarkPosition = 0;
            int endMarkPosition = 0;
            if (!m_FoundBegin)
            {
                matched = m_BeginSearchState.Matched;
                // A negative result means the whole mark is not in this input; the search state's
                // Matched then keeps how many mark bytes end the input.
                beginMarkPosition = readBuffer.SearchMark(offset, length, m_BeginSearchState, out endMarkPosition);
                if (beginMarkPosition < 0)
                {
                    // This is an error when a mark begun in the previous input did not complete,
                    // or when a partial mark ends an input that also holds other bytes. With no
                    // mark at all, the input is consumed and dropped, since rest stays 0.
                    if (matched > 0 || (m_BeginSearchState.Matched > 0 && length != m_BeginSearchState.Matched))
                    {
                        State = FilterState.Error;
                        return NullRequestInfo;
                    }
                    return NullRequestInfo;
                }
                m_FoundBegin = true;
                /**** 寻找开头 *****/
                hasParsedLen += m_BeginSearchState.Mark.Length;//解析掉标记长度
                // Gives the first byte after the mark: a 2-byte mark found at 5 with matched 0
                // gives 7. When matched mark bytes ended the previous input, fewer mark bytes lie
                // in this one.
                paddingBeginMarkMatch = beginMarkPosition + m_BeginSearchState.Mark.Length - matched;
                paddingBeginMarkCount = offset + length - paddingBeginMarkMatch;
                /**** 读取剩余数据************/
                if (offset + length <= paddingBeginMarkMatch)
                {
                    AddArraySegment(m_BeginSearchState.Mark, 0, m_BeginSearchState.Mark.Length, false);
                    return NullRequestInfo;
                }
            }
            else
            {
                // The mark was found in an earlier call, so the whole input continues the frame.
                paddingBeginMarkMatch = offset;
                paddingBeginMarkCount = length;
            }
            /*开始和长度二级buffer,解析请求长度*/
            if (!m_FoundLength)
            {
               // Length bytes still needed are the length size minus those already collected,
               // which equal hasParsedLen less the mark length.
               if (paddingBeginMarkCount < m_LengthSize - (hasParsedLen - m_BeginSearchState.Mark.Length))  //小于一个头长度
                {

                    hasParsedLen += paddingBeginMarkCount;//解析掉请求长度
                    rest = 0;
                    if (matched > 0)
                    {
                        AddArraySegment(m_BeginSearchState.Mark, 0, matched, false);
                    }
                    // Stores the input from the mark onward, or all of it when the mark came
                    // earlier, for the final copy.
                    AddArraySegment(readBuffer, beginMarkPosition == 0 ? offset : beginMarkPosition, beginMarkPosition == 0 ? length : offset + length - beginMarkPosition, toBeCopied);

                    // Collects whatever length bytes this input holds; the bound on matched keeps
                    // the array in range.
                    for (int i = 0; i < paddingBeginMarkCount && m_Length.matched < m_LengthSize; i++)
                    {
                        m_Length.value[m_Length.matched] = readBuffer[paddingBeginMarkMatch + i];
                        m_Length.matched++;
                    }
                    return NullRequestInfo;
                }
                /**开始和长度id在buffer中，解析请求长度**/
                int readPosition = paddingBeginMarkMatch;
                // The input has enough bytes to finish the length field; bytes gathered in earlier
                // calls are not read again.
                while (m_LengthSize - m_Length.matched > 0) //读取长度 m_LengthSize - m_Lengt.matched 小于等于0说明通过二级buffer就能够读取完长度了
                {
                    m_Length.value[m_Length.matched] = readBuffer[readPosition];
                    m_Length.matched++;
                    readPosition++;
                }
                m_FoundLength = true;
                // Subtracts only the length bytes read in this call. With a 2-byte mark and field
                // and 1 byte read earlier, hasParsedLen is 3, so 1 is subtracted.
                paddingBeginMarkCount -= m_BeginSearchState.Mark.Length + m_LengthSize - hasParsedLen; //剩余长度-Begin+len.已经解析掉的len数
                m_BodyLength = GetBodyLengthFromHeader(m_Length.value); //获取请求长度
                // A length of zero or less drops the frame. rest hands the bytes after the length
                // field back to be filtered again.
                if (m_BodyLength <= 0)
                {
                    rest = paddingBeginMarkCount;
                    Reset();  //解析失败
                    return NullRequestInfo;

                }

                paddingBeginMarkMatch += m_BeginSearchState.Mark.Length + m_LengthSize - hasParsedLen; //偏移量移到长度k位置结尾

                // From here on, hasParsedLen counts the whole header plus the body bytes stored.
                hasParsedLen = m_BeginSearchState.Mark.Length + m_LengthSize; 
            }
            else
            {
                // The header was finished in an earlier call, so the whole input is body.
                paddingBeginMarkMatch = offset;
                paddingBeginMarkCount = length;
            }
            /***********************/
            if (paddingBeginMarkCount < m_BeginSearchState.Mark.Length + m_LengthSize + m_BodyLength - hasParsedLen)
            {
                hasParsedLen += paddingBeginMarkCount;//解析掉请求长度
                rest = 0;
                if (matched > 0)
                {
                    AddArraySegment(m_BeginSearchState.Mark, 0, matched, false);
                }
                AddArraySegment(readBuffer, beginMarkPosition == 0 ? offset : beginMarkPosition, beginMarkPosition == 0 ? length : offset + length - beginMarkPosition, toBeCopied);
                return NullRequestInfo;
            }
            /***********读取整个数据块**************/
            byte[] completeRequestData = new byte[m_BeginSearchState.Mark.Length + m_LengthSize + m_BodyLength]; //整个的包尺寸

            // Any bytes before the mark in this input are left out of the frame.
            int copySource = beginMarkPosition == 0 ? offset : beginMarkPosition;
            // BufferSegments.Count bytes came in earlier calls and matched mark bytes ended the
            // previous input; this input supplies the rest.
            int copyCount = completeRequestData.Length - BufferSegments.Count - matched;
            // Rejects a copy that would start or end outside this input.
            if (copyCount < 0 || copySource < 0 || copySource + copyCount > offset + length)
            {
                State = FilterState.Error;
                return NullRequestInfo;
            }
           
            // The order matters: stored parts first, then the mark bytes that ended the previous
            // input, then this input, so the frame begins with its mark.
            if (BufferSegments.Count > 0) //之前是否有残余分块数据
            {
                BufferSegments.CopyTo(completeRequestData, 0, 0, BufferSegments.Count);
            }
            if (matched > 0)
            {
                System.Array.Copy(m_BeginSearchState.Mark, 0, completeRequestData, BufferSegments.Count, matched); //复制开头标志
            }
            System.Array.Copy(readBuffer, copySource, completeRequestData, BufferSegments.Count + matched, copyCount);

            // rest counts the bytes after the frame, which stay unparsed, so a following frame in
            // the same input is not lost.
            rest = offset + length - (copySource + copyCount);

            // The state is cleared before the frame is passed on, so the next frame starts with a
            // fresh search for the mark.
            Reset(); //清除状态复位
            return ProcessMatchedRequest(completeRequestData); //处理成功的请求
        }
        /// <summary>
        /// 子类实现处理
        /// </summary>
        /// <param name="readBuffer">全部数据</param>
        /// <returns>返回请求</returns>
        protected abstract TRequestInfo ProcessMatchedRequest(byte[] readBuffer);
        /// <summary>
        /// 子类实现该请求的长度
        /// </summary>
        /// <param name="headerLength">头部分长度</param>
        /// <returns>返回长度</returns>
        protected abstract int GetBodyLengthFromHeader(byte[] headerLength);
        /// <summary>
        /// 复位
        /// </summary>
        public override void Reset()
        {
            // Clears all parse state. m_BodyLength is left as it is, because it is set again
            // before its next use.
            hasParsedLen = 0;
            m_BeginSearchState.Matched = 0;
            m_FoundBegin = false;
            m_FoundLength = false;
            m_Length.matched = 0;
            base.Reset();
        }
        /// <summary>
        /// 长度标记
        /// </summary>
        struct HeaderLength
        {
            /// <summary>
            /// Sized to the length field in the constructor; matched counts the bytes filled so
            /// far.
            /// </summary>
            public byte[] value;
            public int matched;
        }

    }
}
