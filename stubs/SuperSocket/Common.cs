// A small stand-in for SuperSocket 1.6, written for SensorHub: searching for a mark that may be
// split between two reads.
using System;
using System.Collections.Generic;

namespace SuperSocket.Common
{
    public class SearchMarkState<T>
    {
        public SearchMarkState(T[] mark)
        {
            Mark = mark;
        }

        public T[] Mark { get; private set; }
        // Length of the mark prefix that ended the previous input (0 if none).
        public int Matched { get; set; }
    }

    public static class SearchMarkExtensions
    {
        /// <summary>
        /// Searches source[offset, offset + length) for state.Mark and returns where it starts.
        /// When state.Matched > 0 and the rest of the mark follows at offset, returns offset.
        /// Otherwise returns -1 and sets state.Matched to the length of a mark prefix at the very
        /// end of the input (0 if none); a previous prefix that does not continue also gives -1.
        /// parsedLength counts the items from offset to the end of the mark (length if not found).
        /// </summary>
        public static int SearchMark<T>(this IList<T> source, int offset, int length, SearchMarkState<T> state, out int parsedLength)
        {
            T[] mark = state.Mark;
            int previous = state.Matched;
            parsedLength = length;
            if (previous > 0)
            {
                int need = mark.Length - previous;
                int i = 0;
                while (i < need && i < length && Same(source[offset + i], mark[previous + i]))
                    i++;
                if (i == need)
                {
                    state.Matched = 0;
                    parsedLength = need;
                    return offset;
                }
                // Either the whole input continues the still unfinished mark, or it does not continue.
                state.Matched = i == length ? previous + length : MatchedAtEnd(source, offset + length, length, mark);
                return -1;
            }
            for (int pos = offset; pos + mark.Length <= offset + length; pos++)
            {
                if (StartsWith(source, pos, mark, mark.Length))
                {
                    state.Matched = 0;
                    parsedLength = pos + mark.Length - offset;
                    return pos;
                }
            }
            state.Matched = MatchedAtEnd(source, offset + length, length, mark);
            return -1;
        }

        // Length of the longest proper prefix of the mark that ends the input at end.
        private static int MatchedAtEnd<T>(IList<T> source, int end, int length, T[] mark)
        {
            for (int n = Math.Min(mark.Length - 1, length); n > 0; n--)
            {
                if (StartsWith(source, end - n, mark, n))
                    return n;
            }
            return 0;
        }

        private static bool StartsWith<T>(IList<T> source, int pos, T[] mark, int count)
        {
            for (int j = 0; j < count; j++)
            {
                if (!Same(source[pos + j], mark[j]))
                    return false;
            }
            return true;
        }

        private static bool Same<T>(T a, T b)
        {
            return EqualityComparer<T>.Default.Equals(a, b);
        }
    }
}
