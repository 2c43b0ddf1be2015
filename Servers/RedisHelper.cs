using System;
using System.Configuration;
using Newtonsoft.Json;
using StackExchange.Redis;

namespace SensorHub.Servers
{
    /// <summary>
    /// Redis publish/subscribe and reads on one connection shared by the process (redisConnection
    /// setting); db picks the database for reads.
    /// </summary>
    public class RedisHelper
    {
        private static readonly Lazy<ConnectionMultiplexer> connection = new Lazy<ConnectionMultiplexer>(
            () => ConnectionMultiplexer.Connect(ConfigurationManager.AppSettings["redisConnection"] + ",abortConnect=false"));

        private readonly int db;

        public RedisHelper(int db)
        {
            this.db = db;
        }

        /// <summary>
        /// A string goes as it is, anything else as JSON.
        /// </summary>
        public long Publish<T>(string channel, T message)
        {
            string text = message as string ?? JsonConvert.SerializeObject(message);
            return connection.Value.GetSubscriber().Publish(RedisChannel.Literal(channel), text);
        }

        public void Subscribe(string channel, Action<string, string> handler)
        {
            connection.Value.GetSubscriber().Subscribe(RedisChannel.Literal(channel), (c, message) => handler(c.ToString(), message));
        }

        public string StringGet(string key)
        {
            return connection.Value.GetDatabase(db).StringGet(key);
        }
    }
}
