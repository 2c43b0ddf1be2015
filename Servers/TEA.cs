/*
 * Encrypts and decrypts buffers with TEA, changing the given array in place. The key is read once,
 * when the type is first used, into four big-endian words. Both directions walk the buffer in
 * 8-byte blocks and split each block into two words with readWord and writeWord.
 */
using System;
using System.Configuration;
using SensorHub.Utility;

namespace SensorHub.Servers
{
    /// <summary>
    /// TEA block cipher (32 rounds, big-endian words) over whole 8-byte blocks, in place. The
    /// 128-bit key is the teaKey setting as 32 hex characters.
    /// </summary>
    public class TEA
    {
        private const uint DELTA = 0x9E3779B9;

        private static readonly uint[] KEY = readKey(ConfigurationManager.AppSettings["teaKey"]);

        private static uint[] readKey(string hex)
        {
            byte[] bytes = CodeUtils.String2ByteArray(hex);
            uint[] key = new uint[4];
            for (int i = 0; i < 4; i++)
            {
                key[i] = readWord(bytes, i * 4);
            }
            return key;
        }

        public static void encrypt(ref byte[] data, int len)
        {
            // Only whole blocks within len are processed, and bytes past the last full block stay
            // as they are, so len 20 changes bytes 0-15 only.
            for (int block = 0; block + 8 <= len; block += 8)
            {
                uint v0 = readWord(data, block), v1 = readWord(data, block + 4), sum = 0;
                for (int i = 0; i < 32; i++)
                {
                    sum += DELTA;
                    v0 += ((v1 << 4) + KEY[0]) ^ (v1 + sum) ^ ((v1 >> 5) + KEY[1]);
                    v1 += ((v0 << 4) + KEY[2]) ^ (v0 + sum) ^ ((v0 >> 5) + KEY[3]);
                }
                writeWord(data, block, v0);
                writeWord(data, block + 4, v1);
            }
        }

        public static void decrypt(ref byte[] data, int len)
        {
            for (int block = 0; block + 8 <= len; block += 8)
            {
                // Decryption starts from the sum that encryption ends with, 32 times DELTA wrapped
                // to 32 bits, and undoes the rounds in reverse order, v1 before v0.
                uint v0 = readWord(data, block), v1 = readWord(data, block + 4), sum = unchecked(DELTA * 32);
                for (int i = 0; i < 32; i++)
                {
                    v1 -= ((v0 << 4) + KEY[2]) ^ (v0 + sum) ^ ((v0 >> 5) + KEY[3]);
                    v0 -= ((v1 << 4) + KEY[0]) ^ (v1 + sum) ^ ((v1 >> 5) + KEY[1]);
                    sum -= DELTA;
                }
                writeWord(data, block, v0);
                writeWord(data, block + 4, v1);
            }
        }

        private static uint readWord(byte[] b, int i)
        {
            // Words are big-endian: bytes 01 02 03 04 give 0x01020304.
            return (uint)(b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3]);
        }

        private static void writeWord(byte[] b, int i, uint v)
        {
            b[i] = (byte)(v >> 24);
            b[i + 1] = (byte)(v >> 16);
            b[i + 2] = (byte)(v >> 8);
            b[i + 3] = (byte)v;
        }
    }
}
