/*
 * Runs one captain's side of a peer-to-peer trade party: it starts a session listener and LAN
 * discovery, and connects to compatible captains it discovers. It also moves goods in and out
 * through WorldGoods as offers and replies cross the session. Every game input update polls the
 * session, then settles arrived shipments and replies; pairing with discovered captains happens on
 * every twelfth update. Sent offers wait in an in-flight table until the matching reply comes
 * back, so any shortfall is deposited home again. The needs list is kept in a per-save text file
 * and republished to the session whenever it changes.
 */
using System;
using System.Collections.Generic;
using HarbourParty.Protocol;
using Mafi;
using Mafi.Core;
using Mafi.Core.Entities;
using Mafi.Core.GameLoop;
using Mafi.Core.Prototypes;
using Mafi.Core.Products;
using Mafi.Core.Buildings.Storages;


namespace HarbourParty.Sync {

    /// <summary>
    /// A trade the captain has just sent, kept until the friend's answer comes back so that any
    /// goods they could not take can be returned to us instead of being lost.
    /// </summary>
    public sealed class ProductQuantityInFlight {
        public ProductProto Product;
        /// <summary>
        /// The quantity that actually left storage, which may be less than the amount the button
        /// asked for.
        /// </summary>
        public int Quantity;
    }

    /// <summary>
    /// One entry in the recent-activity log shown on the trade panel: a shipment arriving, or a
    /// reply coming back about one we sent.
    /// </summary>
    public sealed class TradeLogEntry {
        /// <summary>
        /// Null when an arrival named a product this game does not know; Delta is then 0.
        /// </summary>
        public ProductProto Product;
        /// <summary>How many units we gained (positive) or gave up (negative) in the end.</summary>
        public int Delta;
        /// <summary>Who the other captain is, for display only.</summary>
        public string Other;
    }


    /// <summary>
    /// The captain's office. It owns the friendship book and turns button-presses ("send this,
    /// they asked for it") into trade messages, and trade messages into goods arriving.
    /// </summary>
    public sealed class PartyService {

        /// <summary>Discovered captains are paired with once every this many input updates.</summary>
        private const int FRAMES_PER_POLL = 12;

        /// <summary>How much there is to scroll back through.</summary>
        private const int MAX_LOG_ENTRIES = 30;

        readonly ProtosDb m_protosDb;
        readonly string m_saveKey;

        public PartySession Session { get { return m_session; } }
        public LanDiscovery Discovery { get { return m_discovery; } }

        // The world we are standing in, which decides which friendships are allowed at all.
        public string GameVersion { get; }
        public string ModSetFingerprint { get; }

        /// <summary>What recently came in and went out, newest first, for the trade panel.</summary>
        public IReadOnlyList<TradeLogEntry> RecentActivity { get { return m_log; } }

        /// <summary>Forgets what is listed there. Changes nothing about the trade itself.</summary>
        public void ClearActivity() { m_log.Clear(); }

        /// <summary>
        /// Shared with the constructor's caller; every withdrawal and deposit in this class goes
        /// through it.
        /// </summary>
        public WorldGoods Goods { get; }

        readonly PartySession m_session = new PartySession();
        readonly LanDiscovery m_discovery = new LanDiscovery();
        /// <summary>
        /// Starts at 1 and grows by one per send that withdrew something, even if the send then
        /// failed, so ids are never reused within a session.
        /// </summary>
        int m_nextOfferId = 1;
        /// <summary>
        /// Keyed by offer id; an entry lives from a successful send until the reply with that id is
        /// drained.
        /// </summary>
        readonly Dictionary<int, ProductQuantityInFlight> m_inFlight = new Dictionary<int, ProductQuantityInFlight>();
        readonly List<TradeLogEntry> m_log = new List<TradeLogEntry>();
        /// <summary>
        /// Counts input updates up to FRAMES_PER_POLL, then resets to zero.
        /// </summary>
        int m_frameCounter;

        public PartyService(ProtosDb protosDb, WorldGoods goods, IGameLoopEvents gameLoop,
                            string gameVersion, string modSetFingerprint, string saveKey) {
            m_protosDb = protosDb;
            Goods = goods;
            m_saveKey = saveKey;

            GameVersion = gameVersion;
            ModSetFingerprint = modSetFingerprint;
            // Version and mod fingerprint go to both session and discovery before Start, because
            // compatibility is judged from them.
            m_session.GameVersion = gameVersion;
            m_session.ModSetFingerprint = modSetFingerprint;
            m_discovery.GameVersion = gameVersion;
            m_discovery.ModSetFingerprint = modSetFingerprint;

            // The name captains know us by: our Steam name when Steam is running, otherwise the
            // machine's name so the mod still works without it.
            string name = resolveCaptainName();
            m_session.LocalPeerName = name;
            m_discovery.LocalPeerName = name;

            // Registered before Start so the first update after startup already polls the session.
            gameLoop.InputUpdate.AddNonSaveable(this, onInputUpdate);
            // Loading comes before publishing so the first published list holds the needs restored
            // from disk; m_saveKey must already be set, since it picks the file.
            loadNeeds();
            publishRequests();
            Start();
        }

        static string resolveCaptainName() {
            try {
                // Any exception from the Steam client lands in the catch below, so this lookup
                // cannot stop construction.
                if (Steamworks.SteamClient.IsValid && Steamworks.SteamClient.IsLoggedOn) {
                    string steamName = Steamworks.SteamClient.Name;
                    if (!string.IsNullOrWhiteSpace(steamName)) return steamName;
                }
            } catch (Exception e) {
                // Steam is simply not there — fall through to the machine name below.
                Log.Info(string.Format("HarbourParty: could not read the Steam name ({0}); using the machine name.",
                                       e.GetType().Name));
            }
            // Reached when Steam is invalid, logged off, returns a blank name, or throws.
            return System.Environment.MachineName;
        }

        /// <summary>Opens our listener and announces us to the captains still in dock.</summary>
        public void Start() {
            m_session.Start(ProtocolConstants.DEFAULT_PORT);

            // A faulted session returns here before discovery starts, so this captain is neither
            // announced nor able to find others.
            if (m_session.State == SessionState.Faulted) {
                // Most often: another copy of the game on this machine already holds the port.
                Log.Warning("HarbourParty: " + m_session.StatusMessage);
                return;
            }

            // A captain is reachable on the port their session has settled on; announce that one.
            m_discovery.LocalPeerGuid  = m_session.LocalPeerGuid;
            m_discovery.AdvertisedPort = m_session.BoundPort;
            m_discovery.Start();
            // Advertising is switched on only after the port and guid are set, so announcements
            // always carry the bound port.
            m_discovery.SetAdvertising(true);

            if (m_discovery.FaultReason != null) {
                Log.Warning("HarbourParty: discovery unavailable (" + m_discovery.FaultReason
                            + "); other captains will not be found.");
            } else {
                Log.Info(string.Format("HarbourParty: listening on port {0} as '{1}'; mod set is '{2}'.",
                                       m_session.BoundPort, m_session.LocalPeerName, ModSetFingerprint));
            }
        }

        void onInputUpdate(GameTime time) {
            // Polling first means messages that arrive this frame are drained in the same update.
            m_session.Poll();
            drainInboundTrades();
            drainTradeResults();

            // Hearing another captain's announcement only opens a friendship, so it need not be
            // quite as often as messages.
            if (++m_frameCounter < FRAMES_PER_POLL) return;
            m_frameCounter = 0;
            pairWithDiscoveredParties();
        }

        /// <summary>
        /// Answers new discovery announcements by connecting to the captain who made them.
        ///
        /// Only the side whose guid sorts lower dials; the other waits to be dialled. With both
        /// sides trying at once there would be two friendships between the same two people, each
        /// one carrying its own outgoing messages — which shows up as a shipment arriving twice.
        /// Leaving it to one side makes it possible to say which friendship an arrival belongs to.
        /// </summary>
        void pairWithDiscoveredParties() {
            foreach (DiscoveredParty captain in m_discovery.GetDiscovered()) {
                // Captains on another game version or mod set are never dialled.
                if (!captain.IsCompatible(GameVersion, ModSetFingerprint)) continue;
                if (m_session.HasPeer(captain.PeerGuid)) continue;
                // Ordinal comparison: local guid "a1" and remote "b7" gives a negative result, so
                // we dial; the captain holding "b7" sees a positive result and waits.
                if (string.CompareOrdinal(m_session.LocalPeerGuid, captain.PeerGuid) >= 0) continue;

                m_session.ConnectTo(captain.Address, captain.Port, captain.PeerGuid);
            }
        }

        /// <summary>
        /// Sends goods to one captain as an offer. The goods leave the station at once; whatever
        /// the other captain reports they could not take is deposited back here when the answer
        /// comes in.
        /// </summary>
        public string SendGoods(string toCaptainGuid, ProductProto product, int quantity) {
            // Checked before any withdrawal, so a rejected call moves no goods.
            if (product == null || quantity <= 0) return "Nothing to send.";
            if (string.IsNullOrEmpty(toCaptainGuid)) return "Pick a captain to send to.";

            // May return fewer than requested; everything after this uses the amount actually
            // taken.
            int took = Goods.Withdraw(product, quantity);
            if (took <= 0) return string.Format("No {0} available to send.",
                                                product.Strings.Name);

            int offerId = m_nextOfferId++;
            // The offer carries the withdrawn amount, not the requested one, so the reply is
            // measured against what really left.
            bool sent = m_session.SendTradeOfferTo(toCaptainGuid, new TradeOfferMessage {
                OfferId = offerId,
                ProductId = product.Id.Value,
                Quantity = took,
                SenderName = m_session.LocalPeerName,
            });

            // A failed send deposits the goods back at once and never enters the in-flight table,
            // so no reply is awaited for it.
            if (!sent) {
                // They went away between the button press and now.
                Goods.Deposit(product, took);
                return "That captain is no longer connected.";
            }

            // Keep it until their answer comes back, so that whatever they cannot take can be
            // returned to us rather than lost.
            m_inFlight[offerId] = new ProductQuantityInFlight { Product = product, Quantity = took };

            string answer = string.Format("Sent {0} {1}", took, product.Strings.Name.TranslatedString);
            // Logged as a negative delta; any later return appears as a separate "returned" entry.
            note(product, -took, nameOf(toCaptainGuid));
            return answer;
        }

        /// <summary>
        /// Puts goods signed over to us into the dock, and says so — how much, and whether the
        /// dock had room for all of it.
        /// </summary>
        void drainInboundTrades() {
            InboundTrade trade;
            // Drains every queued arrival in one update until the session has none left.
            while ((trade = m_session.TryTakeTrade()) != null) {
                int accepted = 0;
                string note = "unknown product";

                ProductProto product = findProduct(trade.ProductId);
                if (product != null) {
                    // A positive quantity is deposited; zero or a negative quantity stores
                    // nothing.
                    accepted = trade.Quantity > 0 ? Goods.Deposit(product, trade.Quantity) : 0;
                    // Example: 40 offered, 25 stored gives "partially accepted, no room for the
                    // rest"; 0 stored gives "no room".
                    note = accepted == trade.Quantity ? "accepted"
                         : accepted > 0 ? "partially accepted, no room for the rest"
                         : "no room";
                    this.note(product, accepted, trade.SenderName);
                } else {
                    this.note(null, 0, trade.SenderName);
                }

                // A reply is always sent, even for an unknown product, so the sender can take back
                // whatever was not accepted.
                m_session.SendTradeResult(trade.From, new TradeResultMessage {
                    OfferId = trade.OfferId,
                    QuantityAccepted = accepted,
                    Message = note,
                });
            }
        }

        /// <summary>
        /// Takes goods back from any trade we offered that the captain did not take all of, so
        /// nothing we signed away turns into nothing.
        /// </summary>
        void drainTradeResults() {
            InboundTradeResult result;
            while ((result = m_session.TryTakeTradeResult()) != null) {
                ProductQuantityInFlight offer;
                // Replies whose id is not in flight, such as a second reply for the same offer,
                // are ignored.
                if (!m_inFlight.TryGetValue(result.OfferId, out offer)) continue;

                // Removed before depositing so the same offer can never be refunded twice.
                m_inFlight.Remove(result.OfferId);

                // Clamped into 0..offered: offered 50, they report 30, 20 come back; a report of
                // 80 counts as 50, and -5 counts as 0, returning all 50.
                int acceptedByThem = Math.Max(0, Math.Min(result.QuantityAccepted, offer.Quantity));
                int returned = offer.Quantity - acceptedByThem;
                if (returned <= 0) continue;   // taken in full
                // Deposit may store fewer than returned; the log records the amount actually
                // stored.
                int depositedBack = Goods.Deposit(offer.Product, returned);
                note(offer.Product, depositedBack, "returned");
            }
        }

        // ------------------------------------------------------------------ REQUESTS

        /// <summary>
        /// Resources this captain is short of, saved to disk so the list is still there when the
        /// mod comes back.
        /// </summary>
        readonly HashSet<string> m_ourRequests = new HashSet<string>();

        /// <summary>
        /// Adds a resource to this captain's needs list.
        /// </summary>
        public void AddNeed(ProductProto product) {
            if (product == null) return;
            // The set holds product id strings, so adding an existing need leaves it unchanged,
            // though it is still saved and republished.
            m_ourRequests.Add(product.Id.Value);
            saveNeeds();
            publishRequests();
        }

        /// <summary>Takes a resource off this captain's needs list.</summary>
        public void RemoveNeed(string productId) {
            // The file is rewritten and the list republished only when the id was actually
            // present.
            if (m_ourRequests.Remove(productId)) { saveNeeds(); publishRequests(); }
        }

        public IReadOnlyCollection<string> OurRequests { get { return m_ourRequests; } }

        /// <summary>
        /// Every captain we know of, and what each is short of — the source of request suggestions.
        /// </summary>
        public IReadOnlyList<PartnerRequests> PartnerRequests {
            // Read from the session on each access, so it reflects what the session holds at that
            // moment.
            get { return m_session.GetPartnerRequests(); }
        }

        string needsFilePath {
            get {
                // The folder is created on every access, so saving and loading never depend on it
                // already existing.
                string folder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
                string dir = System.IO.Path.Combine(folder, "Captain of Industry", "HarbourParty");
                System.IO.Directory.CreateDirectory(dir);
                // One file per save key, so separate saves keep separate needs lists.
                return System.IO.Path.Combine(dir, "needs-" + sanitise(m_saveKey) + ".txt");
            }
        }

        static string sanitise(string key) {
            // Each character that is not a letter or digit becomes an underscore: "My Save #2"
            // becomes "My_Save__2"; a null or empty key maps to "default".
            if (string.IsNullOrEmpty(key)) return "default";
            var sb = new System.Text.StringBuilder();
            foreach (char c in key) sb.Append(char.IsLetterOrDigit(c) ? c : '_');
            return sb.ToString();
        }

        void saveNeeds() {
            try {
                // The whole file is rewritten from the set; line order follows the set's
                // enumeration order.
                System.IO.File.WriteAllLines(needsFilePath, new List<string>(m_ourRequests));
            } catch (Exception e) {
                // Losing the list is acceptable, and an untidy error should not take a trade down.
                Log.Warning("HarbourParty: could not save your needs list: " + e.Message);
            }
        }

        /// <summary>
        /// Lines are trimmed and blank ones skipped; entries are added to the existing set, not
        /// replacing it, and read failures are logged and the list is left as it was.
        /// </summary>
        void loadNeeds() {
            try {
                string path = needsFilePath;
                if (!System.IO.File.Exists(path)) return;
                foreach (string line in System.IO.File.ReadAllLines(path)) {
                    string id = line.Trim();
                    if (id.Length > 0) m_ourRequests.Add(id);
                }
                Log.Info(string.Format("HarbourParty: restored {0} need(s).", m_ourRequests.Count));
            } catch (Exception e) {
                Log.Warning("HarbourParty: could not read your needs list: " + e.Message);
            }
        }

        void publishRequests() {
            // Each request line carries only a product id; it is sent under the captain's current
            // session name.
            var requests = new RequestsMessage { CaptainName = m_session.LocalPeerName };
            foreach (string id in m_ourRequests) requests.Lines.Add(new RequestLine { ProductId = id });
            m_session.PublishRequests(requests);
        }

        // ------------------------------------------------------------------ HELPERS

        public ProductProto FindProduct(string productId) { return findProduct(productId); }

        ProductProto findProduct(string productId) {
            if (string.IsNullOrEmpty(productId)) return null;
            // Linear scan over every product proto by id string; returns null on an empty id or no
            // match.
            foreach (ProductProto product in m_protosDb.All<ProductProto>()) {
                if (product.Id.Value == productId) return product;
            }
            return null;
        }

        void note(ProductProto product, int delta, string other) {
            // Newest entries go to the front; once a 31st is added the oldest at the end is
            // dropped.
            m_log.Insert(0, new TradeLogEntry { Product = product, Delta = delta, Other = other });
            if (m_log.Count > MAX_LOG_ENTRIES) m_log.RemoveAt(m_log.Count - 1);
            // The format writes 5 as "+5", -3 as "-3" and 0 as "0"; an unknown product logs as
            // "unknown".
            Log.Info(string.Format("HarbourParty: {0:+#;-#;0} {1} with {2}",
                                   delta, product?.Id.Value ?? "unknown", other));
        }

        /// <summary>
        /// Looks the name up among the session's current captains, falling back to "unknown
        /// captain" for a guid it does not find.
        /// </summary>
        string nameOf(string peerGuid) {
            foreach (CaptainInfo captain in m_session.Captains) {
                if (captain.PeerGuid == peerGuid) return captain.Name;
            }
            return "unknown captain";
        }

        public void Shutdown() {
            // Advertising stops before discovery is disposed, then the session closes with a
            // reason.
            m_discovery.SetAdvertising(false);
            m_discovery.Dispose();
            m_session.Shutdown("game closing");
        }
    }
}
