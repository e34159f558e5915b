// Stands in for the game's API (UI root, input, toolbar and UI toolkit): a plain replacement with
// the members HarbourParty calls. Components keep their children, texts, values and actions so a
// host can read what a window shows, click, type and press a key; styling and layout calls are
// accepted and do nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using Mafi.Core.Products;
using Mafi.Localization;
using Mafi.Unity.InputControl;
using Mafi.Unity.UiStatic.Toolbar;
using Mafi.Unity.UiToolkit;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;

namespace Mafi.Unity {
    public sealed class AssetsDb {
        private readonly HashSet<string> m_paths;

        public AssetsDb(params string[] paths) { m_paths = new HashSet<string>(paths); }

        public bool ContainsAsset(string path) => m_paths.Contains(path);
    }

    /// <summary>
    /// The game's user interface: the windows open in it, and the keys pressed on it. A key reaches
    /// the windows given a shortcut since this root was made, other than those opened in another.
    /// </summary>
    public sealed class UiRoot {
        private readonly int m_firstWindow = Window.RegisteredCount;
        internal readonly List<Window> m_openWindows = new List<Window>();

        public UiRoot(AssetsDb assetsDb) { AssetsDb = assetsDb; }

        public AssetsDb AssetsDb { get; }

        public IReadOnlyList<Window> OpenWindows => m_openWindows;

        /// <summary>Toggles each window of this user interface whose shortcut is this key.</summary>
        public void PressKey(KeyCode key) {
            foreach (Window window in Window.WithShortcut(key, m_firstWindow)) {
                if (window.Root != null && window.Root != this) {
                    continue;
                }
                if (window.IsOpen) {
                    window.Close();
                }
                else {
                    window.Open(this, UiLayer.GENERAL);
                }
            }
        }
    }
}

namespace Mafi.Unity.InputControl {
    public enum KbCategory { Window }

    public enum ShortcutMode { Game }

    public sealed class ShortcutsManager { }

    public sealed class KeyBindings {
        public KeyCode Key { get; }

        private KeyBindings(KeyCode key) { Key = key; }

        public static KeyBindings FromKey(KbCategory category, ShortcutMode mode, KeyCode key) => new KeyBindings(key);
    }

    public sealed class ControllerConfig {
        public static readonly ControllerConfig Window = new ControllerConfig();
    }

    public interface IUnityInputController {
        ControllerConfig Config { get; }

        void Activate();
        void Deactivate();
        bool InputUpdate();
    }
}

namespace Mafi.Unity.UiStatic.Toolbar {
    public interface IToolbarItemController : IUnityInputController {
        bool IsVisible { get; }
        bool DeactivateShortcutsIfNotVisible { get; }

        event Action<IToolbarItemController> VisibilityChanged;
    }
}

namespace Mafi.Unity.Ui.Hud {
    /// <summary>A toolbar button: shown while its controller is visible; a click toggles the controller.</summary>
    public sealed class ToolbarButton {
        private readonly IToolbarItemController m_controller;
        private bool m_active;

        internal ToolbarButton(string title, string iconPath, IToolbarItemController controller) {
            Title = title;
            IconPath = iconPath;
            m_controller = controller;
            IsShown = controller.IsVisible;
            controller.VisibilityChanged += c => IsShown = c.IsVisible;
        }

        public string Title { get; }
        public string IconPath { get; }
        public bool IsShown { get; private set; }

        /// <summary>A hidden button cannot be clicked.</summary>
        public void Click() {
            if (!IsShown) {
                return;
            }
            if (m_active) {
                m_controller.Deactivate();
            }
            else {
                m_controller.Activate();
            }
            m_active = !m_active;
        }
    }

    public sealed class ToolbarHud {
        private readonly List<ToolbarButton> m_buttons = new List<ToolbarButton>();

        public IReadOnlyList<ToolbarButton> Buttons => m_buttons;

        public void AddMainMenuButton(LocStrFormatted title, IToolbarItemController controller, string iconPath,
                                      float order, Func<ShortcutsManager, KeyBindings> shortcut) {
            m_buttons.Add(new ToolbarButton(title.Value, iconPath, controller));
        }
    }
}

namespace Mafi.Unity.UiToolkit {
    public enum UiLayer { GENERAL }
}

namespace Mafi.Unity.UiToolkit.Component {
    // Sizes lay the UI out only, which draws nothing here.
    public readonly struct Px {
        public static Px Auto => default;
    }

    public readonly struct Percent {
        public static Percent Hundred => default;
        public static Percent Eighty => default;
    }

    public static class PxExtensions {
        public static Px px(this int value) => default;
    }

    public class UiComponent {
        protected readonly List<UiComponent> m_children = new List<UiComponent>();

        public virtual IReadOnlyList<UiComponent> Children => m_children;

        public void Add(UiComponent child) { m_children.Add(child); }

        public void Clear() { m_children.Clear(); }

        public void Padding(Px padding) { }
        public void Width(Px width) { }
        public void Width(Percent width) { }
        public void Height(Px height) { }
        public void MinWidth(Px width) { }
        public void MaxWidth(Px width) { }
        public void FlexGrow(float grow) { }
        public void AlignItemsCenter() { }
        public void Fill() { }
        public void TinyFontSize() { }
        public void Tooltip(LocStrFormatted tooltip) { }
    }

    public class Column : UiComponent {
        public Column() { }

        public Column(Px gap) { }
    }

    public sealed class Row : UiComponent {
        public Row(Px gap) { }
    }

    public sealed class ScrollColumn : Column { }

    public sealed class Panel : UiComponent {
        public Panel(bool isSolid = false) { }
    }

    public class Label : UiComponent {
        public Label(LocStrFormatted text) { Text = text.Value; }

        public string Text { get; private set; }

        public void Value(LocStrFormatted text) { Text = text.Value; }

        public void Color(ColorRgba color) { }
    }

    public sealed class Title : Label {
        public Title(LocStrFormatted text) : base(text) { }
    }

    public sealed class Display : UiComponent {
        public string Text { get; private set; }

        public void SetValue(LocStrFormatted value) { Text = value.Value; }

        public void MinDigits(int digits) { }
        public void Large() { }
        public void TextColor(ColorRgba color) { }
    }

    public sealed class Icon : UiComponent {
        public Icon(ProductProto product) { Product = product; }

        public Icon(string path) { Path = path; }

        public ProductProto Product { get; }
        public string Path { get; }

        public void Size(Px size) { }
    }

    public sealed class TextField : UiComponent {
        private string m_text = string.Empty;

        public bool IsReadonly { get; private set; }

        public void Text(string text) { m_text = text; }

        public string GetText() => m_text;

        public void Readonly(bool isReadonly) { IsReadonly = isReadonly; }
    }

    public sealed class ButtonStyle { }

    public class Button : UiComponent {
        public static readonly ButtonStyle General = new ButtonStyle();
        public static readonly ButtonStyle Primary = new ButtonStyle();
        public static readonly ButtonStyle Area = new ButtonStyle();

        private readonly Action m_onClick;

        public Button(ButtonStyle style, Action onClick) { m_onClick = onClick; }

        public void Click() { m_onClick?.Invoke(); }

        public void Border(Px width, ColorRgba color) { }
        public void BorderColor(ColorRgba color) { }
        public void OnMouseEnterLeave(Action onEnter, Action onLeave) { }
    }

    public sealed class ButtonText : Button {
        public ButtonText(ButtonStyle style, LocStrFormatted text, Action onClick) : base(style, onClick) { Text = text.Value; }

        public string Text { get; }
    }

    public sealed class Radio : UiComponent {
        private Action m_onSelected;
        internal RadioGroup m_group;

        public bool IsSelected { get; internal set; }

        public void OnSelected(Action onSelected) { m_onSelected = onSelected; }

        public void Click() {
            m_group?.Select(m_group.IndexOf(this), true);
            m_onSelected?.Invoke();
        }
    }

    public sealed class RadioGroup {
        private readonly List<Radio> m_radios = new List<Radio>();
        private Action<int> m_onChanged;

        public void Add(Radio radio) {
            radio.m_group = this;
            m_radios.Add(radio);
        }

        internal int IndexOf(Radio radio) => m_radios.IndexOf(radio);

        public void OnChanged(Action<int> onChanged) { m_onChanged = onChanged; }

        public void Select(int index, bool notify) {
            for (int i = 0; i < m_radios.Count; i++) {
                m_radios[i].IsSelected = i == index;
            }
            if (notify) {
                m_onChanged?.Invoke(index);
            }
        }
    }
}

namespace Mafi.Unity.UiToolkit.Library {
    public sealed class PanelWithHeader : UiComponent {
        public PanelWithHeader(LocStrFormatted title) { Title = title.Value; }

        public string Title { get; }

        public void TitleTooltip(LocStrFormatted tooltip) { }

        public void BodyAdd(UiComponent body) { Add(body); }
    }

    /// <summary>A window; one with a shortcut opens on that key, and closes on it when open.</summary>
    public sealed class Window : UiComponent {
        private static readonly List<Window> s_withShortcut = new List<Window>();
        private KeyBindings m_shortcut;

        public Window(LocStrFormatted title, bool unused) {
            Title = title.Value;
            Add(Body);
        }

        public string Title { get; }
        public Column Body { get; } = new Column();
        public bool IsOpen { get; private set; }
        public Mafi.Unity.UiRoot Root { get; private set; }

        internal static int RegisteredCount {
            get { lock (s_withShortcut) { return s_withShortcut.Count; } }
        }

        /// <summary>The windows given this key since the first of them, in the order they got it.</summary>
        internal static List<Window> WithShortcut(KeyCode key, int first) {
            lock (s_withShortcut) {
                return s_withShortcut.Skip(first).Where(w => w.m_shortcut.Key == key).ToList();
            }
        }

        public void ShortcutToShow(KeyBindings keys) {
            m_shortcut = keys;
            lock (s_withShortcut) { s_withShortcut.Add(this); }
        }

        public void Open(Mafi.Unity.UiRoot root, UiLayer layer) {
            Root = root;
            IsOpen = true;
            root.m_openWindows.Add(this);
        }

        public void Close() {
            IsOpen = false;
            Root?.m_openWindows.Remove(this);
        }

        public Window WindowSize(Px width, Px height) => this;
        public Window WindowMaxHeight(Percent height) => this;
        public void MakeMovableAndEnablePositionSaving() { }
    }
}

namespace Mafi.Unity.Ui.Library {
    /// <summary>
    /// Picks several products: each current product with a button that removes it, then each
    /// product of the full list (less the current ones when hideAddedProducts) with a button that
    /// adds it. Drawn anew each time it is read.
    /// </summary>
    public sealed class MultipleProductsPickerUi : UiComponent {
        private readonly Func<IEnumerable<ProductProto>> m_allProducts;
        private readonly Func<IEnumerable<ProductProto>> m_currentProducts;
        private readonly Action<ProductProto> m_onAdd;
        private readonly Action<ProductProto> m_onRemove;
        private readonly bool m_hideAddedProducts;

        public MultipleProductsPickerUi(Func<IEnumerable<ProductProto>> allProducts, Func<IEnumerable<ProductProto>> currentProducts,
                                        Action<ProductProto> onAdd, Action<ProductProto> onRemove, LocStrFormatted title,
                                        ButtonStyle buttonStyle, bool pickThreshold = false, bool pickGoTo = false,
                                        bool hideAddedProducts = false) {
            m_allProducts = allProducts;
            m_currentProducts = currentProducts;
            m_onAdd = onAdd;
            m_onRemove = onRemove;
            m_hideAddedProducts = hideAddedProducts;
        }

        public override IReadOnlyList<UiComponent> Children {
            get {
                Clear();
                List<ProductProto> current = m_currentProducts().ToList();
                foreach (ProductProto product in current) {
                    Add(new ButtonText(Button.General, ("Remove " + product.Strings.Name).AsLoc(), () => m_onRemove(product)));
                }
                foreach (ProductProto product in m_allProducts()) {
                    if (!m_hideAddedProducts || !current.Contains(product)) {
                        Add(new ButtonText(Button.General, ("Add " + product.Strings.Name).AsLoc(), () => m_onAdd(product)));
                    }
                }
                return m_children;
            }
        }
    }
}
