/*
 * Layer conditions and the skins window's click blocker. In process, each kind of condition is
 * checked against a context that matches it and one that does not; through the example host, a
 * layered pack's scene or crest layer is applied only in its scene or with its crest, and a click
 * on the game's menu button under the open skins window does nothing until the window is closed.
 */
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Exuvia.Tests
{
    public class ConditionTests
    {
        [Fact]
        public void EachKindMatchesItsContextOnly()
        {
            CondCtx Ctx(string crest, string scene) => new CondCtx { Crest = crest, Scene = scene, PackActive = n => n == "Moss" };
            (string json, CondCtx yes, CondCtx no)[] cases =
            {
                ("{\"crest\":\"Reaper\"}", Ctx("reaper", ""), Ctx("Hunter", "")),
                ("{\"scene\":[\"Town\",\"Cave\"]}", Ctx("", "cave"), Ctx("", "Cave_02")),
                ("{\"sceneContains\":\"cave\"}", Ctx("", "Deep_Cave_02"), Ctx("", "Town")),
                ("{\"packActive\":\"Moss\"}", Ctx("", ""), new CondCtx()),
            };
            foreach (var (json, yes, no) in cases)
            {
                CondNode node = Cond.Parse(JToken.Parse(json));
                Assert.True(node.Eval(yes, 0), json);
                Assert.False(node.Eval(no, 0), json);
            }
        }

        [Theory]
        [InlineData("{\"scene\":\"Cave\"}", "scene Town", "scene Cave")]
        [InlineData("{\"crest\":\"Reaper\"}", "crest Hunter", "crest Reaper")]
        public void LayerIsAppliedOnlyWhileItsConditionHolds(string when, string off, string on)
        {
            string game = Game.NewFolder();
            string sw = Path.Combine(game, "Skins", "Moss", "Stitchwork");
            Game.Png(Path.Combine(sw, "Sprites", "Knight", "atlas0", "idle_0.png"), 16, 32, 0, 0, 255);
            Game.Png(Path.Combine(sw, "Sets", "Dark", "Sprites", "Knight", "atlas0", "idle_0.png"), 16, 32, 255, 0, 0);
            File.WriteAllText(Path.Combine(sw, "conditions.json"), "{\"sets\":[{\"name\":\"Dark\",\"when\":" + when + "}]}");
            Game.Config(game, "elratra.exuvia.stitch.txt", "Moss\n");
            string o = Game.Run(game, off, "frames 40", "show", on, "frames 40", "show");
            Assert.Contains("frame Knight/idle_0: Exuvia Knight 0 16x32 pixel(0,0)=RGBA(0, 0, 255, 255)", o.Substring(0, o.IndexOf("> " + on)));
            Assert.Contains("frame Knight/idle_0: Exuvia Knight 0 16x32 pixel(0,0)=RGBA(255, 0, 0, 255)", Game.After(o, "show"));
        }

        [Fact]
        public void OpenWindowTakesTheClickMeantForTheMenuUnderIt()
        {
            string o = Game.Run(Game.NewFolder(), "main", "key Backslash", "click Start", "key Backslash", "click Start");
            int closed = o.LastIndexOf("> key Backslash");
            Assert.DoesNotContain("game: Start pressed", o.Substring(0, closed));
            Assert.Contains("game: Start pressed", o.Substring(closed));
        }
    }
}
