/*
 * Sprites on the game's SpriteRenderer and UI Image objects, through the example host: a layered
 * pack's Sprites/T2D pictures stand in for them, stay while the game sets its own sprite again,
 * reach an object switched on later, and go back when the pack is off.
 */
using System.IO;
using Xunit;

namespace Exuvia.Tests
{
    public class T2DEngineTests
    {
        /// <summary>A game folder with the layered pack "Moss" on, holding a picture for the sign, the icon and the lantern.</summary>
        static string Moss()
        {
            string game = Game.NewFolder();
            string t2d = Path.Combine(game, "Skins", "Moss", "Stitchwork", "Sprites", "T2D");
            Game.Png(Path.Combine(t2d, "sign_tex.png"), 32, 32, 0, 255, 0);
            Game.Png(Path.Combine(t2d, "icon_tex.png"), 32, 32, 0, 0, 255);
            Game.Png(Path.Combine(t2d, "lantern_tex.png"), 32, 32, 255, 0, 255);
            Game.Config(game, "elratra.exuvia.stitch.txt", "Moss\n");
            return game;
        }

        [Fact]
        public void ImageIsSwappedAndGivenBackWhenThePackIsOff()
        {
            string game = Moss();
            string o = Game.Run(game, "frames 40", "show", "key Backslash", "click Disable all", "frames 20", "show");
            Assert.DoesNotContain("Moss", File.ReadAllText(Path.Combine(game, "BepInEx", "config", "elratra.exuvia.stitch.txt")));
            Assert.Contains("image Icon: Exuvia T2D icon_tex 32x32 pixel(0,0)=RGBA(0, 0, 255, 255)", o.Substring(0, o.IndexOf("> key")));
            Assert.Contains("image Icon: icon_tex 32x32 pixel(0,0)=RGBA(50, 200, 50, 255)", Game.After(o, "show"));
        }

        [Fact]
        public void SpriteStaysSwappedWhileTheGameSetsItsOwnEveryFrame()
        {
            string o = Game.After(Game.Run(Moss(), "frames 40", "show"), "show");
            Assert.Contains("sprite Sign: Exuvia T2D sign_tex 32x32 pixel(0,0)=RGBA(0, 255, 0, 255)", o);
        }

        [Fact]
        public void ObjectSwitchedOnLaterIsSwapped()
        {
            string o = Game.After(Game.Run(Moss(), "frames 40", "scene Cave", "frames 5", "show"), "show");
            Assert.Contains("sprite Lantern: Exuvia T2D lantern_tex 32x32 pixel(0,0)=RGBA(255, 0, 255, 255)", o);
        }
    }
}
