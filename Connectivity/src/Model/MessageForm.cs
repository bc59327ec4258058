/*
 * A serializable bag of values keyed by header, carrying a message type and its local creation
 * time. The Read methods give null, 0 or false for a header that was never added.
 */
using System;
using System.Collections.Generic;

namespace Connectivity.Model
{
    [Serializable]
    public class MessageForm : IMessageForm
    {
        public MessageForm()
        {
            Messages = new Dictionary<MessageHeader, object>();
            DateTime = DateTime.Now;
        }

        public MessageType MessageType { get; set; }
        public Dictionary<MessageHeader, object> Messages { get; }
        public DateTime DateTime { get; set; }

        public void Clear()
        {
            Messages.Clear();
        }

        public void Add(MessageHeader header, object data)
        {
            // Setting an existing header replaces its value: adding 1 and then 2 under Id reads
            // back 2.
            Messages[header] = data;
        }

        public void Remove(MessageHeader header)
        {
            Messages.Remove(header);
        }

        public object Read(MessageHeader header)
        {
            return Messages.TryGetValue(header, out object data) ? data : null;
        }

        public int ReadInt(MessageHeader header)
        {
            return (int)ReadLong(header);
        }

        public long ReadLong(MessageHeader header)
        {
            object data = Read(header);
            // Only boxed int or long values convert; any other type, such as the string "5", reads
            // as 0.
            return data is int || data is long ? Convert.ToInt64(data) : 0;
        }

        public bool ReadBool(MessageHeader header)
        {
            return Read(header) is bool value && value;
        }
    }
}
