using System.Collections.Generic;
using System.Linq;
using HarbourParty.Example;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using Xunit;

namespace HarbourParty.Tests {
    /// <summary>The mod's tests bind its fixed ports, so they run one at a time.</summary>
    [CollectionDefinition("mod", DisableParallelization = true)]
    public sealed class ModCollection { }

    /// <summary>What a player does and sees in the games that a test plays.</summary>
    internal static class Play {
        public static void Until(System.Func<bool> condition, params StandInGame[] games) {
            Wait.Until(condition, () => { foreach (StandInGame game in games) game.Frame(); });
        }

        /// <summary>A captain's game, started, with the Friends window opened by its toolbar button.</summary>
        public static StandInGame Open(string save, string seed = "1") {
            var game = new StandInGame(save, seed);
            game.Frame();
            game.Toolbar.Buttons[0].Click();
            return game;
        }

        /// <summary>Two captains on one network, each with the Friends window open, paired.</summary>
        public static (StandInGame, StandInGame) Pair(string saveA, string saveB, bool dockB = true) {
            StandInGame a = Open(saveA);
            var b = new StandInGame(saveB, "1", dockB);
            b.Frame();
            b.UiRoot.PressKey(UnityEngine.KeyCode.F4);
            try {
                Until(() => Cards(a).Count == 1 && Cards(b).Count == 1, a, b);
            }
            catch {
                a.Dispose();
                b.Dispose();
                throw;
            }
            return (a, b);
        }

        public static IEnumerable<UiComponent> All(UiComponent component) {
            yield return component;
            foreach (UiComponent child in component.Children) {
                foreach (UiComponent inner in All(child)) yield return inner;
            }
        }

        public static PanelWithHeader Section(StandInGame game, string title) {
            return All(game.UiRoot.OpenWindows.Single()).OfType<PanelWithHeader>().Single(p => p.Title == title);
        }

        public static List<string> Texts(UiComponent component) {
            return All(component).OfType<Label>().Select(label => label.Text).ToList();
        }

        public static List<Button> Cards(StandInGame game) {
            return All(Section(game, "Captains Online")).OfType<Button>().ToList();
        }

        public static ButtonText Button(UiComponent component, string text) {
            return All(component).OfType<ButtonText>().First(button => button.Text == text);
        }

        /// <summary>The row under Requests for one product the selected captain needs.</summary>
        public static Row RequestRow(StandInGame game, string product) {
            return All(Section(game, "Requests")).OfType<Row>().First(row => row.Children.OfType<Label>().Any(l => l.Text == product));
        }

        /// <summary>Types an offer into a request row and clicks its Send button.</summary>
        public static void Send(StandInGame game, string product, string amount) {
            Row row = RequestRow(game, product);
            All(row).OfType<TextField>().Single().Text(amount);
            Button(row, "Send").Click();
        }

        /// <summary>The trade log's rows, newest first, as "amount direction captain".</summary>
        public static List<string> Log(StandInGame game) {
            return All(Section(game, "Trade Log")).OfType<Row>().Where(row => All(row).Any(c => c is Display || c is Label))
                .Select(row => string.Join(" ", All(row).Select(c => c is Display d ? d.Text : c is Label l ? l.Text : c is TextField f ? f.GetText() : null)
                    .Where(text => text != null))).ToList();
        }

        /// <summary>The result line under Requests.</summary>
        public static string Result(StandInGame game) {
            return ((Label)game.UiRoot.OpenWindows.Single().Body.Children[0].Children[2]).Text;
        }
    }
}
