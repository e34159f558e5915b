/*
 * Starts a trade-with-friends service on the first render update, then adds a movable window to
 * reach it when a user interface exists. It builds a WorldGoods view from the entities and trade
 * dock managers, then passes it to PartyService with the protos database, the game loop, a version
 * string, a mod-set fingerprint and a save key. FriendsWindow hosts the trade tab content,
 * refreshes it every render update while open, and polls a toolbar controller so its button
 * appears only when the Trade Dock is unlocked. Startup failures are logged rather than thrown,
 * and Dispose shuts the service down.
 */
using System;
using Mafi;
using Mafi.Collections;
using Mafi.Core;
using Mafi.Core.Buildings.Cargo;
using Mafi.Core.Entities;
using Mafi.Core.Game;
using Mafi.Core.GameLoop;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using Mafi.Localization;
using Mafi.Unity;
using Mafi.Unity.InputControl;
using Mafi.Unity.Ui.Hud;
using Mafi.Unity.UiToolkit;
using UnityEngine;
using HarbourParty.Protocol;
using HarbourParty.Sync;
using HarbourParty.Ui;

namespace HarbourParty {
    /// <summary>
    /// Mod entry point that holds the service and window it creates; the game calls the
    /// registration and initialization members, and all real work happens later on the render
    /// thread.
    /// </summary>
    public sealed class HarbourPartyMod : IMod, IDisposable {
        public ModManifest Manifest { get; }

        public bool IsUiOnly { get => false; }

        public Option<IConfig> ModConfig { get; set; }

        public ModJsonConfig JsonConfig { get; }

        private PartyService m_partyService;
        private FriendsWindow m_friendsWindow;
        /// <summary>
        /// Kept from Initialize so the deferred startup can unsubscribe itself and pass the loop to
        /// the service and window.
        /// </summary>
        private IGameLoopEvents m_gameLoop;
        private DependencyResolver m_resolver;

        /// <summary>
        /// Only stores the manifest and creates the JSON config; no game services are resolved this
        /// early.
        /// </summary>
        public HarbourPartyMod(ModManifest manifest) {
            Manifest = manifest;
            JsonConfig = new ModJsonConfig(this);
            Log.Info($"HarbourParty {manifest.Version}: constructed");
        }

        public void RegisterPrototypes(ProtoRegistrator registrator) {
            Log.Info("HarbourParty: registering prototypes");
            registrator.RegisterAllProducts();
        }

        /// <summary>
        /// Nothing is registered with the resolver; every object the mod needs is built by hand
        /// after Initialize.
        /// </summary>
        public void RegisterDependencies(DependencyResolverBuilder depBuilder, ProtosDb protosDb, bool gameWasLoaded) {
        }

        public void EarlyInit(DependencyResolver resolver) {
        }

        public void Initialize(DependencyResolver resolver, bool gameWasLoaded) {
            m_gameLoop = resolver.Resolve<IGameLoopEvents>();
            m_resolver = resolver;
            // Registered as non-saveable, so the subscription is not written into save data; the
            // handler removes itself on its first call.
            m_gameLoop.RenderUpdate.AddNonSaveable(this, onFirstRenderUpdate);
        }

        // PartyService and the Friends window are created lazily on the first
        // render update rather than in Initialize. Without a user interface
        // nothing is started. If anything here throws we log and continue,
        // because a failing mod must never take the game down with it.
        private void onFirstRenderUpdate(GameTime time) {
            // Unsubscribing first means startup is attempted only once, even if it fails further
            // down.
            m_gameLoop.RenderUpdate.RemoveNonSaveable(this, onFirstRenderUpdate);

            if (!hasUserInterface(m_resolver)) {
                Log.Info("HarbourParty: no user interface, skipping the party service.");
                return;
            }

            try {
                var worldGoods = new HarbourParty.Sync.WorldGoods(
                    m_resolver.Resolve<IEntitiesManager>(),
                    m_resolver.Resolve<TradeDockManager>());

                // Built before the UI because FriendsWindow needs the service; if this throws, the
                // catch below skips the window entirely.
                m_partyService = new PartyService(
                    m_resolver.Resolve<ProtosDb>(),
                    worldGoods,
                    m_gameLoop,
                    "0.8.6a",
                    buildModSetFingerprint(m_resolver),
                    buildSaveKey(m_resolver));

                // tryCreateUi has its own catch, so a UI failure leaves the already-started
                // service running.
                tryCreateUi(m_resolver, m_gameLoop);
            }
            catch (Exception e) {
                Log.Warning($"HarbourParty: failed to start ({e.GetType().Name}: {e.Message}). The game is unaffected.");
            }
        }

        // Headless server: the UI root does not exist. Any failure to resolve
        // it is treated as having no user interface.
        private static bool hasUserInterface(DependencyResolver resolver) {
            try {
                // A resolver that throws, as well as one that returns null, counts as headless.
                return resolver.Resolve<UiRoot>() != null;
            }
            catch (Exception) {
                return false;
            }
        }

        // Constructs the Friends window. Any failure is caught and logged,
        // which is expected in a headless game.
        private void tryCreateUi(DependencyResolver resolver, IGameLoopEvents gameLoop) {
            try {
                var uiRoot = resolver.Resolve<UiRoot>();
                // Checked again because tryCreateUi resolves the root afresh.
                if (uiRoot == null) {
                    Log.Info("HarbourParty: no UI root, running headless without the Friends window.");
                    return;
                }

                // The toolbar may be null here, in which case the window is still usable through
                // its shortcut key.
                m_friendsWindow = new FriendsWindow(
                    m_partyService,
                    resolver.Resolve<ProtosDb>(),
                    resolver.Resolve<UnlockedProtosDbForUi>(),
                    uiRoot,
                    gameLoop,
                    tryResolveToolbar(resolver),
                    uiRoot.AssetsDb);
            }
            catch (Exception e) {
                Log.Info($"HarbourParty: Friends window not created ({e.GetType().Name}: {e.Message}). This is expected in a headless game.");
            }
        }

        // The toolbar is where the Trade with Friends button lives. When it
        // cannot be resolved, the Friends window is created without a toolbar
        // button.
        private ToolbarHud tryResolveToolbar(DependencyResolver resolver) {
            try {
                return resolver.Resolve<ToolbarHud>();
            }
            catch (Exception e) {
                Log.Info($"HarbourParty: no toolbar available ({e.GetType().Name}).");
                return null;
            }
        }

        // Identifies the save by combining the game name with the master
        // random seed. Falls back to "default" when either cannot be resolved.
        private string buildSaveKey(DependencyResolver resolver) {
            try {
                // A null config gives a placeholder, so a game named Bay with seed 7 yields
                // "Bay-7", and a missing name config yields "game-7".
                var gameName = resolver.Resolve<Mafi.Core.Game.GameNameConfig>()?.GameName ?? "game";
                var seed = resolver.Resolve<Mafi.Core.RandomSeedConfig>()?.MasterRandomSeed ?? "seed";
                return $"{gameName}-{seed}";
            }
            catch (Exception e) {
                Log.Info($"HarbourParty: could not identify the save ({e.GetType().Name}); needs will be shared.");
                // Every save that lands here shares the same key, which is why the log line warns
                // that needs will be shared.
                return "default";
            }
        }

        /// <summary>
        /// Identifies the enabled mod set; currently the id of this mod.
        /// </summary>
        private string buildModSetFingerprint(DependencyResolver resolver) {
            return Manifest.Id;
        }

        public void MigrateJsonConfig(VersionSlim savedVersion, Dict<string, object> savedValues) {
        }

        public void Dispose() {
            // Null-conditional and followed by clearing the field, so Dispose is harmless when
            // startup never ran or when called twice.
            m_partyService?.Shutdown();
            m_partyService = null;
            m_friendsWindow = null;
        }
    }

    namespace Ui {
        using Mafi.Unity.UiToolkit;
        using Mafi.Unity.UiToolkit.Component;
        using Mafi.Unity.UiToolkit.Library;
        using Mafi.Unity.UiStatic.Toolbar;
        using Mafi.Base;
        using Mafi.Unity.Ui.Hud;

        /// <summary>
        /// Hosts the trade tab content in its own window, opened from a button
        /// in the toolbar or with its shortcut key.
        /// <para>
        /// The toolbar button is shown only when the Trade Dock is unlocked
        /// for the local player.
        /// </para>
        /// </summary>
        public sealed class FriendsWindow {
            /// <summary>
            /// The key that opens this window.
            /// </summary>
            private const KeyCode TOGGLE_KEY = KeyCode.F4;

            /// <summary>
            /// Preferred icon; the fallback path is used when the assets database is null or does
            /// not contain this asset.
            /// </summary>
            private const string ICON_PATH = "Assets/HarbourParty/Wheel.png";
            private const string FALLBACK_ICON_PATH = "Assets/Unity/UserInterface/Toolbar/CargoShip.svg";
            /// <summary>
            /// Sort position handed to the toolbar when the button is added.
            /// </summary>
            private const float TOOLBAR_ORDER = 430f;

            private readonly UiRoot m_uiRoot;
            private readonly Window m_window;
            private readonly TradeTabContent m_content;
            private readonly UnlockedProtosDbForUi m_unlockedProtos;
            private readonly ProtosDb m_protosDb;
            /// <summary>
            /// Stays null when there is no toolbar or the controller cannot be built;
            /// onRenderUpdate tolerates that.
            /// </summary>
            private FriendsToolbarController m_controller;
            private readonly string m_iconPath;

            public FriendsWindow(
                PartyService service,
                ProtosDb protosDb,
                UnlockedProtosDbForUi unlockedProtos,
                UiRoot uiRoot,
                IGameLoopEvents gameLoop,
                ToolbarHud toolbar,
                AssetsDb assetsDb) {
                m_uiRoot = uiRoot;
                m_protosDb = protosDb;
                m_unlockedProtos = unlockedProtos;
                // Created before the window so its root element can be added to the window body
                // below.
                m_content = new TradeTabContent(service, protosDb, unlockedProtos);
                m_iconPath = assetsDb != null && assetsDb.ContainsAsset(ICON_PATH)
                    ? ICON_PATH
                    : FALLBACK_ICON_PATH;

                m_window = new Window("Trade with Friends".AsLoc(), false);
                m_window.MakeMovableAndEnablePositionSaving();
                // The same F4 binding is also handed to the toolbar button, so both paths show one
                // shortcut.
                m_window.ShortcutToShow(KeyBindings.FromKey(KbCategory.Window, ShortcutMode.Game, TOGGLE_KEY));
                m_window.WindowSize(520.px(), Px.Auto).WindowMaxHeight(Percent.Eighty);
                m_window.Body.Add(m_content.Root);

                // The window subscribes for its whole lifetime; refreshing and visibility polling
                // both run from this handler.
                gameLoop.RenderUpdate.AddNonSaveable(this, onRenderUpdate);
                tryAddToolbarButton(toolbar);
            }

            private void tryAddToolbarButton(ToolbarHud toolbar) {
                if (toolbar == null) {
                    Log.Warning("HarbourParty: no toolbar, the Trade with Friends button cannot be added.");
                    return;
                }
                try {
                    // Open and Close are passed as delegates, and the visibility predicate is
                    // evaluated once inside the controller constructor.
                    m_controller = new FriendsToolbarController(Open, Close, isTradeDockUnlocked);
                    toolbar.AddMainMenuButton(
                        "Trade with Friends".AsLoc(),
                        m_controller,
                        m_iconPath,
                        TOOLBAR_ORDER,
                        _ => KeyBindings.FromKey(KbCategory.Window, ShortcutMode.Game, TOGGLE_KEY));
                    Log.Info($"HarbourParty: added the Trade with Friends toolbar button ({TOGGLE_KEY}).");
                }
                catch (Exception e) {
                    Log.Warning($"HarbourParty: could not add the toolbar button ({e.GetType().Name}: {e.Message}).");
                }
            }

            /// <summary>
            /// Runs every frame; content refresh is limited to when the window is open to avoid
            /// rebuilding hidden UI.
            /// </summary>
            private void onRenderUpdate(GameTime time) {
                m_controller?.RefreshVisibility();
                if (m_window.IsOpen) {
                    m_content.Refresh();
                }
            }

            /// <summary>
            /// Shows the button only when the Trade Dock is unlocked, or when
            /// that cannot be determined.
            /// </summary>
            private bool isTradeDockUnlocked() {
                // Without unlock data the button is shown rather than hidden.
                if (m_unlockedProtos == null) {
                    return true;
                }
                // If the Trade Dock proto is missing from the database the result is also true, so
                // the button is hidden only when the dock is known and locked.
                return m_protosDb.TryGetProto<TradeDockProto>(Ids.Buildings.TradeDock, out TradeDockProto dock)
                    ? m_unlockedProtos.IsUnlocked(dock)
                    : true;
            }

            public void Open() {
                // Guarded so repeated activation from the toolbar or the shortcut never opens the
                // window twice.
                if (!m_window.IsOpen) {
                    m_window.Open(m_uiRoot, UiLayer.GENERAL);
                }
            }

            public void Close() {
                // Likewise a no-op when already closed.
                if (m_window.IsOpen) {
                    m_window.Close();
                }
            }

            /// <summary>
            /// Adapts <see cref="Open"/>/<see cref="Close"/> to the game's
            /// toolbar controller contract, and reports whether the button
            /// should be shown.
            /// </summary>
            private sealed class FriendsToolbarController : IToolbarItemController, IUnityInputController {
                private readonly Action m_open;
                private readonly Action m_close;
                private readonly Func<bool> m_isVisible;
                /// <summary>
                /// Last visibility reported to listeners; compared each frame to detect changes.
                /// </summary>
                private bool m_lastVisible;
                /// <summary>
                /// Backing delegate for VisibilityChanged, exposed through explicit add and remove
                /// accessors.
                /// </summary>
                private Action<IToolbarItemController> m_visibilityChanged;

                public FriendsToolbarController(Action open, Action close, Func<bool> isVisible) {
                    m_open = open;
                    m_close = close;
                    m_isVisible = isVisible;
                    // Seeding with the current value means the first RefreshVisibility raises
                    // nothing unless the state has actually changed since construction.
                    m_lastVisible = isVisible();
                }

                public ControllerConfig Config { get => ControllerConfig.Window; }

                /// <summary>
                /// Evaluated live on each read rather than returning m_lastVisible.
                /// </summary>
                public bool IsVisible { get => m_isVisible(); }

                public bool DeactivateShortcutsIfNotVisible { get => false; }

                public event Action<IToolbarItemController> VisibilityChanged {
                    add { m_visibilityChanged += value; }
                    remove { m_visibilityChanged -= value; }
                }

                /// <summary>
                /// Example: the dock is locked at construction, so m_lastVisible is false; once it
                /// unlocks, visible is true, the field is updated and the event fires once; later
                /// frames see equal values and return early.
                /// </summary>
                public void RefreshVisibility() {
                    bool visible = m_isVisible();
                    if (visible == m_lastVisible) {
                        return;
                    }
                    m_lastVisible = visible;
                    m_visibilityChanged?.Invoke(this);
                }

                /// <summary>
                /// Toolbar activation opens the window through the delegate supplied by
                /// FriendsWindow.
                /// </summary>
                public void Activate() {
                    m_open();
                }

                public void Deactivate() {
                    m_close();
                }

                public bool InputUpdate() {
                    return false;
                }
            }
        }
    }
}
