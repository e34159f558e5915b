/*
 * Defines the messages sent between peers and decodes them from frames. Each message class has a
 * Serialize that writes its MessageType byte first and then its fields in a fixed order, and a
 * static Deserialize that reads the same fields back in the same order. MessageCodec.Decode reads
 * the type byte and passes the rest of the frame to the matching Deserialize. Any field added,
 * removed or reordered has to change in Serialize and Deserialize together, or every later field
 * is read from the wrong bytes.
 */
using System.Collections.Generic;

namespace HarbourParty.Protocol
{
    /// <summary>
    /// First message on every new connection. A peer whose game build, mod set,
    /// or protocol version differs is refused at the handshake rather than
    /// discovering mid-trade that a product id means something else on the other
    /// end.
    /// </summary>
    public sealed class HelloMessage
    {
        public int ProtocolVersion;
        public string PeerName;
        public string GameVersion;
        public string ModSetFingerprint;
        public string PeerGuid;

        /// <summary>
        /// Layout: type byte, protocol version, then four strings in the order name, game version,
        /// mod fingerprint, guid; Deserialize below reads them back in exactly this order.
        /// </summary>
        public byte[] Serialize()
        {
            WireWriter writer = new WireWriter();
            writer.WriteByte((byte)MessageType.Hello);
            writer.WriteInt32(ProtocolVersion);
            writer.WriteString(PeerName);
            writer.WriteString(GameVersion);
            writer.WriteString(ModSetFingerprint);
            writer.WriteString(PeerGuid);
            return writer.ToArray();
        }

        /// <summary>
        /// Expects the reader to be positioned just after the type byte, which MessageCodec.Decode
        /// has already consumed.
        /// </summary>
        public static HelloMessage Deserialize(WireReader reader)
        {
            return new HelloMessage
            {
                ProtocolVersion = reader.ReadInt32(),
                PeerName = reader.ReadString(),
                GameVersion = reader.ReadString(),
                ModSetFingerprint = reader.ReadString(),
                PeerGuid = reader.ReadString()
            };
        }
    }

    public sealed class WelcomeMessage
    {
        /// <summary>
        /// The answer to a Hello. PeerGuid and PeerName identify the peer sending the Welcome, not
        /// the one receiving it; on acceptance the receiver stores them on its link.
        /// </summary>
        public bool Accepted;
        public string RejectReason;
        /// <summary>
        /// The id the accepting side gave this link; only meaningful when Accepted is true, and a
        /// rejecting Welcome leaves it at 0.
        /// </summary>
        public int AssignedPeerId;
        public string PeerGuid;
        public string PeerName;

        public byte[] Serialize()
        {
            WireWriter writer = new WireWriter();
            writer.WriteByte((byte)MessageType.Welcome);
            // Sent as one byte; on reading, any nonzero value counts as accepted.
            writer.WriteByte(Accepted ? (byte)1 : (byte)0);
            writer.WriteString(RejectReason);
            writer.WriteInt32(AssignedPeerId);
            writer.WriteString(PeerGuid);
            writer.WriteString(PeerName);
            return writer.ToArray();
        }

        public static WelcomeMessage Deserialize(WireReader reader)
        {
            return new WelcomeMessage
            {
                Accepted = reader.ReadByte() != 0,
                RejectReason = reader.ReadString(),
                AssignedPeerId = reader.ReadInt32(),
                PeerGuid = reader.ReadString(),
                PeerName = reader.ReadString()
            };
        }
    }

    /// <summary>
    /// One product being sent across, by a single product id and a quantity.
    /// </summary>
    public sealed class TradeOfferMessage
    {
        /// <summary>
        /// The sender's own number for this offer, copied into the InboundTrade on arrival so a
        /// TradeResultMessage can be paired with it.
        /// </summary>
        public int OfferId;
        public string ProductId;
        public int Quantity;
        public string SenderName;

        public byte[] Serialize()
        {
            WireWriter writer = new WireWriter();
            writer.WriteByte((byte)MessageType.TradeOffer);
            writer.WriteInt32(OfferId);
            writer.WriteString(ProductId);
            writer.WriteInt32(Quantity);
            writer.WriteString(SenderName);
            return writer.ToArray();
        }

        public static TradeOfferMessage Deserialize(WireReader reader)
        {
            return new TradeOfferMessage
            {
                OfferId = reader.ReadInt32(),
                ProductId = reader.ReadString(),
                Quantity = reader.ReadInt32(),
                SenderName = reader.ReadString()
            };
        }
    }

    public sealed class TradeResultMessage
    {
        /// <summary>
        /// Pairs the result with the TradeOfferMessage that carried the same OfferId; the result
        /// itself carries no product id.
        /// </summary>
        public int OfferId;
        public int QuantityAccepted;
        public string Message;

        public byte[] Serialize()
        {
            WireWriter writer = new WireWriter();
            writer.WriteByte((byte)MessageType.TradeResult);
            writer.WriteInt32(OfferId);
            writer.WriteInt32(QuantityAccepted);
            writer.WriteString(Message);
            return writer.ToArray();
        }

        public static TradeResultMessage Deserialize(WireReader reader)
        {
            return new TradeResultMessage
            {
                OfferId = reader.ReadInt32(),
                QuantityAccepted = reader.ReadInt32(),
                Message = reader.ReadString()
            };
        }
    }

    /// <summary>One product the sender is after.</summary>
    public sealed class RequestLine
    {
        public string ProductId;
    }

    /// <summary>
    /// A sender's trade list: the captain's name and the products wanted.
    /// </summary>
    public sealed class RequestsMessage
    {
        /// <summary>
        /// The sender's captain name, read before the lines.
        /// </summary>
        public string CaptainName;
        public List<RequestLine> Lines = new List<RequestLine>();

        public byte[] Serialize()
        {
            WireWriter writer = new WireWriter();
            writer.WriteByte((byte)MessageType.Requests);
            writer.WriteString(CaptainName);
            // The line count comes before the product ids so Deserialize knows how many strings to
            // read.
            writer.WriteInt32(Lines.Count);
            foreach (RequestLine line in Lines)
            {
                writer.WriteString(line.ProductId);
            }
            return writer.ToArray();
        }

        public static RequestsMessage Deserialize(WireReader reader)
        {
            RequestsMessage message = new RequestsMessage { CaptainName = reader.ReadString() };
            // A count of zero gives an empty list, and so does a negative count, because the loop
            // below never runs.
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                message.Lines.Add(new RequestLine { ProductId = reader.ReadString() });
            }
            return message;
        }
    }

    public sealed class PingMessage
    {
        /// <summary>
        /// Carried back unchanged in the reply, so the side that sent the ping gets its own value
        /// returned.
        /// </summary>
        public long SentTicks;
        public bool IsReply;

        public byte[] Serialize()
        {
            WireWriter writer = new WireWriter();
            // IsReply is not written as a field; it is carried by the type byte alone, Pong for a
            // reply and Ping otherwise.
            writer.WriteByte(IsReply ? (byte)MessageType.Pong : (byte)MessageType.Ping);
            writer.WriteInt64(SentTicks);
            return writer.ToArray();
        }

        /// <summary>
        /// isReply comes from the type byte that MessageCodec already read, because the body holds
        /// only the tick count.
        /// </summary>
        public static PingMessage Deserialize(WireReader reader, bool isReply)
        {
            return new PingMessage
            {
                SentTicks = reader.ReadInt64(),
                IsReply = isReply
            };
        }
    }

    /// <summary>
    /// Clean shutdown notice. A host that disappears without sending this is
    /// still detected, by a dropped connection on the receive thread, but a
    /// guest should not have to wait for a socket error to learn a host left.
    /// </summary>
    public sealed class ByeMessage
    {
        /// <summary>
        /// Free text; PartySession puts it into the status line when a Bye arrives and sends its
        /// shutdown reason here.
        /// </summary>
        public string Reason;

        public byte[] Serialize()
        {
            WireWriter writer = new WireWriter();
            writer.WriteByte((byte)MessageType.Bye);
            writer.WriteString(Reason);
            return writer.ToArray();
        }

        public static ByeMessage Deserialize(WireReader reader)
        {
            return new ByeMessage { Reason = reader.ReadString() };
        }
    }

    /// <summary>
    /// Decodes a frame by its leading type byte. A frame whose type is unknown
    /// throws; the caller decides whether that is fatal for the connection.
    /// </summary>
    public static class MessageCodec
    {
        /// <summary>
        /// Returns the matching message object as a plain object, so callers branch on its runtime
        /// type; a Ping and a Pong both come back as PingMessage and differ only in IsReply.
        /// </summary>
        public static object Decode(byte[] frame)
        {
            WireReader reader = new WireReader(frame);
            // The cast accepts any byte value, so a value outside the enum still reaches the
            // switch and takes the default branch.
            MessageType type = (MessageType)reader.ReadByte();

            switch (type)
            {
                case MessageType.Hello:
                    return HelloMessage.Deserialize(reader);
                case MessageType.Welcome:
                    return WelcomeMessage.Deserialize(reader);
                case MessageType.TradeOffer:
                    return TradeOfferMessage.Deserialize(reader);
                case MessageType.TradeResult:
                    return TradeResultMessage.Deserialize(reader);
                case MessageType.Requests:
                    return RequestsMessage.Deserialize(reader);
                case MessageType.Ping:
                    return PingMessage.Deserialize(reader, false);
                case MessageType.Pong:
                    return PingMessage.Deserialize(reader, true);
                case MessageType.Bye:
                    return ByeMessage.Deserialize(reader);
                default:
                    // PeerLink's read loop catches this as a protocol error and faults the link,
                    // so the message does not reach PartySession.
                    throw new System.NotSupportedException("Unknown message type " + (byte)type + ".");
            }
        }
    }
}
