/*
 * Sends text messages to Kafka, reading the broker list and topic from app settings once when the
 * class is first used. Each produce call builds a new producer and sends one keyless message. It
 * waits up to ten seconds for delivery, then disposes the producer.
 */
using Confluent.Kafka;
using System;
using System.Configuration;

namespace SensorHub.Servers
{
    public class KafkaUtils
    {
        /// <summary>
        /// kafka地址
        /// </summary>
        private static readonly string BROKERS = ConfigurationManager.AppSettings["kafkaBrokers"];
        /// <summary>
        /// Topic名称
        /// </summary>
        public static readonly string TOPIC = ConfigurationManager.AppSettings["kafkaTopic"];

        /// <summary>
        /// 发送消息
        /// </summary>
        /// <param name="topic">Topic名称</param>
        /// <param name="message">topic中的key对应的内容</param>
        public static void produce(string topic, string message)
        {
            var config = new ProducerConfig
            {
                BootstrapServers = BROKERS,
            };
            // Prints either the delivered partition and offset or the error reason to the console.
            Action<DeliveryReport<Null, string>> handler = r =>
            Console.WriteLine(!r.Error.IsError
                ? $"Delivered message to {r.TopicPartitionOffset}"
                : $"Delivery Error: {r.Error.Reason}");

            using (var p = new ProducerBuilder<Null, string>(config).Build())
            {
                p.Produce(topic, new Message<Null, string> { Value = message }, handler);
                // Blocks for at most ten seconds; the handler runs only for reports that arrive by
                // then.
                p.Flush(TimeSpan.FromSeconds(10));
            }
        }
    }
}
