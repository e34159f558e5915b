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

        /// <summary>Two captains on one network, each with the Friends window open, paired.</summary>
        public static (StandInGame, StandInGame) Pair(string saveA, string saveB, bool dockB = true) {
            var a = new StandInGame(saveA, "1");
            var b = new StandInGame(saveB, "1", dockB);
            a.Frame();
            b.Frame();
            a.Toolbar.Buttons[0].Click();
            b.Toolbar.Buttons[0].Click();
            Until(() => Cards(a).Count == 1 && Cards(b).Count == 1, a, b);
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

        /// <summary>The result line under Requests.</summary>
        public static string Result(StandInGame game) {
            return ((Label)game.UiRoot.OpenWindows.Single().Body.Children[0].Children[2]).Text;
        }
    }
}
