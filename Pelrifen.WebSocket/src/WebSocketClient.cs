/*
 * Implements WebSocket framing over an established TCP stream for either end, chosen by
 * isClientSide: the client masks what it sends and accepts only unmasked frames, and the server
 * does the reverse. Listen starts a chain of BeginRead callbacks: two header bytes, an optional 2-
 * or 8-byte length, an optional 4-byte masking key, validation in CheckHeaders, then the payload,
 * and then the next header. A Message object gathers data fragments until the final one, while
 * control frames are handled in between. Frames are written under senderLock. Dispose sends a
 * Close frame, waits briefly for the peer's Close, then shuts the socket.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Pelrifen.WebSocket
{
    public sealed class WebSocketClient : ISocketClient, IDisposable
    {
        #region OpCode

        /// <summary>
        /// Values 0 to 15 cover the whole 4-bit opcode field, so casting the masked header nibble
        /// always gives a named member.
        /// </summary>
        private enum OpCode : byte
        {
            Continuation = 0x0,
            Text,
            Binary,
            Reserved3,
            Reserved4,
            Reserved5,
            Reserved6,
            Reserved7,
            Close,
            Ping,
            Pong,
            Reserved11,
            Reserved12,
            Reserved13,
            Reserved14,
            Reserved15,
        }

        /// <summary>
        /// Accepts Continuation, Text, Binary, Close, Ping and Pong; reserved codes 3–7 and 11–15
        /// fail CheckHeaders.
        /// </summary>
        private static bool IsSupportedOpCode(OpCode opCode)
        {
            return (opCode >= OpCode.Continuation && opCode <= OpCode.Binary) ||
                (opCode >= OpCode.Close && opCode <= OpCode.Pong);
        }

        private static bool IsControlOpCode(OpCode opCode)
        {
            return opCode >= OpCode.Close && opCode <= OpCode.Pong;
        }

        #endregion

        #region Message Types

        /// <summary>
        /// One frame's header: filled by the parse steps for incoming frames and built by the send
        /// methods for outgoing ones.
        /// </summary>
        private class MessageInfo
        {
            public bool IsFinal;
            public bool HasReservedFlag;
            public bool IsMasked;
            public OpCode OpCode;
            public UInt64 PayloadLength;
            public byte[] MaskingKey;
        }

        /// <summary>
        /// State of one incoming data message across its frames. Header is replaced for every
        /// frame, including control frames that arrive between fragments.
        /// </summary>
        private sealed class Message
        {
            public MessageInfo Header;
            public int MessageLength;
            public List<byte[]> Fragments = new List<byte[]>();
            public bool IsFragmented;
            /// <summary>
            /// Opcode of the first fragment, since later fragments carry Continuation.
            /// </summary>
            public OpCode MessageOpCode;
        }

        #endregion

        private readonly int maxMessageLength;
        private readonly int maxMessageFragments;
        private readonly bool isClientSide;

        #region IO

        private bool isListening;
        /// <summary>
        /// Set on a received Close; any frame reaching HandleIncomingMessage afterwards is ignored.
        /// </summary>
        private bool isCloseReceived;

        private TcpClient tcpClient;
        private Stream stream;
        private readonly EndPoint remoteEndPoint;

        private RandomNumberGenerator rng;

        private bool isDisposeClosing;

        #endregion

        #region Events

        public event SocketClientEventHandler Disconnecting;
        public event SocketClientEventHandler Disconnected;
        public event TextMessageEventHandler TextMessageReceived = (c, e) => { };
        public event BinaryMessageEventHandler BinaryMessageReceived = (c, e) => { };

        #endregion

        #region Incoming Messages

        /// <summary>
        /// Guards isListening and isCloseReceived, and serializes BeginRead, EndRead and the stream
        /// shutdown in Dispose.
        /// </summary>
        private readonly object receiverLock = new object();

        private readonly ManualResetEvent closeReceived = new ManualResetEvent(false);

        #endregion

        #region Outgoing Messages

        private readonly object senderLock = new object();

        private bool canSend = true;

        #endregion

        /// <summary>
        /// Reused for every header read; 8 bytes fits the longest part, the 64-bit length. Reads
        /// are strictly sequential, so one buffer is enough.
        /// </summary>
        private readonly byte[] HeaderBuffer = new byte[8];
        private readonly byte[] EmptyBuffer = new byte[0];

        internal WebSocketClient(TcpClient tcpClient, bool isClientSide, int maxMessageLength, int maxMessageFragments)
        {
            if (tcpClient == null) {
                throw new ArgumentNullException("tcpClient");
            }

            this.tcpClient = tcpClient;
            this.isClientSide = isClientSide;
            this.maxMessageLength = maxMessageLength;
            this.maxMessageFragments = maxMessageFragments;
            this.stream = tcpClient.GetStream();
            this.remoteEndPoint = tcpClient.Client.RemoteEndPoint;
            this.rng = RandomNumberGenerator.Create();
        }

        #region Client API

        public static WebSocketClient Connect(IPEndPoint endPoint, string requestUri, string host,
            int timeout = -1, int maxMessageLength = 134217728, int maxMessageFragments = 1024)
        {
            return Connect(endPoint, requestUri, host, CancellationToken.None, timeout, maxMessageLength, maxMessageFragments);
        }

        /// <summary>
        /// Returns null when the TCP connect times out, is refused or is cancelled, or when the
        /// handshake fails; timeout -1 waits without limit. The result is client-side, and Listen
        /// must be called on it to start receiving.
        /// </summary>
        public static WebSocketClient Connect(IPEndPoint endPoint, string requestUri, string host, CancellationToken ct,
            int timeout = -1, int maxMessageLength = 134217728, int maxMessageFragments = 1024)
        {
            TcpClient tcpClient = new TcpClient(endPoint.AddressFamily);

            try {
                if (!tcpClient.ConnectAsync(endPoint.Address, endPoint.Port).Wait(timeout, ct)) {
                    tcpClient.Close();
                    return null;
                }
            } catch (Exception ex) when (ex is SocketException || ex is AggregateException { InnerException: SocketException } || ex is OperationCanceledException || ex is ObjectDisposedException) {
                return null;
            }

            // The handshake runs on the raw stream before any framing; if it fails, the socket is
            // shut down before returning.
            if (!WebSocketHandshake.PerformClientHandshake(tcpClient.GetStream(), requestUri, host)) {
                tcpClient.Shutdown();
                return null;
            }

            return new WebSocketClient(tcpClient, true, maxMessageLength, maxMessageFragments);
        }

        #endregion

        #region COMMON API

        /// <summary>
        /// May be called only once; a second call throws. Starts the read chain and returns without
        /// waiting for data.
        /// </summary>
        public void Listen()
        {
            lock (receiverLock) {
                if (isListening) {
                    throw new InvalidOperationException();
                }
                isListening = true;
            }

            ReadBytes(HeaderBuffer, 2, (buf) => ParseHeaderStart(buf, new Message()));
        }

        #endregion

        #region Reading

        /// <summary>
        /// Byte 0 holds FIN in bit 7, reserved bits 4–6 and the opcode in the low nibble; byte 1
        /// holds MASK in bit 7 and a 7-bit length. For example, 0x81 0x05 is a final, unmasked
        /// 5-byte Text frame.
        /// </summary>
        private void ParseHeaderStart(byte[] buffer, Message msg)
        {
            var h = msg.Header = new MessageInfo();

            h.IsFinal = (buffer[0] & (1 << 7)) > 0;
            h.HasReservedFlag = (buffer[0] & (7 << 4)) > 0;
            h.OpCode = (OpCode) (buffer[0] & 15);

            h.IsMasked = (buffer[1] & (1 << 7)) > 0;
            h.PayloadLength = (byte) (buffer[1] & 127);
            
            // 126 and 127 mark a 16-bit or 64-bit extended length. The marker stays in
            // PayloadLength so ParseHeaderPayloadLength knows which width it received.
            if (h.PayloadLength == 126) {
                ReadBytes(buffer, 2, (buf) => ParseHeaderPayloadLength(buf, msg));
                return;
            }

            if (h.PayloadLength == 127) {
                ReadBytes(buffer, 8, (buf) => ParseHeaderPayloadLength(buf, msg));
                return;
            }

            if (h.IsMasked) {
                ReadBytes(buffer, 4, (buf) => ParseHeaderMaskingKey(buf, msg));
                return;
            }

            CheckHeaders(msg);
        }

        /// <summary>
        /// Reads the extended length big-endian: 0x01 0x2C after a 126 marker gives 300. The
        /// masking key, if present, follows it.
        /// </summary>
        private void ParseHeaderPayloadLength(byte[] buffer, Message msg)
        {
            var h = msg.Header;

            if (h.PayloadLength == 126) {
                h.PayloadLength = ((UInt64)buffer[0] << 8) | buffer[1];
            } else if (h.PayloadLength == 127) {
                h.PayloadLength = 0;
                for (int i = 0; i < 8; ++i) {
                    h.PayloadLength = (h.PayloadLength << 8) | buffer[i];
                }
            }
                
            if (h.IsMasked) {
                ReadBytes(buffer, 4, (buf) => ParseHeaderMaskingKey(buf, msg));
                return;
            }

            CheckHeaders(msg);
        }

        private void ParseHeaderMaskingKey(byte[] buffer, Message msg)
        {
            var h = msg.Header;

            h.MaskingKey = new byte[4];

            for (int i = 0; i < 4; ++i) {
                h.MaskingKey[i] = buffer[i];
            }

            CheckHeaders(msg);
        }

        /// <summary>
        /// Any violation disposes the connection and schedules no further read, which ends the
        /// receive chain.
        /// </summary>
        private void CheckHeaders(Message msg)
        {
            var h = msg.Header;
            var isCntrl = IsControlOpCode(h.OpCode);
            // The separate single-frame length check runs first, so by the time the sum is
            // computed both terms are already within the limit. The fragment check refuses any
            // frame once maxMessageFragments are held: with 1024, a 1025th fragment fails.
            if (
                // reserved bits must be 0
                h.HasReservedFlag ||
                // client must mask, server must not
                (h.IsMasked == isClientSide) ||
                // only support certain opcodes
                !IsSupportedOpCode(h.OpCode) ||
                // client-imposed limit on message length
                (h.PayloadLength > (UInt64)maxMessageLength) ||
                ((UInt64)((long)h.PayloadLength + msg.MessageLength) > (UInt64)maxMessageLength) ||
                // avoid attacks with lots of tiny frames
                (msg.Fragments.Count >= maxMessageFragments) ||
                // data frames must continue an open fragment sequence, control frames must not be fragmented
                (!isCntrl && (msg.IsFragmented ? (h.OpCode != OpCode.Continuation) : (h.OpCode == OpCode.Continuation))) ||
                (isCntrl && !h.IsFinal)
            ) {
                // fail
                Dispose();
                return;
            }

            // NOTE: `PayloadLength` could be Int64/UInt64, but we can't create arrays larger than 
            // `int.MaxValue` anyway, and a larger `maxMessageFragments` value paired with a 
            // lot of large messages could allocate a lot of memory, leading to OOM

            // save message type with the first fragment
            if (!msg.IsFragmented) {
                msg.MessageOpCode = h.OpCode;
            }

            // Zero-length frames skip the read, because a read that completes with 0 bytes is what
            // OnBytesRead treats as end of stream.
            if (h.PayloadLength == 0) {
                ReadPayload(EmptyBuffer, msg);
                return;
            }

            var buffer = new byte[h.PayloadLength];
            ReadBytes(buffer, buffer.Length, (buf) => ReadPayload(buf, msg));
        }
        
        /// <summary>
        /// Unmasks in place, then dispatches. The next header read is scheduled only after the
        /// dispatch, so event handlers run on the read completion thread and hold up receiving
        /// until they return.
        /// </summary>
        private void ReadPayload(byte[] buffer, Message msg)
        {
            var h = msg.Header;

            if (h.IsMasked) {
                Mask(buffer, h.MaskingKey);
            }

            // Control frames bypass msg's fragment list, so a Ping between fragments leaves the
            // partial message intact.
            if (IsControlOpCode(h.OpCode)) {
                // control frames cannot be fragmented
                if (!HandleIncomingMessage(buffer, h.OpCode)) {
                    Dispose();
                    return;
                }
            } else {
                msg.Fragments.Add(buffer);
                msg.MessageLength += buffer.Length;

                if (!h.IsFinal) {
                    msg.IsFragmented = true;
                } else {
                    // Fragments of 3, 5 and 2 bytes give MessageLength 10: the first array is
                    // resized to 10 and the others are copied in at offsets 3 and 8. A single
                    // fragment is delivered without copying.
                    var buffers = msg.Fragments;
                    var mergedBuf = buffers[0];
                    buffers[0] = null;

                    // merge all fragments into first one
                    if (buffers.Count > 1) {
                        var newBufferOffset = mergedBuf.Length;
                        Array.Resize(ref mergedBuf, msg.MessageLength);
                        for (int i = 1; i < buffers.Count; ++i) {
                            Array.Copy(buffers[i], 0, mergedBuf, newBufferOffset, buffers[i].Length);
                            newBufferOffset += buffers[i].Length;
                            buffers[i] = null;
                        }
                    }

                    buffers.Clear();

                    if (!HandleIncomingMessage(mergedBuf, msg.MessageOpCode)) {
                        Dispose();
                        return;
                    }

                    // A fresh Message resets the fragment state for the next message.
                    msg = new Message();
                }
            }

            ReadBytes(HeaderBuffer, 2, (buf) => ParseHeaderStart(buf, msg));
        }

        /// <summary>
        /// Returns false when the connection should be dropped: after a Close, or when text
        /// decoding throws.
        /// </summary>
        private bool HandleIncomingMessage(byte[] message, OpCode opCode)
        {
            lock (receiverLock) {
                if (isCloseReceived) {
                    return true;
                }
            }

            switch (opCode) {
                case OpCode.Text:
                    string decoded;
                    try {
                        decoded = Encoding.UTF8.GetString(message);
                    } catch {
                        return false;
                    }
                    TextMessageReceived(this, new TextMessageEventArgs(this, decoded));
                    return true;
                case OpCode.Binary:
                    BinaryMessageReceived(this, new BinaryMessageEventArgs(this, message));
                    return true;
                // closeReceived is set before Dispose so the Close reply goes out without the
                // one-second wait. The false return makes ReadPayload call Dispose again, which
                // returns at its guard.
                case OpCode.Close:
                    closeReceived.Set();
                    lock (receiverLock) {
                        isCloseReceived = true;
                    }
                    Dispose();
                    return false;
                case OpCode.Ping:
                    SendPong(message);
                    return true;
                case OpCode.Pong:
                    return true;
            }

            // Reached only for opcodes that CheckHeaders already refuses: reserved codes, and
            // Continuation as a message's first opcode.
            throw new InvalidOperationException();
        }

        /// <summary>
        /// The tuple state carries the buffer, offset, remaining count and the continuation to run
        /// once all the bytes are in.
        /// </summary>
        private void ReadBytes(byte[] buffer, int bytesToRead, Action<byte[]> callback)
        {
            try {
                lock (receiverLock) {
                    stream.BeginRead(buffer, 0, bytesToRead, OnBytesRead, Tuple.Create(buffer, 0, bytesToRead, callback));
                }
            } catch {
                Dispose();
            }
        }

        /// <summary>
        /// Either calls the continuation or reads the rest: needing 8 bytes and getting 3 issues a
        /// new read at offset 3 for 5 bytes. Zero bytes or an exception disposes the connection.
        /// </summary>
        private void OnBytesRead(IAsyncResult ar)
        {
            var t = (Tuple<byte[], int, int, Action<byte[]>>) ar.AsyncState;
            var buf = t.Item1;
            var offset = t.Item2;
            var remaining = t.Item3;
            int bytesRead;

            try {
                lock (receiverLock) {
                    bytesRead = stream.EndRead(ar);
                }
            } catch {
                bytesRead = 0;
            }

            if (bytesRead == 0) {
                Dispose();
                return;
            }

            offset += bytesRead;
            remaining -= bytesRead;

            if (remaining == 0) {
                // Runs outside receiverLock, so long event handlers do not hold the lock Dispose
                // needs for shutdown.
                t.Item4(buf);
                return;
            }
                
            try {
                lock (receiverLock) {
                    stream.BeginRead(buf, offset, remaining,
                        OnBytesRead, Tuple.Create(buf, offset, remaining, t.Item4));
                }
            } catch {
                Dispose();
            }
        }

        #endregion

        #region Writing

        public void SendMessage(string data)
        {
            SendMessage(data, 0);
        }

        /// <summary>
        /// A fragmentSize of 0 sends one frame; otherwise the UTF-8 bytes are split into frames of
        /// that size.
        /// </summary>
        public void SendMessage(string data, long fragmentSize)
        {
            if (data == null) {
                throw new ArgumentNullException("data");
            }

            var buf = Encoding.UTF8.GetBytes(data);
            SendFragmentedMessage(OpCode.Text, buf, fragmentSize, false);
        }

        public void SendMessage(byte[] data)
        {
            SendMessage(data, 0);
        }

        /// <summary>
        /// With canModifyData true on the client side, a single-frame send masks the caller's array
        /// in place instead of copying it, so its contents change.
        /// </summary>
        public void SendMessage(byte[] data, long fragmentSize = 0, bool canModifyData = false)
        {
            if (data == null) {
                throw new ArgumentNullException("data");
            }

            SendFragmentedMessage(OpCode.Binary, data, fragmentSize, canModifyData);
        }

        public void SendPing()
        {
            var msg = Mask(new MessageInfo() { IsFinal = true, OpCode = OpCode.Ping });
            SendMessage(msg, null);
        }

        /// <summary>
        /// The received Ping payload is masked in place and echoed as the Pong payload.
        /// </summary>
        private void SendPong(byte[] data)
        {
            var msg = Mask(new MessageInfo() { IsFinal = true, OpCode = OpCode.Pong });
            if (msg.IsMasked) {
                Mask(data, msg.MaskingKey);
            }
            SendMessage(msg, data);
        }

        /// <summary>
        /// Example: 10 bytes with fragmentSize 4 go out as 4 bytes under Text or Binary, then 4 as
        /// Continuation, then 2 as the final Continuation. All frames share the key chosen once
        /// here, and each fragment is a copy.
        /// </summary>
        private void SendFragmentedMessage(OpCode opCode, byte[] message, long fragmentSize, bool canModifyData)
        {
            var info = Mask(new MessageInfo() { OpCode = opCode });

            if (fragmentSize == 0 || fragmentSize >= message.Length) {
                byte[] buffer;
                if (canModifyData) {
                    buffer = message;
                } else {
                    buffer = new byte[message.LongLength];
                    Array.Copy(message, buffer, message.Length);
                }

                info.IsFinal = true;

                if (info.IsMasked) {
                    Mask(buffer, info.MaskingKey);
                }

                SendMessage(info, buffer);
            } else {
                // separate into fragments

                var remaining = fragmentSize;
                var i = 0L;
                while (!info.IsFinal) {
                    // The last fragment is shortened to the bytes left and marked final, which
                    // ends the loop.
                    if (((i + remaining) >= message.Length)) {
                        remaining = message.Length - i;
                        info.IsFinal = true;
                    }

                    var buffer = new byte[remaining];
                    Array.Copy(message, i, buffer, 0, remaining);

                    if (info.IsMasked) {
                        Mask(buffer, info.MaskingKey);
                    }

                    SendMessage(info, buffer);

                    info.OpCode = OpCode.Continuation;
                    i += remaining;
                }
            }
        }

        /// <summary>
        /// Holds senderLock for the whole frame so concurrent sends do not interleave their headers
        /// and payloads. Throws InvalidOperationException once canSend is cleared; a write failure
        /// disposes the connection instead of throwing.
        /// </summary>
        private void SendMessage(MessageInfo info, byte[] message)
        {
            info.PayloadLength = (UInt64)(message == null ? 0 : message.Length);
            var payloadLength = (int)info.PayloadLength;

            lock (senderLock) {
                if (!canSend) {
                    throw new InvalidOperationException();
                }

                try {
                    stream.WriteByte((byte)((info.IsFinal ? 1 << 7 : 0) | (byte) info.OpCode));

                    var len = (byte) (info.IsMasked ? 1 << 7 : 0);

                    // Lengths under 126 fit the 7-bit field, those under 65536 use marker 126 plus
                    // 16 bits, and larger ones use 127 plus 64 bits. BitConverter gives host byte
                    // order, so the bytes are reversed on little-endian: 300 is sent as 0x7E 0x01
                    // 0x2C.
                    if (payloadLength < 126) {
                        stream.WriteByte((byte)(len | payloadLength));
                    } else if (payloadLength < (1 << 16)) {
                        stream.WriteByte((byte)(len | 126));
                        var pl16 = BitConverter.GetBytes((UInt16) payloadLength);
                        if (BitConverter.IsLittleEndian) {
                            Array.Reverse(pl16);
                        }
                        stream.Write(pl16, 0, 2);
                    } else {
                        stream.WriteByte((byte)(len | 127));
                        var pl64 = BitConverter.GetBytes((UInt64)payloadLength);
                        if (BitConverter.IsLittleEndian) {
                            Array.Reverse(pl64);
                        }
                        stream.Write(pl64, 0, 8);
                    }

                    if (info.IsMasked) {
                        stream.Write(info.MaskingKey, 0, 4);
                    }

                    if (message != null) {
                        stream.Write(message, 0, payloadLength);
                    }

                    stream.Flush();
                } catch {
                    Dispose();
                }
            }
        }

        /// <summary>
        /// Server-side frames stay unmasked; on the client side each call draws a fresh 4-byte key.
        /// The lock is needed because all sending threads share the generator.
        /// </summary>
        private MessageInfo Mask(MessageInfo info)
        {
            if (!isClientSide) {
                return info;
            }

            info.IsMasked = true;
            info.MaskingKey = new byte[4];
            
            lock (rng) {
                rng.GetBytes(info.MaskingKey);
            }

            return info;
        }

        /// <summary>
        /// XOR with the key repeating every 4 bytes. Applying it twice restores the data, so the
        /// same routine both masks and unmasks.
        /// </summary>
        private static void Mask(byte[] buf, byte[] key)
        {
            for (int i = 0; i < buf.Length; ++i) {
                buf[i] = (byte) (buf[i] ^ key[i % 4]);
            }
        }

        #endregion

        #region Dispose

        /// <summary>
        /// Once canSend is false, calls return immediately. Disconnecting is raised before the
        /// Close frame, while handlers can still send.
        /// </summary>
        public void Dispose()
        {
            lock (senderLock) {
                if (!canSend || isDisposeClosing) {
                    return;
                }

                isDisposeClosing = true;
            }

            Disconnecting?.Invoke(this, new SocketClientEventArgs(this));

            lock (senderLock) {
                var closeMsg = Mask(new MessageInfo() { IsFinal = true, OpCode = WebSocketClient.OpCode.Close });

                try {
                    SendMessage(closeMsg, null);
                } catch { }

                canSend = false;
                isDisposeClosing = false;
            }

            // Waits at most one second for the peer's Close, returning early if it has already
            // arrived.
            closeReceived.WaitOne(1000);

            // Shutdown runs under receiverLock so it does not overlap a BeginRead or EndRead call.
            lock (receiverLock) {
                try { tcpClient.Shutdown(); } catch { }
                try { stream.Dispose(); } catch { }
            }

            Disconnected?.Invoke(this, new SocketClientEventArgs(this));

            // dispose ONLY after all other actions are done
            lock (rng) {
                if (rng != null) {
                    rng.Dispose();
                    rng = null;
                }
            }
        }

        #endregion

        public EndPoint RemoteEndPoint
        {
            get { return remoteEndPoint; }
        }
    }
}
