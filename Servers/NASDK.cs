using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net.Http;
using System.Text;

namespace SensorHub.Servers
{
    /// <summary>
    /// Client for the telecom NB-IoT platform's northbound HTTP API (login and device commands).
    /// </summary>
    public class NASDK
    {
        /// <summary>
        /// Platform address, e.g. http://127.0.0.1:8743
        /// </summary>
        private static readonly string BASE_URL = (ConfigurationManager.AppSettings["telecomBaseUrl"] ?? "").TrimEnd('/');
        private static readonly string APP_ID = ConfigurationManager.AppSettings["telecomAppId"];
        private static readonly string SECRET = ConfigurationManager.AppSettings["telecomSecret"];

        // One shared client for all calls; requests carry their own headers.
        private static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// Logs in to the platform with appId and secret.
        /// </summary>
        /// <returns>the login result, or null on any failure</returns>
        public TokenResult getToken()
        {
            try
            {
                var form = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    { "appId", APP_ID },
                    { "secret", SECRET },
                });
                using (HttpResponseMessage response = client.PostAsync(BASE_URL + "/iocm/app/sec/v1.1.0/login", form).GetAwaiter().GetResult())
                {
                    if ((int)response.StatusCode != 200)
                    {
                        return null;
                    }
                    string json = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    TokenResult result = JsonConvert.DeserializeObject<TokenResult>(json);
                    if (result == null || string.IsNullOrEmpty(result.accessToken))
                    {
                        return null;
                    }
                    return result;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Sends a command to one device through the platform.
        /// </summary>
        /// <param name="accessToken">token from getToken</param>
        /// <param name="deviceId">the platform's device id</param>
        /// <param name="callbackUrl">optional, omitted when null</param>
        /// <param name="serviceId">service id of the device profile</param>
        /// <param name="method">command name</param>
        /// <param name="commandPara">the single command parameter</param>
        /// <param name="expireTime">optional, in seconds, omitted when null</param>
        /// <returns>the HTTP status code (201 on success), 0 when the platform could not be reached</returns>
        public int sendCommand(string accessToken, string deviceId, string callbackUrl, string serviceId,
            string method, CommandPara commandPara, int? expireTime)
        {
            try
            {
                JObject paras = new JObject();
                if (commandPara != null && commandPara.paraName != null)
                {
                    paras[commandPara.paraName] = commandPara.paraValue;
                }
                JObject command = new JObject();
                if (serviceId != null) command["serviceId"] = serviceId;
                if (method != null) command["method"] = method;
                command["paras"] = paras;

                JObject body = new JObject();
                if (deviceId != null) body["deviceId"] = deviceId;
                body["command"] = command;
                if (callbackUrl != null) body["callbackUrl"] = callbackUrl;
                if (expireTime.HasValue) body["expireTime"] = expireTime.Value;

                string url = BASE_URL + "/iocm/app/cmd/v1.4.0/deviceCommands?appId=" + Uri.EscapeDataString(APP_ID ?? "");
                using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    request.Headers.TryAddWithoutValidation("app_key", APP_ID);
                    request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + accessToken);
                    request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
                    using (HttpResponseMessage response = client.SendAsync(request).GetAwaiter().GetResult())
                    {
                        return (int)response.StatusCode;
                    }
                }
            }
            catch (Exception)
            {
                return 0;
            }
        }
    }

    /// <summary>
    /// Login result returned by the platform.
    /// </summary>
    public class TokenResult
    {
        public string accessToken { get; set; }
        public string tokenType { get; set; }
        public string refreshToken { get; set; }
        public int expiresIn { get; set; }
        public string scope { get; set; }
    }

    /// <summary>
    /// One command parameter (name and value).
    /// </summary>
    public class CommandPara
    {
        public string paraName { get; set; }
        public string paraValue { get; set; }
    }
}
