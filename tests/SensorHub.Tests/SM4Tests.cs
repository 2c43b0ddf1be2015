/*
 * Checks the SM4 and 3DES helpers against fixed answers, and SM4Utils' per-device key lookup.
 * Crypt drives SM4 directly and serves as the reference that SM4UtilsTests compares against. The
 * SM4Utils tests need a database with a bus_device table. Each test first rewrites two device
 * rows, one valid with its own key and one marked invalid, so a key changed by one test does not
 * carry over to the next.
 */
using System;
using MySql.Data.MySqlClient;
using Org.BouncyCastle.Utilities.Encoders;
using SensorHub.Servers.SM4;
using Xunit;
using MySqlHelper = SensorHub.Servers.MySql.MySqlHelper;


namespace SensorHub.Tests
{
    // SM4 in ECB mode with PKCS#7 padding, against the standard test vector (GB/T 32907).
    public class SM4Tests
    {
        /// <summary>
        /// Used both as the key and as the 16-byte plaintext.
        /// </summary>
        public const string VectorHex = "0123456789ABCDEFFEDCBA9876543210";

        /// <summary>
        /// mode picks the key schedule: SM4_ENCRYPT sets the encryption key and any other value the
        /// decryption key; the tests pass 1 to encrypt and 0 to decrypt.
        /// </summary>
        public static byte[] Crypt(int mode, string keyHex, byte[] input, bool isPadding = true)
        {
            SM4_Context ctx = new SM4_Context();
            ctx.isPadding = isPadding;
            ctx.mode = mode;
            SM4 sm4 = new SM4();
            if (mode == SM4.SM4_ENCRYPT)
            {
                sm4.sm4_setkey_enc(ctx, Hex.Decode(keyHex));
            }
            else
            {
                sm4.sm4_setkey_dec(ctx, Hex.Decode(keyHex));
            }
            return sm4.sm4_crypt_ecb(ctx, input);
        }

        [Fact]
        public void StandardVectorEncryptsToTheKnownBlockAndDecryptsBack()
        {
            byte[] plain = Hex.Decode(VectorHex);
            byte[] cipher = Crypt(1, VectorHex, plain);

            // A 16-byte input with padding grows to 32 bytes, because PKCS#7 adds a whole block
            // when the length is already a multiple of 16.
            Assert.Equal(32, cipher.Length);
            Assert.Equal("681EDF34D206965E86B3E94F536E4246", Hex.ToHexString(cipher, 0, 16).ToUpperInvariant());
            Assert.Equal(plain, Crypt(0, VectorHex, cipher));
            // ECB encrypts each block on its own, so the unpadded result equals the first padded
            // block.
            Assert.Equal(cipher[..16], Crypt(1, VectorHex, plain, isPadding: false));
        }

        // Two-key 3DES in ECB without padding: the hex key followed by its first 8 bytes.
        [Fact]
        public void Encrypt3DesGivesTheKnownTwoKeyAnswer()
        {
            // The result is the upper-case hex of one 8-byte block.
            Assert.Equal("31A7364CAC91CA39", DesTools.Encrypt3Des("0011223344556677", VectorHex));
        }
    }

    // SM4Utils against the MariaDB that .ci/mariadb.sh starts: a device's own valid key, else the
    // secretKey setting of App.config.
    public class SM4UtilsTests
    {
        const string ValidDevice = "110000000001";
        const string InvalidDevice = "110000000002";
        const string ValidKey = "00112233445566778899AABBCCDDEEFF";
        const string InvalidKey = "FFEEDDCCBBAA99887766554433221100";
        const string FallbackKey = "0123456789ABCDEFFEDCBA9876543210";
        /// <summary>
        /// This is 20 bytes, so encryption pads it to two blocks, 32 bytes.
        /// </summary>
        static readonly byte[] Plain = Hex.Decode("000102030405060708090A0B0C0D0E0F10111213");

        /// <summary>
        /// xUnit builds a new instance for each test, so both rows are reset before every test.
        /// </summary>
        public SM4UtilsTests()
        {
            resetDevice(ValidDevice, "1", ValidKey);
            resetDevice(InvalidDevice, "0", InvalidKey);
        }

        /// <summary>
        /// Deleting before inserting leaves exactly one row per devcode, holding the given values.
        /// </summary>
        static void resetDevice(string devcode, string valid, string secretKey)
        {
            MySqlHelper.ExecuteNonQuery("DELETE FROM bus_device WHERE devcode=@DEVCODE",
                new MySqlParameter[] { new MySqlParameter("@DEVCODE", devcode) });
            MySqlHelper.ExecuteNonQuery("INSERT INTO bus_device (devcode, valid, secret_key) VALUES (@DEVCODE, @VALID, @SECRETKEY)",
                new MySqlParameter[] { new MySqlParameter("@DEVCODE", devcode), new MySqlParameter("@VALID", valid), new MySqlParameter("@SECRETKEY", secretKey) });
        }

        [Fact]
        public void ValidDeviceUsesItsOwnKey()
        {
            byte[] cipher = SM4Utils.sm4Encrypt(Plain, ValidDevice);

            Assert.Equal(32, cipher.Length);
            Assert.Equal(SM4Tests.Crypt(1, ValidKey, Plain), cipher);
            // A result that differs from the fallback shows the device's own key was used.
            Assert.NotEqual(SM4Tests.Crypt(1, FallbackKey, Plain), cipher);
            // sm4Decrypt removes the padding and returns hex text.
            Assert.Equal(Hex.ToHexString(Plain), SM4Utils.sm4Decrypt(cipher, ValidDevice));
        }

        [Fact]
        public void DeviceWithoutValidKeyUsesTheSecretKeySetting()
        {
            byte[] cipher = SM4Utils.sm4Encrypt(Plain, InvalidDevice);

            Assert.Equal(SM4Tests.Crypt(1, FallbackKey, Plain), cipher);
            Assert.Equal(Hex.ToHexString(Plain), SM4Utils.sm4Decrypt(cipher, InvalidDevice));
            // A devcode with no row falls back to the same setting key.
            Assert.Equal(cipher, SM4Utils.sm4Encrypt(Plain, "119999999999"));
        }

        [Fact]
        public void UpdatedKeyIsUsedByLaterCalls()
        {
            const string newKey = "A1A2A3A4A5A6A7A8B1B2B3B4B5B6B7B8";

            // The update returns 1 for the valid device and 0 for the one marked invalid.
            Assert.Equal(1, SM4Utils.updateSecretKeyByDevcode(ValidDevice, newKey));
            Assert.Equal(0, SM4Utils.updateSecretKeyByDevcode(InvalidDevice, newKey));

            byte[] cipher = SM4Utils.sm4Encrypt(Plain, ValidDevice);
            // The next encryption already uses the new key.
            Assert.Equal(SM4Tests.Crypt(1, newKey, Plain), cipher);
            Assert.Equal(Hex.ToHexString(Plain), SM4Utils.sm4Decrypt(cipher, ValidDevice));
        }
    }
}
