/*
 * Messages are dictionaries keyed by MessageHeader. Id pairs a request with its reply, Response
 * marks replies, and MessageType decides how the receiver dispatches a message. The typed reads
 * serve headers such as Offset and Length, which the stream code reads as long, and Done and
 * Response, which it reads as bool.
 */
using System;
using System.Collections.Generic;

namespace Connectivity
{
    public interface IMessageForm
    {
        MessageType MessageType { get; set; }
        Dictionary<MessageHeader, object> Messages { get; }
        DateTime DateTime { get; set; }

        void Clear();
        void Add(MessageHeader header, object data);
        void Remove(MessageHeader header);
        object Read(MessageHeader header);
        int ReadInt(MessageHeader header);
        long ReadLong(MessageHeader header);
        bool ReadBool(MessageHeader header);
    }

    public enum MessageHeader
    {
        Text,
        bytes,
        TransferType,
        Length,
        FileName,
        Accept,
        Offset,
        Id,
        DataType,
        ConnectionPassword,
        Error,
        Message,
        RequestType,
        Password,
        Response,
        Done,
        Cancel,
        Name,
        Ip,
        Port
    }

    public enum MessageType
    {
        Unknown,
        Pair,
        Request,
        ByteMessage,
        TextMessage,
        Cancel,
        Ok,
        Error,
        ErrorFile,
        NotFound,
        StreamMessage,
        CheckConnection
    }
}
