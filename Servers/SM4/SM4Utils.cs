/*
 * Encrypts and decrypts bytes with SM4 in ECB mode using a hex key for each device. The key is
 * read from bus_device, and the secretKey app setting is used when no key is found. Both
 * directions look up the key on every call with a parameterized query. Decryption returns its
 * plaintext as hex text, not bytes. After updateSecretKeyByDevcode stores a new key, later encrypt
 * and decrypt calls use it.
 */
using MySql.Data.MySqlClient;
using SensorHub.Servers.MySql;


namespace SensorHub.Servers.SM4
{
    public class SM4Utils
    {
        public static byte[] sm4Encrypt(byte[] plainBytes, string devcode)
        {
            string secretKey = getSecretKeyByDevcode(devcode);
            // An empty key means no valid row was found, or the column was empty. Encrypting and
            // decrypting sides must resolve to the same key, or the output is wrong bytes.
            if (secretKey == "")
            {
                secretKey = System.Configuration.ConfigurationManager.AppSettings["secretKey"];
            }
            SM4_Context ctx = new SM4_Context();
            ctx.isPadding = true;
            ctx.mode = 1;
            // SM4 uses a 128-bit key, so the hex text should be 32 digits long.
            byte[] keyBytes = Org.BouncyCastle.Utilities.Encoders.Hex.Decode(secretKey);
            SM4 sm4 = new SM4();
            sm4.sm4_setkey_enc(ctx, keyBytes);
            byte[] encrypted = sm4.sm4_crypt_ecb(ctx, plainBytes);
            return encrypted;
        }

        public static string sm4Decrypt(byte[] cipherBytes, string devcode)
        {
            string secretKey = getSecretKeyByDevcode(devcode);
            if (secretKey == "")
            {
                secretKey = System.Configuration.ConfigurationManager.AppSettings["secretKey"];
            }
            SM4_Context ctx = new SM4_Context();
            ctx.isPadding = true;
            // Decryption needs mode 0 together with sm4_setkey_dec. Encryption uses mode 1
            // together with sm4_setkey_enc.
            ctx.mode = 0;
            byte[] keyBytes = Org.BouncyCastle.Utilities.Encoders.Hex.Decode(secretKey);
            SM4 sm4 = new SM4();
            sm4.sm4_setkey_dec(ctx, keyBytes);
            byte[] decrypted = sm4.sm4_crypt_ecb(ctx, cipherBytes);
            // Produces lowercase hex of the decrypted bytes.
            return Org.BouncyCastle.Utilities.Encoders.Hex.ToHexString(decrypted);
        }

        private static string getSecretKeyByDevcode(string devcode)
        {
            MySqlParameter[] param = new MySqlParameter[]{
                new MySqlParameter("@DEVCODE", devcode)
            };
            var dt = SensorHub.Servers.MySql.MySqlHelper.GetDataSet("select * from bus_device where devcode=@DEVCODE and valid='1'", param).Tables[0];
            // Only the first matching row is used. A database NULL arrives as DBNull, not null, so
            // it passes this check. Its ToString gives "", which still triggers the fallback.
            if (dt.Rows.Count > 0 && dt.Rows[0]["SECRET_KEY"] != null)
            {
                var secretKey = dt.Rows[0]["SECRET_KEY"].ToString();
                return secretKey;
            }
            return "";
        }

        public static int updateSecretKeyByDevcode(string devcode, string secretKey)
        {
            MySqlParameter[] param = new MySqlParameter[]{
                new MySqlParameter("@DEVCODE", devcode),
                new MySqlParameter("@SECRETKEY", secretKey)
            };
            // Filters on valid='1', the same filter that getSecretKeyByDevcode uses for reading.
            return SensorHub.Servers.MySql.MySqlHelper.ExecuteNonQuery("UPDATE bus_device SET secret_key=@SECRETKEY WHERE devcode=@DEVCODE and valid='1'", param);
        }
    }
}
