/*
 * Builds encrypted responses and request signatures from an app secret. encodeResponse
 * 3DES-encrypts a random 32-digit value under the secret to make a one-off process key. It then
 * encrypts the padded hex of the message under that key and puts the random value in front. Anyone
 * holding the secret can derive the same key from that prefix. createSignature sorts the
 * parameters ordinally and joins them as key=value& pairs. It then adds key=secret and returns the
 * uppercase MD5 hex.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Linq;


namespace SensorHub.Servers.SM4
{
    class SecurityUtils
    {
        public static string encodeResponse(string actionInfo, string appSecret)
        {
            try
            {
                Console.WriteLine("明文:{0}", actionInfo);

                //生成随机数
                string randomStr = (DesTools.generalStringToAscii(8) + DesTools.generalStringToAscii(8));

                //返回过程秘钥
                Console.WriteLine("随机数:{0}", randomStr);
                // The result is 32 hex digits, the length that Encrypt3Des's key doubling expects.
                string processKey = DesTools.Encrypt3Des(randomStr, appSecret);

                //转换16进制并补80
                string hexStr = DesTools.padding80(DesTools.byteToHexStr(Encoding.UTF8.GetBytes(actionInfo)));
                Console.WriteLine("转换16进制后补80: {0}", hexStr);

                //将16进制数转换为String
                byte[] hexBytes = Encoding.ASCII.GetBytes(hexStr);
                // Each hex character is replaced by its ASCII code in hex, so "80" becomes "3830".
                // The padded text is a multiple of 16 characters, so the result is whole 8-byte
                // blocks.
                hexStr = BitConverter.ToString(hexBytes, 0, hexBytes.Length).Replace("-", "");
                Console.WriteLine("16进制字符串: {0}", hexStr);

                //加密返回密文
                hexStr = DesTools.Encrypt3Des(hexStr, processKey);
                Console.WriteLine("密文: {0}", hexStr);

                //拼合随机数与密文返回最终内容
                hexStr = randomStr + hexStr;
                Console.WriteLine("带随机数的密文: {0}", hexStr);

                return hexStr;
            }
            catch (Exception es)
            {
                Console.WriteLine("加密错误. {0}", es);
                // Failure returns null here, while the RSA helpers return an empty string.
                return null;
            }
        }


        public static string createSignature(string appSecret, Dictionary<string, object> parameters)
        {
            //将数据排序 查看签名需要的数据 
            //build MD5 拼装数据。。
            SortedDictionary<String, Object> sortedList = new SortedDictionary<String, Object>(parameters, StringComparer.Ordinal);
            StringBuilder stringBuilder = new StringBuilder();
            foreach (KeyValuePair<String, Object> pair in sortedList)
            {
                // Null values and the sign entry are skipped, so the signature never covers
                // itself.
                if (pair.Value != null && "sign".Equals(pair.Key) == false)
                {
                    // Values are appended through ToString, so a bool appears as True.
                    stringBuilder.Append(pair.Key).Append("=").Append(pair.Value).Append("&");
                }
            }
            int keyStart = stringBuilder.Length;
            stringBuilder.Append("key=").Append(appSecret);
            // Only the text before the secret is logged.
            Console.WriteLine("签名原数据：{0}key=***", stringBuilder.ToString(0, keyStart));

            //生成MD5参数
            {
                MD5 md5 = MD5.Create();
                byte[] md5Data = md5.ComputeHash(Encoding.UTF8.GetBytes(stringBuilder.ToString()));
                // The MD5 hash becomes 32 uppercase hex characters.
                String signature = DesTools.byteToHexStr(md5Data).ToUpper();
                Console.WriteLine("签名：{0}", signature);
                return signature;
            }
        }
    }
}
