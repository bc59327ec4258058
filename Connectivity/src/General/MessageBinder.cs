using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Connectivity.Model;

namespace Connectivity.General
{
    /// <summary>
    /// Lets a formatter build only the types that a message is made of, as its bytes come from the network
    /// </summary>
    class MessageBinder : SerializationBinder
    {
        private static readonly Type[] MessageTypes =
        {
            typeof(EncryptMessage), typeof(MessageForm), typeof(MessageHeader), typeof(MessageType),
            typeof(Dictionary<MessageHeader, object>), typeof(KeyValuePair<MessageHeader, object>),
            EqualityComparer<MessageHeader>.Default.GetType()
        };

        public override Type BindToType(string assemblyName, string typeName)
        {
            Type type = Type.GetType($"{typeName}, {assemblyName}");
            if (Array.IndexOf(MessageTypes, type) < 0)
                throw new SerializationException($"{typeName} is not part of a message");
            return type;
        }
    }
}
