using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;
using Melbedor.Shared.Auth;

namespace Melbedor.Client.Net
{
    /// <summary>
    /// Two threads meet here. LiteNetLib's own thread raises every listener event, while `Poll`,
    /// `Send*`, `Flush` and `Disconnect` run on the caller's thread. `_incoming` and `_free` are
    /// touched only under `_incomingLock`, and the counters only through `Interlocked`.
    /// </summary>
    public sealed class LiteNetLibTransport:IGameTransport,IDisposable
    {
        /// <summary>
        /// Must match the server's `ConnectionKey`. Guards against pointing a client at the wrong port.
        /// </summary>
        const string ConnectionKey="melbedor/1";

        /// <summary>
        /// Sized for the largest datagram the game sends, with headroom. An oversized packet is
        /// DROPPED on the floor, so it must be impossible, not unlikely.
        /// </summary>
        const int MaxPacketSize=1200;

        /// <summary>
        /// Size of the receive buffers and the crypto scratch buffers.
        /// </summary>
        const int BufferSize=1224;

        /// <summary>
        /// How long `Flush` waits at most for the server to acknowledge what was sent reliably.
        /// </summary>
        const int FlushTimeoutMs=500;

        /// <summary>
        /// Reliable datagrams sent and not yet acknowledged by the server; the delivery event
        /// counts them down. Only `Flush` reads it.
        /// </summary>
        private int _unacknowledged;

        /// <summary>
        /// The `userData` of a reliable send: LiteNetLib raises the delivery event only with one.
        /// </summary>
        private static readonly object Acknowledged=new object();

        private readonly NetManager _manager;

        /// <summary>
        /// Enqueued on the network thread, drained on the main thread in `Poll`.
        /// </summary>
        private readonly System.Collections.Generic.Queue<Packet> _incoming=
            new System.Collections.Generic.Queue<Packet>();

        /// <summary>
        /// The listener's callbacks run on the network thread (`UnsyncedEvents`).
        /// </summary>
        private readonly EventBasedNetListener _listener=new EventBasedNetListener();

        /// <summary>
        /// Buffers are handed off rather than copied. The network thread lends one and the main
        /// thread returns it once drained, so steady state allocates nothing.
        /// </summary>
        private readonly System.Collections.Generic.Stack<byte[]> _free=
            new System.Collections.Generic.Stack<byte[]>();

        private readonly object _incomingLock=new object();

        private NetPeer _peer;

        private PacketCrypto _crypto;

        // Scratch for the crypto path.
        private readonly byte[] _sealBuffer=new byte[BufferSize];
        private readonly byte[] _openBuffer=new byte[BufferSize];

        /// <summary>
        /// Datagrams refused by `PacketCrypto.Open`.
        /// </summary>
        public int RejectedPackets{get;private set;}

        long _bytesReceived;
        long _bytesSent;

        public LiteNetLibTransport()
        {
            // `UpdateTime` and `DisconnectTimeout` are milliseconds, so the library itself gives
            // up only after 60 s of silence. `SecondsSilent` lets the caller act earlier.
            _manager=new NetManager(_listener)
            {
                // The manager runs on its own network thread and drains its own events there.
                UnsyncedEvents=true,
                // Acknowledgements count down `_unacknowledged` there too.
                UnsyncedDeliveryEvent=true,
                // The packet buffer is copied out in the callback and recycled there.
                AutoRecycle=false,
                UpdateTime=1,
                DisconnectTimeout=60000,
            };

            _listener.PeerConnectedEvent+=peer=>
            {
                _peer=peer;
                Debug.Log("[Melbedor] Đã nối tới game server "+peer);
            };

            _listener.PeerDisconnectedEvent+=(peer,info)=>
            {
                _peer=null;
                // Acknowledgements for a dead link never arrive, so the count resets here;
                // otherwise `Flush` would wait out its full timeout.
                Interlocked.Exchange(ref _unacknowledged,0);
                Debug.LogWarning("[Melbedor] Mất kết nối: "+info.Reason);
            };

            // Fires only for sends made with `userData`, which here means only the reliable path
            // in `SendRaw`. Each decrement there pairs with one increment.
            _listener.DeliveryEvent+=(peer,userData)=>Interlocked.Decrement(ref _unacknowledged);

            _listener.NetworkReceiveEvent+=(peer,reader,channel,method)=>
            {
                // Copy into a buffer the main thread owns, then hand it over.
                var length=reader.AvailableBytes;

                byte[] buffer;
                lock(_incomingLock)
                {
                    // `Poll` pushes buffers back from the main thread, hence the lock; an empty
                    // pool allocates a new one.
                    buffer=_free.Count>0?_free.Pop():new byte[BufferSize];
                }

                // A packet larger than the buffer is dropped, not truncated.
                if(length>buffer.Length)
                {
                    Debug.LogError(
                        "[Melbedor] Bỏ gói "+length+" byte — lớn hơn bộ đệm "+buffer.Length);
                    lock(_incomingLock)
                        _free.Push(buffer);
                    // `AutoRecycle` is off, so every path out of this callback must recycle the
                    // reader itself.
                    reader.Recycle();
                    return;
                }

                reader.GetBytes(buffer,length);
                reader.Recycle();

                Interlocked.Add(ref _bytesReceived,length);

                lock(_incomingLock)
                    _incoming.Enqueue(new Packet {Buffer=buffer,Length=length});
            };
        }

        public bool IsConnected=>_peer!=null&&_peer.ConnectionState==ConnectionState.Connected;

        /// <summary>
        /// Proof of life for the reconnect watchdog: seconds since the last packet from the
        /// server, or zero without a peer.
        /// </summary>
        public float SecondsSilent=>_peer?.TimeSinceLastPacket/1000f??0f;

        public long BytesReceived=>Interlocked.Read(ref _bytesReceived);
        public long BytesSent=>Interlocked.Read(ref _bytesSent);

        /// <summary>
        /// When set, a datagram that fails to open is passed on as plaintext instead of dropped.
        /// </summary>
        public bool AcceptPlaintext
        {
            get;
            set;
        }

        /// <summary>
        /// Switches every datagram after this call to sealed form.
        /// </summary>
        public void UseSessionKey(byte[] key)
        {
            // The previous key's crypto is released before it is replaced.
            if(_crypto!=null)
                _crypto.Dispose();
            _crypto=new PacketCrypto(key,false);
        }

        /// <summary>
        /// Plaintext: no session key exists yet when the handshake goes out.
        /// </summary>
        public void SendHandshake(ArraySegment<byte> payload)
        {
            // Goes straight to `SendRaw`, past the missing-key check in `Send`.
            SendRaw(payload,DeliveryMethod.ReliableOrdered);
        }

        public void Connect(string endpoint,string ticket,string serverId,long characterId)
        {
            // An unreadable endpoint leaves the manager unstarted.
            if(!TryParseEndpoint(endpoint,out var address,out var port))
            {
                Debug.LogError("[Melbedor] Endpoint không đọc được: "+endpoint);
                return;
            }

            _manager.Start();
            _manager.Connect(address,port,ConnectionKey);
        }

        /// <summary>
        /// Carries the world protocol, which must be ordered.
        /// </summary>
        public void SendReliable(ArraySegment<byte> payload)
        {
            Send(payload,DeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// High-rate traffic. Lost and late packets are replaced by the next one, so paying for a
        /// receipt would only delay the newest data.
        /// </summary>
        public void SendUnreliable(ArraySegment<byte> payload)
        {
            Send(payload,DeliveryMethod.Unreliable);
        }

        private void Send(ArraySegment<byte> payload,
            DeliveryMethod method)
        {
            // Anything sent before `UseSessionKey` is dropped, never sent as plaintext.
            if(_crypto==null)
            {
                Debug.LogError("[Melbedor] Gửi gói khi chưa có khoá phiên — bỏ gói");
                return;
            }

            // The sealed bytes live in the shared `_sealBuffer` until `SendRaw` returns, so
            // sealing and sending share one lock.
            lock(_sealBuffer)
            {
                var sealed_=_crypto.Seal(payload.Array,payload.Offset,
                    payload.Count,_sealBuffer,0,
                    method!=DeliveryMethod.Unreliable);
                SendRaw(new ArraySegment<byte>(_sealBuffer,0,sealed_),method);
            }
        }

        private void SendRaw(ArraySegment<byte> payload,DeliveryMethod method)
        {
            if(_peer==null)
                return;

            // Unreliable sends get no delivery event and so are not counted for `Flush`.
            if(method==DeliveryMethod.Unreliable)
                _peer.Send(payload.Array,payload.Offset,payload.Count,method);
            else
            {
                // Counted before the send, so an acknowledgement arriving on the network thread
                // can never push the count below zero.
                Interlocked.Increment(ref _unacknowledged);
                _peer.SendWithDeliveryEvent(payload.Array,payload.Offset,payload.Count,method,Acknowledged);
            }
            // Counts bytes as they go on the wire, sealed size included.
            Interlocked.Add(ref _bytesSent,payload.Count);

            // Wakes the network thread so the datagram goes out now rather than on its next tick.
            _manager.TriggerUpdate();
        }

        /// <summary>
        /// Drains received packets on the main thread.
        /// </summary>
        public void Poll(Action<ArraySegment<byte>> onPacket)
        {
            while(true)
            {
                Packet packet;
                // Only the dequeue is locked, so `onPacket` runs without holding `_incomingLock`.
                lock(_incomingLock)
                {
                    if(_incoming.Count==0)
                        break;
                    packet=_incoming.Dequeue();
                }

                try
                {
                    // Open whenever a key is in hand, and only fall back to plaintext when
                    // `AcceptPlaintext` is set.
                    var length=packet.Length;
                    var source=packet.Buffer;
                    if(_crypto!=null)
                    {
                        length=_crypto.Open(
                            packet.Buffer,0,packet.Length,_openBuffer,0);
                        // A negative length means `Open` refused the datagram.
                        if(length<0)
                        {
                            RejectedPackets++;
                            if(!AcceptPlaintext)
                                continue;
                            // The fallback hands on the received bytes untouched, not
                            // `_openBuffer`.
                            length=packet.Length;
                        }
                        else
                            source=_openBuffer;
                    }

                    // The segment is valid only during the callback: its buffer returns to the
                    // pool below, and `_openBuffer` is overwritten by the next packet.
                    onPacket(new ArraySegment<byte>(source,0,length));
                }
                finally
                {
                    // Runs on `continue` and when `onPacket` throws as well, so no pooled buffer
                    // is lost.
                    lock(_incomingLock)
                        _free.Push(packet.Buffer);
                }
            }
        }

        /// <summary>
        /// Pushes queued outbound datagrams out now: wakes the network thread and waits, bounded,
        /// until the server has acknowledged every reliable one or closed the link, so a
        /// `Disconnect` right after drops nothing.
        /// </summary>
        public void Flush()
        {
            if(_peer==null)
                return;

            _manager.TriggerUpdate();
            var until=DateTime.UtcNow.AddMilliseconds(FlushTimeoutMs);
            // Blocks the calling thread for at most `FlushTimeoutMs`, in 1 ms sleeps, and stops
            // early once every reliable send is acknowledged or the peer is gone.
            while(Volatile.Read(ref _unacknowledged)>0&&_peer!=null&&DateTime.UtcNow<until)
                Thread.Sleep(1);
        }

        public void Disconnect()
        {
            if(_peer!=null)
                _peer.Disconnect();
            _peer=null;
            // Stopped after the peer's disconnect has been issued.
            _manager.Stop();
        }

        public void Dispose()
        {
            // The link is closed before the crypto it may still use is released.
            Disconnect();
            if(_crypto!=null)
            {
                _crypto.Dispose();
                _crypto=null;
            }
        }

        /// <summary>
        /// Accepts `scheme://host:port` or `host:port`.
        /// </summary>
        private static bool TryParseEndpoint(string endpoint,out string address,out int port)
        {
            address=null;
            port=0;

            if(string.IsNullOrEmpty(endpoint))
                return false;

            // LiteNetLib dials UDP and nothing else, so a scheme is dropped rather than honoured.
            var rest=endpoint;
            var scheme=rest.IndexOf("://",StringComparison.Ordinal);
            if(scheme>=0)
                rest=rest.Substring(scheme+3);

            var colon=rest.LastIndexOf(':');
            if(colon<=0)
                return false;

            address=rest.Substring(0,colon);
            return int.TryParse(rest.Substring(colon+1),out port);
        }

        private struct Packet
        {
            public byte[] Buffer;
            public int Length;
        }
    }
}
