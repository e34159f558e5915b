/*
 * Builds the trade tab and keeps it in step with the party service: a picker for this captain's
 * own needs, the selected partner's requests with offer and send controls, a row of captain cards,
 * and a scrolling trade log. The constructor assembles every section once, and each later call to
 * Refresh redraws the three lists from service data. Each list redraw first builds a string
 * signature of its inputs and returns early when it matches the last one, so unchanged data leaves
 * the controls untouched. The selected captain's guid is the shared state: it filters the
 * requests, marks one card, and forms part of two signatures, so changing it triggers a redraw.
 * Send buttons check the typed amount against stock and show the service's reply in one result
 * label.
 */
using System.Collections.Generic;
using System.Linq;
using Mafi;
using Mafi.Collections;
using Mafi.Core.Prototypes;
using Mafi.Core.Products;
using Mafi.Localization;
using Mafi.Unity.InputControl;
using Mafi.Unity.Ui.Library;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using HarbourParty.Protocol;
using HarbourParty.Sync;

namespace HarbourParty.Ui;

/// Trade tab body: the products this captain needs, what other captains are asking for, the captains
/// online, and a log of the goods traded in this session.
public sealed class TradeTabContent {
    /// <summary>
    /// Source of requests, captains, stock counts, the trade log and the send, add-need and
    /// remove-need actions.
    /// </summary>
    private readonly PartyService m_service;
    private readonly ProtosDb m_protosDb;
    /// <summary>
    /// May be null, in which case allTradeableProducts skips the unlock check and offers every
    /// storable, non-virtual product.
    /// </summary>
    private readonly UnlockedProtosDbForUi m_unlockedProtos;

    /// <summary>
    /// These containers are created once and emptied and refilled on each redraw, so references to
    /// them stay valid.
    /// </summary>
    private readonly Column m_captainsList;
    private readonly Column m_root;
    private readonly Column m_partnerRequestsList;
    private readonly Column m_activityList;
    private readonly ScrollColumn m_activityScroller;
    /// <summary>
    /// Shared by every Send button, so it shows only the outcome of the most recent click.
    /// </summary>
    private readonly Label m_resultLabel;

    /// <summary>
    /// Assigned inside buildNeedsSection, which the constructor calls, so it is set before any
    /// refresh runs.
    /// </summary>
    private MultipleProductsPickerUi m_needsPicker;

    public UiComponent Root => m_root;

    // Fixed widths for four-digit displays: small ones in the log rows, large ones beside the offer fields.
    private const int DIGITS_4_PX = 44;
    private const int DIGITS_4_LARGE_PX = 54;
    // Signatures of what was last drawn, so the lists are rebuilt only when something changed.
    private string m_lastPartnerRequests = "~unset~";
    private string m_lastActivity = "~unset~";
    private string m_lastCaptains = "~unset~";
    /// <summary>
    /// Null until refreshCaptains first picks a captain; while null, refreshPartnerRequests shows
    /// every captain's requests.
    /// </summary>
    private string m_selectedCaptainGuid;
    /// <summary>
    /// The selected colour wins over hover, so a chosen card stays gold while the mouse is over it.
    /// </summary>
    private static readonly ColorRgba IDLE_BORDER = ColorRgba.DarkGray;
    private static readonly ColorRgba HOVER_BORDER = ColorRgba.LightGray;
    private static readonly ColorRgba SELECTED_BORDER = ColorRgba.Gold;

    /// <summary>
    /// Adds sections top to bottom: needs, requests, result label, captains, then the trade log
    /// with its Clear button. Lists stay empty until the first Refresh, because the signatures
    /// start at a value no real signature matches.
    /// </summary>
    public TradeTabContent(PartyService service, ProtosDb protosDb, UnlockedProtosDbForUi unlockedProtos) {
        m_service = service;
        m_protosDb = protosDb;
        m_unlockedProtos = unlockedProtos;

        m_root = new Column(1.px());
        m_root.Padding(2.px());
        m_root.Width(Percent.Hundred);

        m_partnerRequestsList = new Column(2.px());
        m_activityList = new Column(1.px());

        // Bounded and scrolling: the tab body grows without limit otherwise and hides the buttons below it.
        m_activityScroller = new ScrollColumn();
        m_activityScroller.Height(84.px());
        m_activityScroller.Width(Percent.Hundred);
        m_activityScroller.Add(m_activityList);

        m_captainsList = new Column(2.px());
        m_resultLabel = new Label("".AsLoc());
        m_resultLabel.TinyFontSize();

        m_root.Add(buildNeedsSection());
        m_root.Add(sectionWith("Requests".AsLoc(),
            "What other captains on your network are short of. Offer them anything you can spare.".AsLoc(),
            m_partnerRequestsList));
        m_root.Add(m_resultLabel);
        m_root.Add(sectionWith("Captains Online".AsLoc(),
            "Other players running Harbour Party on this network. They connect automatically. Select one to see what they need.".AsLoc(),
            m_captainsList));

        Column ledgerBody = new Column(2.px());
        ledgerBody.Width(Percent.Hundred);
        ledgerBody.Add(m_activityScroller);
        Row ledgerRow = new Row(0.px());
        ledgerRow.Width(Percent.Hundred);
        Column ledgerSpace = new Column(0.px());
        ledgerSpace.FlexGrow(1f);
        ledgerRow.Add(ledgerSpace);
        // Clear only asks the service to empty its log; the rows disappear on the next Refresh,
        // once the activity signature changes.
        ledgerRow.Add(new ButtonText(Button.General, "Clear".AsLoc(), () => m_service.ClearActivity()));
        ledgerBody.Add(ledgerRow);
        m_root.Add(sectionWith("Trade Log".AsLoc(),
            "Goods sent and received in this session.".AsLoc(),
            ledgerBody));
    }

    /// <summary>
    /// Wraps any body in a full-width header panel whose title carries the help text as a tooltip.
    /// </summary>
    private UiComponent sectionWith(LocStrFormatted title, LocStrFormatted tooltip, UiComponent body) {
        PanelWithHeader section = new PanelWithHeader(title);
        section.Width(Percent.Hundred);
        section.TitleTooltip(tooltip);
        section.BodyAdd(body);
        return section;
    }

    private UiComponent buildNeedsSection() {
        PanelWithHeader section = new PanelWithHeader("Needs".AsLoc());
        section.Width(Percent.Hundred);
        section.TitleTooltip("Products you want from your friends. They see this list and can send you some.".AsLoc());

        // The first two arguments are method groups, so the picker can query the tradeable list
        // and the current needs itself. Adding passes the product to the service, but removal
        // passes only its id.
        m_needsPicker = new MultipleProductsPickerUi(
            allTradeableProducts,
            currentNeeds,
            (ProductProto product) => m_service.AddNeed(product),
            (ProductProto product) => m_service.RemoveNeed(product.Id.Value),
            "".AsLoc(),
            Button.General,
            pickThreshold: true,
            pickGoTo: false,
            hideAddedProducts: true);
        section.BodyAdd(m_needsPicker);
        return section;
    }

    /// <summary>
    /// Converts the service's stored need ids back into products and silently drops any id that
    /// FindProduct cannot resolve.
    /// </summary>
    private IEnumerable<ProductProto> currentNeeds() {
        foreach (string productId in m_service.OurRequests) {
            ProductProto product = m_service.FindProduct(productId);
            if (product != null) { yield return product; }
        }
    }

    /// One product line: icon, name, and an optional right hand control.
    private UiComponent productRow(ProductProto product, string productId, int quantity, string note, UiComponent action) {
        Row line = new Row(6.px());
        line.AlignItemsCenter();
        line.Fill();
        if (product != null) {
            Icon icon = new Icon(product);
            icon.Size(24.px());
            line.Add(icon);
        }
        string productName = product?.Strings.Name.TranslatedString ?? productId;
        Label label = new Label((quantity > 0 ? $"{quantity}  {productName}" : productName).AsLoc());
        label.FlexGrow(1f);
        line.Add(label);
        if (!string.IsNullOrEmpty(note)) {
            Label detail = new Label(note.AsLoc());
            detail.TinyFontSize();
            line.Add(detail);
        }
        if (action != null) { line.Add(action); }
        return line;
    }

    /// Every product a captain could trade: unlocked, not virtual, and storable.
    private Lyst<ProductProto> allTradeableProducts() {
        Lyst<ProductProto> result = new Lyst<ProductProto>();
        foreach (ProductProto product in m_protosDb.All<ProductProto>()) {
            if (m_unlockedProtos != null && !m_unlockedProtos.IsUnlocked(product)) { continue; }
            if (product is VirtualProductProto) { continue; }
            if (!product.IsStorable) { continue; }
            result.Add(product);
        }
        return result;
    }

    /// <summary>
    /// Requests are redrawn before captains, so a selection chosen by refreshCaptains filters the
    /// requests only on the following call. On the first call with no selection all captains show,
    /// refreshCaptains then picks the first, and the changed guid forces a filtered rebuild next
    /// time.
    /// </summary>
    public void Refresh() {
        refreshPartnerRequests();
        refreshActivity();
        refreshCaptains();
    }

    private void refreshPartnerRequests() {
        IReadOnlyList<PartnerRequests> partners = m_service.PartnerRequests;
        // Appending the selected guid means switching captain alone forces a rebuild even when no
        // request changed.
        string signature = describePartnerSignature(partners) + "/" + m_selectedCaptainGuid;
        if (signature == m_lastPartnerRequests) { return; }
        m_lastPartnerRequests = signature;

        m_partnerRequestsList.Clear();
        if (partners.Count == 0) {
            m_partnerRequestsList.Add(emptyNote("No friends found yet. They appear here automatically."));
            return;
        }

        foreach (PartnerRequests captain in partners) {
            // Only the selected captain's orders. Showing every captain's at once makes the list unreadable.
            if (m_selectedCaptainGuid != null && captain.PeerGuid != m_selectedCaptainGuid) { continue; }
            string captainGuid = captain.PeerGuid;
            m_partnerRequestsList.Add(new Title(shorten(captain.CaptainName, 22).AsLoc()));
            if (captain.Lines.Count == 0) {
                m_partnerRequestsList.Add(emptyNote("Not asking for anything."));
                continue;
            }
            foreach (RequestLine line in captain.Lines) {
                ProductProto product = m_service.FindProduct(line.ProductId);
                // An unknown product counts as zero available, so its default offer is 0 and its
                // Send button does nothing.
                int availableNow = product != null ? m_service.Goods.CountAvailable(product) : 0;

                TextField amountField = new TextField();
                amountField.Width(70.px());
                // The default offer is the smaller of 100 and current stock, floored at 0: stock
                // 250 gives 100, stock 40 gives 40, and a negative count gives 0.
                amountField.Text(System.Math.Min(DEFAULT_OFFER, System.Math.Max(availableNow, 0)).ToString());
                Display maxDisplay = new Display();
                // Large display fixed to four digits' width, so the counts line up from row to row.
                maxDisplay.MinDigits(4);
                maxDisplay.MinWidth(DIGITS_4_LARGE_PX.px());
                maxDisplay.MaxWidth(DIGITS_4_LARGE_PX.px());
                maxDisplay.Large();
                maxDisplay.SetValue(availableNow.ToString().AsLoc());
                maxDisplay.Tooltip($"You can send {availableNow}.".AsLoc());
                amountField.Tooltip("How much to send. You cannot offer more than you have.".AsLoc());

                LocStrFormatted tooltip = product != null
                    ? ("Send " + product.Strings.Name.TranslatedString + " to this captain.").AsLoc()
                    : "Unknown product.".AsLoc();
                // The typed text is read at click time, but availableNow is the count captured
                // when this row was built. Stock changes alter the partner signature, which
                // rebuilds the row with a fresh count.
                ButtonText sendButton = new ButtonText(Button.Primary, "Send".AsLoc(), delegate {
                    if (product == null) { return; }
                    if (!int.TryParse(amountField.GetText(), out int amount) || amount <= 0) {
                        m_resultLabel.Value("Enter an amount to send.".AsLoc());
                        return;
                    }
                    if (amount > availableNow) {
                        m_resultLabel.Value($"You only have {availableNow} to give.".AsLoc());
                        return;
                    }
                    // Requests above the per-shipment cap are sent at the cap: 15000 typed with
                    // 20000 in stock sends 10000.
                    m_resultLabel.Value(m_service.SendGoods(captainGuid, product, System.Math.Min(amount, MAX_PER_SHIPMENT)).AsLoc());
                });
                sendButton.Tooltip(tooltip);

                Row controls = new Row(4.px());
                controls.AlignItemsCenter();
                controls.Add(new Label("Offer:".AsLoc()));
                controls.Add(amountField);
                controls.Add(maxDisplay);
                controls.Add(sendButton);

                m_partnerRequestsList.Add(productRow(product, line.ProductId, 0, null, controls));
            }
        }
    }

    /// <summary>
    /// Upper bound on a single shipment, applied in the Send handler after the stock check.
    /// </summary>
    private const int MAX_PER_SHIPMENT = 10000;
    /// <summary>
    /// Starting value for the offer field, used only when stock is at least this large.
    /// </summary>
    private const int DEFAULT_OFFER = 100;

    // Select a captain rather than dump every captain's wants into one long list. Selection is tracked by
    // captain guid rather than name, since names can collide.
    private void refreshCaptains() {
        // Each entry is keyed "guid:name", so a rename or a new captain with a duplicate name
        // still changes the signature.
        IReadOnlyList<CaptainInfo> captains = m_service.Session.Captains;
        List<string> names = new List<string>();
        foreach (CaptainInfo c in captains) { names.Add(c.PeerGuid + ":" + c.Name); }
        string signature = string.Join("|", names) + "/" + m_selectedCaptainGuid;
        if (signature == m_lastCaptains) { return; }
        m_lastCaptains = signature;

        m_captainsList.Clear();
        if (captains.Count == 0) {
            // With no captains there is nothing to select, so the next captain to appear becomes
            // the default.
            m_selectedCaptainGuid = null;
            m_captainsList.Add(emptyNote("Nobody else is on your network right now."));
            return;
        }

        // Falls back to the first captain when nothing is selected or the selected captain has
        // left the session.
        if (m_selectedCaptainGuid == null || indexOfGuid(captains, m_selectedCaptainGuid) < 0) {
            m_selectedCaptainGuid = captains[0].PeerGuid;
        }
        RadioGroup group = new RadioGroup();
        // Captain cards are laid out side by side in one row (see captainCard).
        Row cards = new Row(8.px());
        int selectedIndex = 0;
        for (int i = 0; i < captains.Count; i++) {
            CaptainInfo captain = captains[i];
            // Copies the loop variable so each card's callback keeps its own index instead of all
            // of them seeing the final value.
            int index = i;
            if (captain.PeerGuid == m_selectedCaptainGuid) { selectedIndex = i; }
            cards.Add(captainCard(captain, group, () => selectCaptain(index)));
        }
        // Radio changes take the same route as card clicks, so both paths update only the stored
        // guid.
        group.OnChanged((int index) => selectCaptain(index));
        m_captainsList.Add(cards);
        group.Select(selectedIndex, false);
    }

    /// <summary>
    /// Resolves the index against the current captain list and stores that guid; an out-of-range
    /// index is ignored. Nothing is redrawn here, but the changed guid alters both signatures, so
    /// the next Refresh rebuilds the cards and requests.
    /// </summary>
    private void selectCaptain(int index) {
        IReadOnlyList<CaptainInfo> captains = m_service.Session.Captains;
        if (index < 0 || index >= captains.Count) { return; }
        m_selectedCaptainGuid = captains[index].PeerGuid;
    }

    /// <summary>
    /// Linear search by guid that returns -1 when it finds no match; the caller uses that to detect
    /// a captain who has left.
    /// </summary>
    private static int indexOfGuid(IReadOnlyList<CaptainInfo> captains, string wanted) {
        for (int i = 0; i < captains.Count; i++) {
            if (captains[i].PeerGuid == wanted) { return i; }
        }
        return -1;
    }

    /// <summary>
    /// The selected state is fixed when the card is built. This holds because any change of
    /// selection changes the captains signature and rebuilds every card. The card button and its
    /// radio share one onPicked callback.
    /// </summary>
    private UiComponent captainCard(CaptainInfo captain, RadioGroup group, System.Action onPicked) {
        string captainName = captain.Name;
        // The captain's hat stands in for a portrait.
        Icon icon = new Icon("Assets/Unity/UserInterface/MainMenu/NewGame/Hat_Captain.png");
        icon.Size(44.px());

        // A thin rule sits above the name, which separates the card's picture from its names.
        Panel rule = new Panel(isSolid: true);
        rule.Width(Percent.Hundred);
        rule.Height(1.px());

        // Shortened to fit the 104px card; the tooltip keeps the full name readable.
        Label name = new Label(shorten(captainName, 12).AsLoc());
        name.TinyFontSize();
        name.Tooltip(captainName.AsLoc());

        Radio radio = new Radio();
        radio.OnSelected(onPicked);
        group.Add(radio);

        Column column = new Column(6.px());
        column.AlignItemsCenter();
        column.Width(Percent.Hundred);
        column.Add(icon);
        column.Add(rule);
        column.Add(name);
        column.Add(radio);

        // The captain is chosen by clicking the card (or the radio inside): the card itself is the selection, the
        // radio just makes it read as one.
        bool isSelected = captain.PeerGuid == m_selectedCaptainGuid;
        Button card = new Button(Button.Area, onPicked);
        card.Width(104.px());
        card.Padding(8.px());
        card.Add(column);
        card.Tooltip(("Show what " + captainName + " needs.").AsLoc());
        card.Border(2.px(), isSelected ? SELECTED_BORDER : IDLE_BORDER);
        // The border lights up on hover and stays lit for the captain you have chosen.
        card.OnMouseEnterLeave(
            () => card.BorderColor(isSelected ? SELECTED_BORDER : HOVER_BORDER),
            () => card.BorderColor(isSelected ? SELECTED_BORDER : IDLE_BORDER));
        return card;
    }

    /// <summary>
    /// The signature covers product id, amount and partner for each entry, so a new or cleared
    /// entry rebuilds the whole list.
    /// </summary>
    private void refreshActivity() {
        IReadOnlyList<TradeLogEntry> activity = m_service.RecentActivity;
        List<string> lines = new List<string>();
        foreach (TradeLogEntry e in activity) { lines.Add($"{e.Product?.Id.Value}:{e.Delta}:{e.Other}"); }
        string signature = string.Join("|", lines);
        if (signature == m_lastActivity) { return; }
        m_lastActivity = signature;

        m_activityList.Clear();
        if (activity.Count == 0) {
            m_activityList.Add(emptyNote("Nothing traded yet."));
            return;
        }
        foreach (TradeLogEntry entry in activity) {
            m_activityList.Add(ledgerRow(entry));
        }
    }

    private UiComponent ledgerRow(TradeLogEntry entry) {
        Row row = new Row(6.px());
        row.AlignItemsCenter();
        row.Fill();
        if (entry.Product != null) {
            Icon icon = new Icon(entry.Product);
            icon.Size(18.px());
            row.Add(icon);
        }
        // Only a positive delta counts as received; a delta of -30 shows a red "-30" followed by
        // "to".
        bool received = entry.Delta > 0;
        // An entry with no product is drawn as a refusal from the named captain and skips the
        // amount and direction columns.
        if (entry.Product == null) {
            Label declined = new Label(("refused from " + entry.Other).AsLoc());
            declined.TinyFontSize();
            declined.Color(ColorRgba.Gray);
            row.Add(declined);
            return row;
        }
        // Fixed to four digits' width, so the amounts line up from row to row.
        Display amount = new Display();
        amount.MinDigits(4);
        amount.MinWidth(DIGITS_4_PX.px());
        amount.MaxWidth(DIGITS_4_PX.px());
        amount.SetValue($"{(received ? "+" : "-")}{System.Math.Abs(entry.Delta)}".AsLoc());
        amount.TextColor(received ? ColorRgba.Green : ColorRgba.Red);
        row.Add(amount);
        Label direction = new Label((received ? "from" : "to").AsLoc());
        direction.TinyFontSize();
        direction.Width(34.px());
        row.Add(direction);
        // A shortened, read-only field keeps long captain names from widening the row.
        TextField name = new TextField();
        name.Text(shorten(entry.Other, 18));
        name.Readonly(true);
        name.FlexGrow(1f);
        row.Add(name);
        return row;
    }

    /// <summary>
    /// Returns an empty string for null, and keeps a name that already fits. A 14-character name
    /// with maxChars 12 keeps 11 characters, trims trailing spaces and adds an ellipsis, giving at
    /// most 12. The Max keeps at least one character even when maxChars is 1 or less.
    /// </summary>
    private static string shorten(string name, int maxChars) {
        if (string.IsNullOrEmpty(name) || name.Length <= maxChars) { return name ?? string.Empty; }
        return name.Substring(0, System.Math.Max(maxChars - 1, 1)).TrimEnd() + "…";
    }

    private UiComponent emptyNote(string text) {
        Label label = new Label(text.AsLoc());
        label.TinyFontSize();
        return label;
    }

    /// <summary>
    /// Covers every partner regardless of selection, and records each line with the local available
    /// count. A change in stock therefore rebuilds the rows and refreshes the counts their Send
    /// buttons check. Sorting ordinally makes the signature independent of the order in which
    /// partners and lines arrive.
    /// </summary>
    private string describePartnerSignature(IReadOnlyList<PartnerRequests> partners) {
        List<string> entries = new List<string>();
        foreach (PartnerRequests captain in partners) {
            foreach (RequestLine line in captain.Lines) {
                ProductProto product = m_service.FindProduct(line.ProductId);
                int availableNow = product != null ? m_service.Goods.CountAvailable(product) : 0;
                entries.Add($"{captain.PeerGuid}:{line.ProductId}@{availableNow}");
            }
            // Marks a captain with no lines, so a captain who clears every request still changes
            // the signature.
            if (captain.Lines.Count == 0) { entries.Add(captain.PeerGuid + ":empty"); }
        }
        entries.Sort(System.StringComparer.Ordinal);
        return string.Join("|", entries);
    }
}
