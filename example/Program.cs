/*
 * Drives a StandInGame from the console. A background thread feeds trimmed input lines into a
 * blocking queue. The main loop runs every queued command, runs one game frame, then builds a text
 * picture of the windows, toolbar and stock, and prints it only when it differs from the last one
 * printed. While describe walks the windows through print and inline, each clickable or typable
 * component is appended to a list, so the number printed beside it is its one-based place in that
 * list. run looks numbers up in the list kept with the last printed picture, so a number always
 * means what the user last saw.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Mafi.Core.Buildings.Storages;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;

namespace HarbourParty.Example {
    /// <summary>
    /// Runs one captain's game in a terminal: prints the open window, the toolbar button and the
    /// stock whenever they change, and takes a command a line at a time:
    /// F4, toolbar, N (click thing N), N text (type into field N), quit.
    /// </summary>
    public static class Program {
        public static int Main(string[] args) {
            // --save and --seed fall back to Bay and 42 when missing or when given as the last
            // argument with no value after it; --no-dock and --headless are plain flags.
            string save = argument(args, "--save") ?? "Bay";
            string seed = argument(args, "--seed") ?? "42";
            var game = new StandInGame(save, seed, !args.Contains("--no-dock"), args.Contains("--headless"));

            // Lines are read off the loop's thread and handed to it; null marks the end of input.
            var commands = new BlockingCollection<string>();
            // Marked as background so a thread still blocked in ReadLine does not keep the process
            // alive once Main returns.
            new Thread(() => {
                string line;
                while ((line = Console.ReadLine()) != null) {
                    commands.Add(line.Trim());
                }
                commands.Add(null);
            }) { IsBackground = true }.Start();

            var numbered = new List<UiComponent>();
            string shown = null;
            while (true) {
                // TryTake never waits, so frames keep running with no input. All pending commands
                // run before the next frame.
                while (commands.TryTake(out string command)) {
                    // End of input and quit both end the same way: the game disposes the mod and
                    // the program exits with 0.
                    if (command == null || command == "quit") {
                        game.Dispose();
                        return 0;
                    }
                    run(game, command, numbered);
                }
                game.Frame();

                // A new list is filled on every describe. If the text is unchanged, the old list
                // is kept, so numbers still point at the components collected when that text was
                // printed.
                var next = new List<UiComponent>();
                string screen = describe(game, next);
                if (screen != shown) {
                    shown = screen;
                    numbered = next;
                    Console.WriteLine(screen);
                }
                Thread.Sleep(16);
            }
        }

        private static string argument(string[] args, string name) {
            int index = Array.IndexOf(args, name);
            // Returns the word that follows name. For {"--seed", "7"}, index 0 gives "7"; a name
            // that is missing or is the last argument gives null.
            return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
        }

        private static void run(StandInGame game, string command, List<UiComponent> numbered) {
            // Only F4 ignores case; toolbar and quit must match exactly. In a headless game UiRoot
            // is null and the key is dropped.
            if (command.Equals("F4", StringComparison.OrdinalIgnoreCase)) {
                game.UiRoot?.PressKey(KeyCode.F4);
                return;
            }
            if (command == "toolbar") {
                // Only the first toolbar button is ever clicked, and nothing happens without a
                // toolbar or without buttons.
                game.Toolbar?.Buttons.FirstOrDefault()?.Click();
                return;
            }
            // The split makes at most two parts, so typed text keeps its inner spaces: "3 hello
            // there" gives 3 and "hello there".
            string[] parts = command.Split(new[] { ' ' }, 2);
            // Numbers run from 1 to the list's count; 0, a negative number, a number past the end
            // or a non-number prints the help.
            if (!int.TryParse(parts[0], out int number) || number < 1 || number > numbered.Count) {
                Console.WriteLine("Commands: F4, toolbar, N (click N), N text (type into N), quit.");
                return;
            }
            // Only text fields, buttons and radios are numbered, so the default branch is reached
            // only by a text field given no text. ButtonText is a Button and takes that branch.
            switch (numbered[number - 1]) {
                case TextField field when parts.Length == 2:
                    field.Text(parts[1]);
                    break;
                case Button button:
                    button.Click();
                    break;
                case Radio radio:
                    radio.Click();
                    break;
                default:
                    Console.WriteLine("Thing " + number + " takes text: " + number + " <text>.");
                    break;
            }
        }

        private static string describe(StandInGame game, List<UiComponent> numbered) {
            var screen = new StringBuilder("----------------------------------------\n");
            if (game.UiRoot == null || game.UiRoot.OpenWindows.Count == 0) {
                screen.AppendLine("(no window open; F4 or toolbar opens Trade with Friends)");
            }
            // In a headless game UiRoot is null, and an empty list stands in so the loop is
            // skipped.
            foreach (Window window in game.UiRoot?.OpenWindows ?? new List<Window>()) {
                screen.AppendLine("[ " + window.Title + " ]");
                print(window.Body, "  ", screen, numbered);
            }
            foreach (var button in game.Toolbar?.Buttons ?? Enumerable.Empty<Mafi.Unity.Ui.Hud.ToolbarButton>()) {
                screen.AppendLine("Toolbar button '" + button.Title + "': " + (button.IsShown ? "shown" : "hidden"));
            }
            if (game.Dock != null) {
                // Only Iron, Wood, Coal and Gold with a positive quantity are listed; any other
                // product in the dock, such as Electricity, never shows.
                screen.AppendLine("Dock: " + string.Join(", ", new[] { game.Iron, game.Wood, game.Coal, game.Gold }
                    .Where(p => game.Dock.GetCargoQuantityOf(p).Value > 0)
                    .Select(p => game.Dock.GetCargoQuantityOf(p).Value + " " + p.Strings.Name)));
            }
            // Warehouses are shown counting from 1 in the order they were added; one with no
            // product assigned shows as empty.
            for (int i = 0; i < game.Warehouses.Count; i++) {
                Storage warehouse = game.Warehouses[i];
                screen.AppendLine("Warehouse " + (i + 1) + ": " + (warehouse.StoredProduct.HasValue
                    ? warehouse.CurrentQuantity.Value + " " + warehouse.StoredProduct.Value.Strings.Name
                    : "empty"));
            }
            return screen.ToString();
        }

        /// <summary>A titled panel indents what it holds; a row is one line.</summary>
        private static void print(UiComponent component, string indent, StringBuilder screen, List<UiComponent> numbered) {
            // A titled panel prints its header, then its children two spaces further in.
            if (component is PanelWithHeader panel) {
                screen.AppendLine(indent + "== " + panel.Title + " ==");
                foreach (UiComponent child in panel.Children) {
                    print(child, indent + "  ", screen, numbered);
                }
                return;
            }
            // Rows, buttons (cards included) and leaves become a single line through inline, and a
            // line that comes out empty is skipped. Because this check comes before the fallback,
            // a card's children join its line instead of getting lines of their own.
            if (component is Row || component is Button || component.Children.Count == 0) {
                string line = inline(component, numbered);
                if (line.Length > 0) {
                    screen.AppendLine(indent + line);
                }
                return;
            }
            // Any other container, such as a window body or column, adds no line or indent and
            // passes its children through.
            foreach (UiComponent child in component.Children) {
                print(child, indent, screen, numbered);
            }
        }

        private static string inline(UiComponent component, List<UiComponent> numbered) {
            // The order of the cases matters: Title before Label because a Title is a Label, the
            // read-only field before the general field, and ButtonText before Button. An icon
            // built from a path has no product and falls to default, which yields an empty string
            // since it has no children.
            switch (component) {
                case Title title:
                    return "# " + title.Text;
                case Label label:
                    return label.Text;
                case Icon icon when icon.Product != null:
                    return "{" + icon.Product.Strings.Name.TranslatedString + "}";
                case Display display:
                    return "[" + display.Text + "]";
                case TextField field when field.IsReadonly:
                    return field.GetText();
                case TextField field:
                    return number(field, numbered) + "field: " + field.GetText();
                case ButtonText button:
                    return number(button, numbered) + "<" + button.Text + ">";
                case Radio radio:
                    return number(radio, numbered) + (radio.IsSelected ? "(o)" : "( )");
                case Button card:
                    return number(card, numbered) + "card: " + children(card, numbered);
                default:
                    return children(component, numbered);
            }
        }

        private static string children(UiComponent component, List<UiComponent> numbered) {
            // Children are joined with two spaces and empty pieces are dropped. Nested components
            // are handled through inline recursively and are numbered in the order they are
            // walked.
            return string.Join("  ", component.Children.Select(child => inline(child, numbered)).Where(text => text.Length > 0));
        }

        private static string number(UiComponent component, List<UiComponent> numbered) {
            // The number returned is the component's one-based place in the list: the third
            // component added prints "3) ".
            numbered.Add(component);
            return numbered.Count + ") ";
        }
    }
}
