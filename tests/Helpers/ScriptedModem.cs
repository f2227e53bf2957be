using System.Collections.Generic;
using Belrotor.PcPos.Core;
using Belrotor.PcPos.Core.MessageEngine;

namespace Belrotor.PcPos.Tests.Helpers
{
    /// <summary>
    /// A modem that records the frames an activity sends and hands back scripted replies, one per
    /// receive; an empty reply once the script runs out.
    /// </summary>
    internal class ScriptedModem : IModem
    {
        private readonly Queue<byte[]> _replies;

        public ScriptedModem(params byte[][] replies)
        {
            _replies = new Queue<byte[]>(replies);
        }

        public List<byte[]> Sent { get; } = new List<byte[]>();

        public bool HasTimeoutError { get; set; }

        public void Connect()
        {
        }

        public void Disconnect()
        {
        }

        public byte[] Receive()
        {
            return _replies.Count > 0 ? _replies.Dequeue() : new byte[0];
        }

        public byte[] Receive(int timeout)
        {
            return Receive();
        }

        public void Send(PcPosBaseMessage message)
        {
            Sent.Add(message.Build());
        }

        public static byte[] Frame(PacketType type, string data = "")
        {
            return new PcPosMessage().CreatePcPosFrame(System.Text.Encoding.UTF8.GetBytes(data), type, "", FrameVersion.Belrotor);
        }
    }
}
