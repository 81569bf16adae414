/*
 * Carries one message between servers: its type, the target session and the target users. It is
 * marked serializable, so remoting can pass copies of it.
 */
using System;
using System.Collections.Generic;

namespace PELDEBEX.ServerCluster.Message.Delegate
{
    [Serializable]
    public class MessageEventArgs : EventArgs
    {
        public string MessageType { get; set; }
        public Guid SessionId { get; set; }
        public List<Guid> ToUserIds { get; set; }

        public MessageEventArgs Clone()
        {
            // MemberwiseClone would share the list, so the clone gets its own copy, and changing
            // either list leaves the other alone.
            MessageEventArgs message = (MessageEventArgs)MemberwiseClone();
            message.ToUserIds = ToUserIds == null ? null : new List<Guid>(ToUserIds);
            return message;
        }
    }
}
