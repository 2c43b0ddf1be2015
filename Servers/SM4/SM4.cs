using System;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;


namespace SensorHub.Servers.SM4
{
    /// <summary>
    /// The state of one SM4 operation: the direction, whether PKCS#7 padding is used, and the key
    /// that sm4_setkey_enc or sm4_setkey_dec stored.
    /// </summary>
    public class SM4_Context
    {
        /// <summary>
        /// 1 = encrypt, 0 = decrypt
        /// </summary>
        public int mode;

        /// <summary>
        /// true: PKCS#7 padding is added on encrypt and removed on decrypt
        /// </summary>
        public bool isPadding;

        /// <summary>
        /// the 16-byte key, a copy of the one given to the key setup
        /// </summary>
        public byte[] key;

        public SM4_Context()
        {
            this.mode = SM4.SM4_ENCRYPT;
            this.isPadding = true;
        }
    }

    /// <summary>
    /// SM4 in ECB mode. The block cipher is BouncyCastle's SM4Engine.
    /// </summary>
    public class SM4
    {
        public const int SM4_ENCRYPT = 1;
        public const int SM4_DECRYPT = 0;
        public const int BLOCK_SIZE = 16;

        public void sm4_setkey_enc(SM4_Context ctx, byte[] key)
        {
            setKey(ctx, key);
            ctx.mode = SM4_ENCRYPT;
        }

        public void sm4_setkey_dec(SM4_Context ctx, byte[] key)
        {
            setKey(ctx, key);
            ctx.mode = SM4_DECRYPT;
        }

        /// <summary>
        /// Encrypts (ctx.mode 1) or decrypts (ctx.mode 0) the input block by block. Without padding
        /// the input must be a whole number of 16-byte blocks; with padding, decryption throws
        /// InvalidCipherTextException when the padding is not valid PKCS#7.
        /// </summary>
        public byte[] sm4_crypt_ecb(SM4_Context ctx, byte[] input)
        {
            if (ctx == null)
            {
                throw new ArgumentNullException("ctx");
            }
            if (input == null)
            {
                throw new ArgumentNullException("input");
            }
            if (ctx.key == null)
            {
                throw new InvalidOperationException("SM4 key not set: call sm4_setkey_enc or sm4_setkey_dec first");
            }
            if (ctx.mode != SM4_ENCRYPT && ctx.mode != SM4_DECRYPT)
            {
                throw new ArgumentException("SM4 mode must be 1 (encrypt) or 0 (decrypt), not " + ctx.mode, "ctx");
            }
            if (!ctx.isPadding && input.Length % BLOCK_SIZE != 0)
            {
                throw new ArgumentException("without padding the input must be a multiple of 16 bytes, not " + input.Length, "input");
            }

            BufferedBlockCipher cipher;
            if (ctx.isPadding)
            {
                cipher = new PaddedBufferedBlockCipher(new SM4Engine(), new Pkcs7Padding());
            }
            else
            {
                cipher = new BufferedBlockCipher(new SM4Engine());
            }
            cipher.Init(ctx.mode == SM4_ENCRYPT, new KeyParameter(ctx.key));

            byte[] output = new byte[cipher.GetOutputSize(input.Length)];
            int length = cipher.ProcessBytes(input, 0, input.Length, output, 0);
            length += cipher.DoFinal(output, length);
            if (length == output.Length)
            {
                return output;
            }
            byte[] result = new byte[length];
            Array.Copy(output, 0, result, 0, length);
            return result;
        }

        private static void setKey(SM4_Context ctx, byte[] key)
        {
            if (ctx == null)
            {
                throw new ArgumentNullException("ctx");
            }
            if (key == null || key.Length != BLOCK_SIZE)
            {
                throw new ArgumentException("SM4 key must be 16 bytes", "key");
            }
            ctx.key = (byte[])key.Clone();
        }
    }
}
