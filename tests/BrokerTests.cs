using System;
using System.Collections.Generic;
using MQTT_SERVER;
using MQTTnet.Protocol;
using NUnit.Framework;
using static GCUBridge.Tests.Tools;

namespace GCUBridge.Tests
{
    /// <summary>The local MQTT broker as TimerService runs it, tried with Debian's mosquitto clients.</summary>
    public class BrokerTests
    {
        private readonly MQTTServer server = MQTTServer.Instance();

        [SetUp]
        public void StartBroker()
        {
            server.StopMQTTService();
            server.StartMQTTService();
        }

        [TearDown]
        public void StopBroker() => server.StopMQTTService();

        [Test]
        public void ClientPublishReachesMatchingSubscriptionsAtTheLowerQosAndClientMessage()
        {
            var received = new List<string>();
            Action<string, string, object> handler = (clientId, topic, data) => { lock (received) received.Add($"{clientId} {topic} {data}"); };
            server.ClientMessage += handler;
            try
            {
                var plus = Subscribe("Apps/+/State", 2, 3);
                var hash = Subscribe("Apps/#", 1, 3);
                var oneLevel = Subscribe("Apps/+", 2, 1, 3);
                for (int qos = 0; qos < 3; qos++)
                {
                    Assert.That(Publish("GamingCenter", "Apps/GamingCenter/State", "on" + qos, qos), Is.Zero);
                }

                Assert.That(plus.StandardOutput.ReadToEnd(), Is.EqualTo("0 on0\n1 on1\n2 on2\n"));
                Assert.That(hash.StandardOutput.ReadToEnd(), Is.EqualTo("0 on0\n1 on1\n1 on2\n"));
                Assert.That(oneLevel.StandardOutput.ReadToEnd(), Is.Empty);
                Assert.That(received, Is.EqualTo(new[] { "GamingCenter Apps/GamingCenter/State on0", "GamingCenter Apps/GamingCenter/State on1", "GamingCenter Apps/GamingCenter/State on2" }));
            }
            finally
            {
                server.ClientMessage -= handler;
            }
        }

        [Test]
        public void PublishTopicReachesQos2SubscriberAsJson()
        {
            var subscriber = Subscribe("Languages/#", 2, 1);
            server.PublishTopic("Languages/Control", new { Data = "EnableTray" }, MqttQualityOfServiceLevel.ExactlyOnce);
            Assert.That(subscriber.StandardOutput.ReadToEnd(), Is.EqualTo("2 {\"Data\":\"EnableTray\"}\n"));
        }

        [Test]
        public void BrokerStopsAndStartsAgainOnTheSamePort()
        {
            server.StopMQTTService();
            Assert.That(Publish("GamingCenter", "Apps/State", "off", 0), Is.Not.Zero);
            server.StartMQTTService();
            Assert.That(Publish("GamingCenter", "Apps/State", "on", 0), Is.Zero);
        }
    }
}
