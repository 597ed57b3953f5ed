using MQTTnet.Protocol;
using MQTTnet.Server;
using Newtonsoft.Json;
using System;
using System.Text;

namespace MQTT_SERVER
{
    /// <summary>
    /// The local MQTT broker of the GCU apps, one for the process.
    /// </summary>
    public class MQTTServer
    {
        private const int Port = 1883;
        private static readonly MQTTServer instance = new MQTTServer();
        private MqttServer mqttServer;

        /// <summary>Raised for each message a client publishes: client id, topic, payload as text.</summary>
        public event Action<string, string, object> ClientMessage;

        public static MQTTServer Instance()
        {
            return instance;
        }

        public void StartMQTTService()
        {
            mqttServer = new MqttServer();
            mqttServer.ApplicationMessageReceived += (clientId, topic, payload) => ClientMessage?.Invoke(clientId, topic, Encoding.UTF8.GetString(payload));
            mqttServer.Start(Port);
        }

        public void StopMQTTService()
        {
            mqttServer?.Stop();
            mqttServer = null;
        }

        public void PublishTopic(string topic, object data, MqttQualityOfServiceLevel qos)
        {
            mqttServer?.Publish(topic, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data)), qos);
        }
    }
}
