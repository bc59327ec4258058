/*
 * Common client logic over an ITransfer, which may be TCP or UDP, built on request–reply pairing
 * by message id. Incoming messages enter through Transfer_OnMessage, which answers connection
 * checks and pairing itself, wakes any waiting Send through the private OnNewMessage event, and
 * then raises the public events. Send registers a waiter for the message id before writing, so a
 * reply cannot arrive unseen. File and live streams use the same pattern: SendStream and
 * DownloadStream keep answering each other's messages under one shared id, and each answer carries
 * the offset the receiver has reached.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Connectivity.Model;

namespace Connectivity.General
{
    /// <summary>
    /// Subclasses supply the transport and connection setup; nothing can be sent until PairDetail
    /// is set, either by SendPairMessage or by an incoming Pair message.
    /// </summary>
    public abstract class TransferFuncs : IClient
    {
        /// <summary>
        /// Failure budget for the stream loops; the loops add different weights to it, so the
        /// number of failures allowed varies by case.
        /// </summary>
        protected const int MaxErrorCount = 10;

        public TransferFuncs()
        {
            // Upper bound for an adaptive stream chunk and the size of the send buffer (1 MiB).
            MaxReadSize = 1024 * 1024;
        }

        public virtual bool IsConnected => true;
        protected ITransfer transfer { get; set; }
        public IConnectionDetail ClientDetail { get; set; }
        public IMessageForm PairDetail { get; protected set; }
        protected DateTime LastGetTime { get; set; }
        protected int MaxReadSize { get; set; }

        public event Action<IClient, IMessageForm> OnGetNew;
        public event Action<IClient, IMessageForm> OnRequest;
        public event Action<IClient, IMessageForm> OnPair;
        public event Action<IClient, IMessageForm, double, double, bool> OnTransferUpdate;
        public event Action<IClient> OnDisconnect;
        /// <summary>
        /// Raised for every incoming message other than a connection-check request;
        /// GetResponseMessage subscribes to it to catch replies by id.
        /// </summary>
        protected event Action<IMessageForm> OnNewMessage;



        public abstract Task<bool> Connect(IMessageForm pairMessage);

        protected abstract bool ConnectToServer(IMessageForm pairMessage);

        /// <summary>
        /// PairDetail is set before sending because Send returns null while it is null; a null pair
        /// message counts as paired, with no password switch.
        /// </summary>
        protected virtual bool SendPairMessage(IMessageForm pairMessage)
        {
            PairDetail = pairMessage;
            if (pairMessage == null) return true; // The Other pc has no password
            IMessageForm answer = Send(pairMessage, false, false).Result;
            if (answer?.MessageType == MessageType.Ok)
            {
                // Only after the peer answers Ok does the transport switch to the pair password,
                // so the pair request itself still goes out under the old one.
                transfer.ChangePassword(pairMessage.Read(MessageHeader.Password) as string);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only the four public message events are cleared; OnDisconnect and the private
        /// OnNewMessage keep their handlers.
        /// </summary>
        public virtual bool CloseConnection()
        {
            OnGetNew = null;
            OnRequest = null;
            OnPair = null;
            OnTransferUpdate = null;
            return true;
        }

        /// <summary>
        /// An id of 0 means unset, so a random id is generated and written back into the message so
        /// the peer can echo it in its reply.
        /// </summary>
        protected int GetMessageId(IMessageForm message)
        {
            int id = message.ReadInt(MessageHeader.Id);
            if (id == 0)
            {
                id = Guid.NewGuid().GetHashCode();
                message.Add(MessageHeader.Id, id);
            }
            return id;
        }

        /// <summary>
        /// Returns the first incoming message with the given id, or null after the timeout: 30100
        /// ms for longWait, otherwise ClientDetail.Timeout in milliseconds.
        /// </summary>
        protected async Task<IMessageForm> GetResponseMessage(int id, bool longWait = false)
        {
            IMessageForm message = null;
            SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);

            // The semaphore is taken here, so WaitAsync below blocks until the handler releases it
            // or the wait times out.
            semaphore.Wait();

            Action<IMessageForm> sub = newMessage =>
            {
                if ((int)newMessage.Read(MessageHeader.Id) == id)
                {
                    message = newMessage;
                    semaphore.Release();
                }
            };

            // Everything up to the first await runs synchronously, so the handler is already
            // registered by the time the caller writes its message.
            OnNewMessage += sub;
            await semaphore.WaitAsync(longWait ? 30100 : ClientDetail.Timeout);
            OnNewMessage -= sub;

            return message;
        }

        #region Transfer Callback Functions

        /// <summary>
        /// The order matters: connection checks are answered without reaching any listener, pending
        /// Send calls are woken next, and only then are the public events raised.
        /// </summary>
        protected void Transfer_OnMessage(IMessageForm obj)
        {
            LastGetTime = DateTime.Now;

            if (obj.MessageType == MessageType.CheckConnection && !obj.ReadBool(MessageHeader.Response))
            {
                // The reply reuses the request's id and sets Response, so the peer's waiting Send
                // matches it.
                SendWithoutAnswer(MessageType.CheckConnection, obj.ReadInt(MessageHeader.Id), true);
                return;
            }

            OnNewMessage?.Invoke(obj);
            if (obj.MessageType == MessageType.Pair)
            {
                // PairDetail must be set before SendWithoutAnswer, which sends nothing while it is
                // null, and the Ok is awaited before the password switch so the acknowledgement
                // goes out under the old password.
                PairDetail = obj;
                SendWithoutAnswer(MessageType.Ok, obj.ReadInt(MessageHeader.Id), true).Wait();
                transfer.ChangePassword(obj.Read(MessageHeader.Password) as string);
                OnPair?.Invoke(this, obj);
            }
            else if (obj.MessageType == MessageType.Request)
                OnRequest?.Invoke(this, obj);
            else if (!obj.ReadBool(MessageHeader.Response))
                OnGetNew?.Invoke(this, obj);
        }

        #endregion

        #region Send Messages

        /// <summary>
        /// Returns null when unpaired, when the write fails, or when no reply with the same id
        /// arrives in time.
        /// </summary>
        public async Task<IMessageForm> Send(IMessageForm message, bool isResponse = false, bool longWait = false)
        {
            if (PairDetail == null) return null;

            int id = GetMessageId(message);
            message.Add(MessageHeader.Response, isResponse);

            Task<IMessageForm> response = GetResponseMessage(id, longWait);
            bool res = await transfer.Write(message);
            return res ?
                await response :
                null;
        }

        /// <summary>
        /// A caller id of 0 is replaced by a generated one in Send.
        /// </summary>
        public Task<IMessageForm> Send(byte[] message, int id, bool isResponse)
        {
            IMessageForm messageForm = new MessageForm
            {
                MessageType = MessageType.ByteMessage
            };
            messageForm.Add(MessageHeader.Id, id);
            messageForm.Add(MessageHeader.bytes, message);

            return Send(messageForm, isResponse, false);
        }

        public Task<IMessageForm> Send(string message, int id, bool isResponse)
        {
            IMessageForm messageForm = new MessageForm
            {
                MessageType = MessageType.TextMessage
            };
            messageForm.Add(MessageHeader.Id, id);
            messageForm.Add(MessageHeader.Message, message);

            return Send(messageForm, isResponse, false);
        }

        /// <summary>
        /// The default id of -1 is nonzero, so GetMessageId keeps it; only 0 gets a fresh id. No
        /// reply is awaited, and when unpaired an almost completed task is returned so callers can
        /// still await.
        /// </summary>
        protected Task SendWithoutAnswer(MessageType messageType, int id = -1, bool isResponse = false)
        {
            if (PairDetail == null) return Task.Delay(1);
            IMessageForm message = new MessageForm
            {
                MessageType = messageType
            };
            message.Add(MessageHeader.Id, id);
            message.Add(MessageHeader.Response, isResponse);
            GetMessageId(message);

            return transfer.Write(message);
        }

        /// <summary>
        /// Unlike Send, this writes even when no pairing has happened.
        /// </summary>
        public Task SendCancel(int id, string error = "", string hostName = "", int port = 0)
        {
            IMessageForm message = new MessageForm
            {
                MessageType = MessageType.Cancel
            };
            message.Add(MessageHeader.Id, id);
            message.Add(MessageHeader.Error, error);
            SetHostName(message, hostName, port);

            return transfer.Write(message);
        }

        #endregion

        #region Download Stream
        /// <summary>
        /// Receiving half of SendStream. The first StreamMessage sent here answers the sender's
        /// Request, and each later one both acknowledges the previous chunk and asks for the next
        /// one, all under the request's id. The file is appended to, so a partial file of 4096
        /// bytes makes the sender seek to 4096 and send only the rest.
        /// </summary>
        public async Task<IMessageForm> DownloadStream(IMessageForm message, string path, CancellationTokenSource cancellation)
        {
            int id = message.ReadInt(MessageHeader.Id);
            if (id == 0) return null;
            // Anything other than a Stream request is refused with a Cancel addressed to the
            // requester.
            if (message.MessageType != MessageType.Request || message.Read(MessageHeader.RequestType) as string != "Stream")
            {
                SendCancel(id, "", message.Read(MessageHeader.Ip) as string, message.ReadInt(MessageHeader.Port));
                return null;
            }

            long length = message.ReadLong(MessageHeader.Length);
            // GetFileName strips directories from the name the peer sent, so the file is always
            // created directly inside path, named "file" when no name is given.
            string name = System.IO.Path.Combine(path, System.IO.Path.GetFileName(message.Read(MessageHeader.FileName) as string ?? "file"));
            IMessageForm res = null;
            int errorCount = 0;
            DateTime lastTransferUpdate = DateTime.MinValue;

            using (System.IO.FileStream fs = new System.IO.FileStream(name, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.Read))
            {
                long position = fs.Length;
                fs.Position = position;
                IMessageForm reqform = new MessageForm
                {
                    MessageType = MessageType.StreamMessage
                };
                reqform.Add(MessageHeader.Id, id);
                SetHostName(reqform, message.Read(MessageHeader.Ip) as string, message.ReadInt(MessageHeader.Port));
                // errorCount is never reset, so the budget covers the whole download.
                while (!cancellation.IsCancellationRequested && errorCount < MaxErrorCount)
                {
                    try
                    {
                        // The requested offset is always the current file length, so a dropped or
                        // rejected chunk is simply asked for again.
                        position = fs.Length;
                        reqform.Add(MessageHeader.Offset, position);
                        DateTime dt = DateTime.Now;
                        res = await Send(reqform, true);
                        if (res == null)
                        {
                            // A timed-out reply costs 2, so five timeouts end the download; an
                            // exception costs 1.
                            errorCount += 2;
                            continue;
                        }
                        if (res.MessageType == MessageType.Cancel || res.ReadBool(MessageHeader.Done))
                            return res;
                        if (res.MessageType == MessageType.StreamMessage)
                        {
                            long offset = res.ReadLong(MessageHeader.Offset);
                            // A chunk for a different offset is discarded and the loop asks for
                            // the same offset again; live streams (length -1) skip this check.
                            if (offset != position && length != -1) continue;
                            byte[] bytes = res.Read(MessageHeader.bytes) as byte[];
                            if (bytes?.Length > 0)
                            {
                                fs.Write(bytes, 0, bytes.Length);
                                InvokeTransfer(fs.Position, length, bytes.Length, dt, ref lastTransferUpdate, res, false);
                            }
                        }
                    }
                    catch
                    {
                        errorCount++;
                    }
                }
            }
            if (cancellation.IsCancellationRequested)
            {
                // Tells the sender to stop, since it is otherwise waiting on the next request.
                SendCancel(id, "", message.Read(MessageHeader.Ip) as string, message.ReadInt(MessageHeader.Port));
                return null;
            }
            return errorCount < MaxErrorCount ? res : null;
        }

        /// <summary>
        /// Progress is reported at most once every 2500 ms per transfer, through the caller's
        /// lastUpdate. The speed is taken from the last chunk's round trip: 65536 bytes in 500 ms
        /// gives 1000 / 500 * 65536 = 131072 bytes per second. The percentage stays 0 when the
        /// length is unknown (-1).
        /// </summary>
        protected void InvokeTransfer(long offset, long length, int read, DateTime sendTime, ref DateTime lastUpdate, IMessageForm message, bool isSending)
        {

            if (message == null) return;
            if (DateTime.Now.Subtract(lastUpdate).TotalMilliseconds < 2500) return;

            // The timestamp is updated before the handler task starts, so overlapping calls do not
            // report twice.
            lastUpdate = DateTime.Now;
            // Handlers run on the thread pool so the transfer loop is not held up by slow
            // subscribers.
            Task.Run(() =>
            {
                double percentage = 0;
                if (length > 0)
                    percentage = offset / (double)length * 100;
                var totalMilliseconds = DateTime.Now.Subtract(sendTime).TotalMilliseconds;
                var bytesPerSecond = 1000 / totalMilliseconds * read;
                OnTransferUpdate?.Invoke(this, message, bytesPerSecond, percentage, isSending);
            });
        }

        #endregion

        #region Send Stream

        protected IMessageForm CreateForm(System.IO.Stream message, int id, bool isResponse, string hostName = "", int port = 0)
        {
            IMessageForm messageForm = new MessageForm
            {
                MessageType = MessageType.StreamMessage
            };
            // A stream that cannot seek has no known length, so it is marked -1 and "Live".
            messageForm.Add(MessageHeader.Length, message.CanSeek ? message.Length : -1);
            messageForm.Add(MessageHeader.TransferType, message.CanSeek ? "File" : "Live");
            messageForm.Add(MessageHeader.Id, id);
            messageForm.Add(MessageHeader.Response, isResponse);
            SetHostName(messageForm, hostName, port);

            return messageForm;
        }

        /// <summary>
        /// A short read is copied into an array of exact length so the payload carries only len
        /// bytes.
        /// </summary>
        protected void AddByte(byte[] bytes, int len, IMessageForm messageForm)
        {
            byte[] data;
            if (len == bytes.Length)
                data = bytes;
            else
            {
                data = new byte[len];
                Array.Copy(bytes, 0, data, 0, len);
            }
            messageForm.Add(MessageHeader.bytes, data);
        }

        /// <summary>
        /// The form is cleared first so no data, offset or length travels with the end marker; the
        /// Cancel flag tells the receiver whether the transfer finished normally. No reply is
        /// awaited.
        /// </summary>
        protected async Task<bool> SendDone(IMessageForm messageForm, int id, bool isResponse, bool isCancel, string hostName = "", int port = 0)
        {
            messageForm.Clear();
            messageForm.Add(MessageHeader.Id, id);
            messageForm.Add(MessageHeader.Done, true);
            messageForm.Add(MessageHeader.Response, isResponse);
            messageForm.Add(MessageHeader.Cancel, isCancel);
            SetHostName(messageForm, hostName, port);

            return await transfer.Write(messageForm);
        }

        /// <summary>
        /// The peer answers a Stream request with a StreamMessage that carries its resume offset;
        /// any other answer, such as Cancel, or null, is returned without sending data.
        /// </summary>
        public async Task<IMessageForm> SendStream(System.IO.Stream message, string name, int id, bool isResponse, CancellationTokenSource cancellation, string hostName = "", int port = 0, bool isLive = false)
        {
            IMessageForm reqForm = new MessageForm
            {
                MessageType = MessageType.Request
            };
            reqForm.Add(MessageHeader.Id, id);
            reqForm.Add(MessageHeader.RequestType, "Stream");
            reqForm.Add(MessageHeader.FileName, name);
            // Live or non-seekable sources announce length -1, which makes the receiver skip its
            // offset check.
            reqForm.Add(MessageHeader.Length, message.CanSeek && !isLive ? message.Length : -1L);
            reqForm.Add(MessageHeader.TransferType, message.CanSeek ? "File" : "Live");
            SetHostName(reqForm, hostName, port);
            IMessageForm response = await Send(reqForm, isResponse);

            if (response?.MessageType == MessageType.StreamMessage)
            {
                if (message.CanSeek && !isLive)
                {
                    long position = response.ReadLong(MessageHeader.Offset);
                    if (position > 0)
                        message.Position = position;
                }
                return await SendData(message, id, cancellation, hostName, port, isLive);
            }

            return response;
        }

        /// <summary>
        /// Sending half of the transfer: each chunk is written as a reply under the shared id, and
        /// the receiver's next request serves as the acknowledgement. The chunk size starts at 5
        /// KiB and adapts with CalReadLen; live streams get a budget of 30 instead of
        /// MaxErrorCount.
        /// </summary>
        protected async Task<IMessageForm> SendData(System.IO.Stream message, int id, CancellationTokenSource cancellation, string hostName = "", int port = 0, bool isLive = false)
        {
            int errorCount = 0;
            long streamLength = message.CanSeek ? message.Length : -1;
            IMessageForm messageForm = CreateForm(message, id, true, hostName, port);
            int len = 0;
            int minRead = 1024 * 5;
            int read = minRead;
            byte[] bytes = new byte[MaxReadSize];
            DateTime lastTransferUpdate = DateTime.MinValue;
            int maxErr = isLive ? 30 : MaxErrorCount;

            while (message.CanRead && !cancellation.IsCancellationRequested && errorCount < maxErr)
            {
                try
                {
                    // The offset is sent only for seekable files, letting the receiver check that
                    // the chunk continues its file.
                    if (!isLive && message.CanSeek)
                        messageForm.Add(MessageHeader.Offset, message.Position);
                    len = await message.ReadAsync(bytes, 0, read);
                    if (len == 0)
                    {
                        // For a file, a read of 0 bytes is the end; a live source is polled again
                        // after 450 ms, at a cost of 1, so about 30 empty polls (around 13.5 s)
                        // end it.
                        if (!isLive) break;
                        errorCount++;
                        await Task.Delay(450);
                        continue;
                    }
                    AddByte(bytes, len, messageForm);
                    DateTime dt = DateTime.Now;
                    IMessageForm res = await Send(messageForm, true);
                    // When there is no reply, passing 1 as the previous size pulls the next chunk
                    // back down to minRead.
                    read = CalReadLen(dt, res == null ? 1 : read, minRead, MaxReadSize);
                    if (isLive || !message.CanSeek)
                    {
                        // Data that cannot be rewound is lost on failure, so a missing reply costs
                        // 15: two failures end a live stream (30), and one ends a non-seekable
                        // file (limit 10).
                        if (res == null)
                            errorCount += 15;
                        else if (res.MessageType == MessageType.Cancel)
                            return res;
                        else
                            errorCount = 0;
                    }
                    else
                    {
                        if (res == null)
                        {
                            // A seekable file rewinds and resends the same chunk; at 6 per
                            // failure, a second failure in a row (12) ends the transfer.
                            errorCount += 6;
                            message.Position -= len;
                        }
                        else
                        {
                            errorCount = 0;
                            if (res.MessageType == MessageType.Cancel)
                                return res;
                            // The receiver's next request carries its file length, and seeking
                            // there makes the sender follow what was actually written, including
                            // chunks it discarded.
                            long sendOffset = res.ReadLong(MessageHeader.Offset);
                            if (message.Position != sendOffset)
                                message.Position = sendOffset;
                        }
                    }
                    InvokeTransfer(message.CanSeek ? message.Position : 0, streamLength, len, dt, ref lastTransferUpdate, res, true);
                }
                catch
                {
                    errorCount++;
                }
            }
            // The end marker is flagged as a cancel when the user cancelled or the error budget
            // ran out. The returned value is this local form, not a peer reply.
            await SendDone(messageForm, id, true, cancellation.IsCancellationRequested || errorCount >= maxErr, hostName, port);

            return messageForm;
        }

        /// <summary>
        /// Scales the chunk so a round trip takes about 900 ms, growing at most twofold per step,
        /// within minRead and maxRead. For example, 5120 bytes in 300 ms gives a factor of 3,
        /// capped at 2, so 10240; 2000 ms gives 0.45, which is 2304, raised to 5120. UDP always
        /// uses minRead.
        /// </summary>
        protected int CalReadLen(DateTime dt, int read, int minRead, int maxRead)
        {
            if (transfer is UdpNetworkTransfer) return minRead;
            var totalMilliseconds = DateTime.Now.Subtract(dt).TotalMilliseconds;
            double factor = 900 / totalMilliseconds;
            if (factor > 2) factor = 2;
            var value = factor * read;
            if (value > maxRead) value = maxRead;
            return value < minRead ? minRead : (int)value;
        }

        #endregion

        protected void InvokeOnDisconnect()
        {
            OnDisconnect?.Invoke(this);
        }

        #region Addresses

        /// <summary>
        /// Addresses are added only on transports other than TCP, where they pick the datagram's
        /// destination; an empty host or a non-positive port is left out.
        /// </summary>
        private void SetHostName(IMessageForm messageForm, string hostName, int port)
        {
            if (transfer is TcpNetworkTransfer) return;
            if (!string.IsNullOrEmpty(hostName))
                messageForm.Add(MessageHeader.Ip, hostName);
            if (port > 0)
                messageForm.Add(MessageHeader.Port, port);
        }

        /// <summary>
        /// For UDP the sender's address comes from the Ip and Port stamped on the received message;
        /// for TCP it comes from ClientDetail, whose HostName must be an IP literal because
        /// IPAddress.Parse throws otherwise. In other cases it returns null.
        /// </summary>
        public System.Net.IPEndPoint ReadClientSocket(IMessageForm message)
        {
            if (transfer is UdpNetworkTransfer
                && message.Read(MessageHeader.Ip) is string ip
                && message.Read(MessageHeader.Port) is int port)
            {
                return new System.Net.IPEndPoint(System.Net.IPAddress.Parse(ip), port);
            }
            else if (transfer is TcpNetworkTransfer)
                return new System.Net.IPEndPoint(System.Net.IPAddress.Parse(ClientDetail.HostName), ClientDetail.Port);
            return null;
        }
        #endregion
    }

}
