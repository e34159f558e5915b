using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace HarbourParty.Protocol
{
    /// <summary>
    /// One live connection to a peer, with its own receive thread. Sends are
    /// serialised by a lock so two outbound messages cannot interleave on the
    /// wire.
    /// </summary>
    public sealed class PeerLink : IDisposable
    {
        private readonly TcpClient m_client;
        private readonly NetworkStream m_stream;
        private readonly object m_sendLock = new object();
        private readonly Thread m_readThread;
        private readonly ConcurrentQueue<object> m_inbound = new ConcurrentQueue<object>();

        private volatile bool m_running = true;
        private volatile string m_faultReason;

        public string PeerName { get; set; }
        public string PeerGuid { get; set; }
        public int PeerId { get; set; } = -1;
        public string RemoteEndPoint { get; }
        public string FaultReason => m_faultReason;
        /// <summary>
        /// Becomes false after a fault or Dispose, and then never true again for this link.
        /// </summary>
        public bool IsConnected => m_running && m_faultReason == null;

        /// <summary>
        /// Set to begin an ordered goodbye: the link stays open and keeps
        /// queueing incoming messages, and PartySession disposes it once
        /// IsCloseDue. A plain Dispose() would Close() the socket while the
        /// reply was possibly still unsent — closing a TCP socket with unread
        /// inbound data from the peer resets the connection, which kills the
        /// outbound bytes instead of FIN'ing them.
        /// </summary>
        public string ClosingReason { get; private set; }
        public bool IsClosing { get; private set; }
        /// <summary>
        /// m_closeAtUtc starts at DateTime.MaxValue, so IsCloseDue stays false until ScheduleClose
        /// is called.
        /// </summary>
        public bool IsCloseDue => DateTime.UtcNow >= m_closeAtUtc;

        public void ScheduleClose(string reason, TimeSpan delay)
        {
            ClosingReason = reason;
            IsClosing = true;
            // A second call replaces the reason and the deadline rather than keeping the earlier
            // one.
            m_closeAtUtc = DateTime.UtcNow + delay;
        }

        private DateTime m_closeAtUtc = DateTime.MaxValue;

        public PeerLink(TcpClient client)
        {
            m_client = client;
            // Nagle is disabled so small frames such as pings and Welcome go out at once.
            m_client.NoDelay = true;
            m_stream = client.GetStream();
            // Read once at construction, because RemoteEndPoint cannot be read after the socket is
            // closed.
            RemoteEndPoint = client.Client.RemoteEndPoint?.ToString() ?? "unknown";

            m_readThread = new Thread(readLoop)
            {
                IsBackground = true,
                Name = "HarbourParty read " + RemoteEndPoint
            };
            m_readThread.Start();
        }

        public void Send(byte[] frame)
        {
            // Sends after a fault or Dispose are dropped silently.
            if (!m_running)
                return;
            try
            {
                lock (m_sendLock)
                {
                    Wire.WriteFrame(m_stream, frame);
                }
            }
            catch (Exception e)
            {
                // Any send failure faults the link, and the next Poll drops it.
                fault("send failed: " + e.Message);
            }
        }

        /// <summary>Non-blocking; returns null when nothing has arrived since the last poll.</summary>
        public object TryDequeue()
        {
            object message;
            return m_inbound.TryDequeue(out message) ? message : null;
        }

        private void readLoop()
        {
            try
            {
                while (m_running)
                {
                    byte[] frame = Wire.ReadFrame(m_stream);
                    // Wire.ReadFrame returns null here when the peer closed the connection
                    // cleanly.
                    if (frame == null)
                    {
                        fault("peer closed the connection");
                        return;
                    }
                    // Frames are decoded on the read thread; an unknown type throws and faults the
                    // link as a protocol error.
                    m_inbound.Enqueue(MessageCodec.Decode(frame));
                }
            }
            catch (ObjectDisposedException)
            {
                // Owner disposed us; not a fault.
            }
            catch (IOException e)
            {
                fault("connection lost: " + e.Message);
            }
            catch (Exception e)
            {
                fault("protocol error: " + e.Message);
            }
        }

        private void fault(string reason)
        {
            // Only the first fault reason is kept; later failures caused by the first do not
            // replace it. After Dispose nothing is recorded, since the closed stream fails the read.
            if (m_faultReason == null && m_running)
                m_faultReason = reason;
            m_running = false;
        }

        public void Dispose()
        {
            // The flag is cleared first so the read loop, unblocked by the closing stream, exits
            // without recording a fault.
            m_running = false;
            try
            {
                m_stream?.Dispose();
                m_client?.Close();
            }
            catch (Exception) { }
        }
    }
}
