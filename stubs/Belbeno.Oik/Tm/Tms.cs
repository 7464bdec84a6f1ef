// Stand-in for Belbeno.Oik.Tm.Tms and MqttKnownTopic of the Belbeno.Oik SDK: the TM server's MQTT
// publishing, here printed on the console.
using System;

namespace Belbeno.Oik.Tm
{
    public enum MqttKnownTopic
    {
        CimChanged
    }

    public static class Tms
    {
        public static void MqttPublish(int cid, MqttKnownTopic topic, string payload)
        {
            Console.WriteLine("MQTT {0}: {1}", topic, payload);
        }
    }
}
