/*
 * Hot reload through the example host: a picture of an enabled pack changed while the game runs
 * shows within a second of game time when HotReload is on, and not while it is off; either way a
 * pack then switched on in the Skins screen, open since before the change, is shown.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace Exuvia.Tests
{
    public class HotReloadTests
    {
        [Theory]
        [InlineData(true, "RGBA(255, 0, 0, 255)")]
        [InlineData(false, "RGBA(0, 0, 255, 255)")]
        public void ChangedPictureIsAppliedOnlyWithHotReloadOn(bool on, string shown)
        {
            string game = Game.NewFolder();
            string atlas = Game.Png(Path.Combine(game, "Skins", "Blue", "Knight", "atlas0.png"), 64, 64, 0, 0, 255);
            File.WriteAllText(Path.Combine(game, "Skins", "Blue", "active.txt"), "");
            Game.Png(Path.Combine(game, "Skins", "Green", "Knight", "atlas0.png"), 64, 64, 0, 255, 0);
            Game.Config(game, Plugin.Guid + ".cfg", "[General]\nHotReload = " + (on ? "true" : "false") + "\n");
            Action repaint = () => { Game.Png(atlas, 64, 64, 255, 0, 0); Thread.Sleep(300); };
            // The scene load's follow-up rescans (up to 2.5 s) are over before the change.
            string o = Game.Run(game, "frames 200", "pause", "frames 40", "click Skins", "show", repaint, "frames 120", "show",
                "menu down", "menu submit", "frames 30", "show");
            Assert.Contains("atlas Knight: atlas0 64x64 pixel(0,0)=RGBA(0, 0, 255, 255)", o.Substring(0, o.IndexOf("> frames 0")));
            Assert.Contains("atlas Knight: atlas0 64x64 pixel(0,0)=" + shown, o.Substring(o.LastIndexOf("> frames 120")));
            Assert.Contains("atlas Knight: atlas0 64x64 pixel(0,0)=RGBA(0, 255, 0, 255)", Game.After(o, "show"));
        }
    }
}
