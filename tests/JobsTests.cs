/*
 * The rest of the plug-in's jobs, each through the example host as a player would reach it:
 * Customizer packs switched in the skins window, menu pictures, the window itself, the Skins entry
 * in the game's menus, the memory kept for recent skins and the frame-load log.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Exuvia.Tests
{
    public class JobsTests
    {
        /// <summary>A game folder with the Customizer pack of that name replacing the hero's atlas with one colour.</summary>
        static string Pack(string game, string name, byte r, byte g, byte b, bool on)
        {
            // Writes a 64×64 atlas of one colour for the hero; the empty active.txt beside it is
            // what marks the pack as on, as the asserts on that file in the first test show.
            Game.Png(Path.Combine(game, "Skins", name, "Knight", "atlas0.png"), 64, 64, r, g, b);
            if (on) File.WriteAllText(Path.Combine(game, "Skins", name, "active.txt"), "");
            // Returns the game folder, so calls can be nested to put several packs into one game,
            // as the first test does.
            return game;
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void EnablingAPackReplacesTheAtlasAndTurnsOffTheOneItClashesWith(bool background)
        {
            // Blue starts on and Red off, and both replace the same Knight/atlas0, so turning Red
            // on has to turn Blue off.
            string game = Pack(Pack(Game.NewFolder(), "Blue", 0, 0, 255, true), "Red", 255, 0, 0, false);
            // The same steps run with BackgroundDecode on and off, and the result must be the same
            // either way.
            Game.Config(game, Plugin.Guid + ".cfg", "[General]\nBackgroundDecode = " + (background ? "true" : "false") + "\n");
            // Backslash opens and closes the skins window. Clicking the unchecked "[  ]  Red" row
            // picks that pack, and Enable turns it on.
            string o = Game.Run(game, "frames 10", "show", "key Backslash", "click [  ]  Red", "click Enable", "key Backslash", "frames 10", "show");
            // Output before the first "> key" comes from before the window opened, while Blue was
            // still on.
            Assert.Contains("atlas Knight: atlas0 64x64 pixel(0,0)=RGBA(0, 0, 255, 255)", o.Substring(0, o.IndexOf("> key")));
            Assert.Contains("atlas Knight: atlas0 64x64 pixel(0,0)=RGBA(255, 0, 0, 255)", Game.After(o, "show"));
            // Enabling Red writes its marker file and removes Blue's.
            Assert.True(File.Exists(Path.Combine(game, "Skins", "Red", "active.txt")));
            Assert.False(File.Exists(Path.Combine(game, "Skins", "Blue", "active.txt")));
        }

        [Fact]
        public void MenuPicturesAreSwappedAndRestored()
        {
            string game = Game.NewFolder();
            // A picture under Texture2D is matched by file name to a menu texture, here lamp_tex.
            Game.Png(Path.Combine(game, "Skins", "Gold", "Texture2D", "lamp_tex.png"), 32, 32, 255, 215, 0);
            File.WriteAllText(Path.Combine(game, "Skins", "Gold", "active.txt"), "");
            string o = Game.Run(game, "frames 30", "show", "key Backslash", "click Disable all", "key Backslash", "frames 30", "show");
            Assert.Contains("sprite Lamp: lamp_tex 32x32 pixel(0,0)=RGBA(255, 215, 0, 255)", o.Substring(0, o.IndexOf("> key")));
            // After Disable all the lamp shows its own white pixels again.
            Assert.Contains("sprite Lamp: lamp_tex 32x32 pixel(0,0)=RGBA(255, 255, 255, 255)", Game.After(o, "show"));
        }

        [Fact]
        public void WindowBlocksTheHeroTogglesInstallsReloadsAndSpeaksTheChosenLanguage()
        {
            string game = Pack(Game.NewFolder(), "Blue", 0, 0, 255, false);
            // The second pack is built in a temporary folder outside the game. The drop action
            // zips its Skins folder into the game's Skins while the window is open, so only
            // Refresh list can bring it in.
            string source = Pack(Path.Combine(Path.GetTempPath(), "exuvia-src-" + Guid.NewGuid().ToString("N")), "Red", 255, 0, 0, false);
            Action drop = () => Game.Zip(Path.Combine(source, "Skins"), Path.Combine(game, "Skins", "red.zip"));
            string o = Game.Run(game, "key Backslash", "show", "click [  ]  Blue", "click Enable", drop,
                "click Refresh list", "frames 10", "set General Language ru", "show", "key Backslash", "show");
            // Everything before the first click belongs to the freshly opened window: Blue is
            // listed unchecked and the hero does not take input.
            string open = o.Substring(0, o.IndexOf("> click"));
            Assert.Contains("window button: [  ]  Blue", open);
            Assert.Contains("hero input blocked", open);
            // After the language is set to ru, Blue is checked, Red is listed from the dropped
            // zip, and the Refresh button has a Russian label.
            string after = o.Substring(o.IndexOf("> set"));
            Assert.Contains("window button: [x]  Blue", after);
            Assert.Contains("window button: [  ]  Red", after);
            Assert.Contains("window button: Обновить список", after);
            // After the second Backslash the window is closed, the enabled Blue atlas shows, hero
            // input is back and no window lines are printed.
            string closed = Game.After(o, "show");
            Assert.Contains("atlas Knight: atlas0 64x64 pixel(0,0)=RGBA(0, 0, 255, 255)", closed);
            Assert.Contains("hero input on", closed);
            Assert.DoesNotContain("window ", closed);
        }

        [Theory]
        [InlineData("pause")]
        [InlineData("main")]
        public void SkinsEntryInTheGamesMenuOpensTheScreenAndCancelComesBack(string menu)
        {
            // The entry stands just above the menu's quit button, two steps down from the first one.
            string o = Game.Run(Game.NewFolder(), menu, "frames 40", "menu down", "menu down", "show", "menu submit", "frames 5", "show", "menu cancel", "frames 5", "show");
            // The entry must be selectable in both the pause menu and the main menu. Submitting it
            // selects the first skin row, and Cancel returns to the entry.
            Assert.Contains("selected Exuvia Skins Button", Game.After(o, "menu down"));
            Assert.Contains("selected Exuvia Skin Row 0", Game.After(o, "menu submit"));
            Assert.Contains("selected Exuvia Skins Button", Game.After(o, "menu cancel"));
        }

        [Theory]
        [InlineData(64, "применено 1, возвращено 0, расшифровано PNG 0")]
        [InlineData(0, "Knight\\atlas0.png 64x64, в фоне")]
        public void DisabledPackIsKeptForItsReturnOnlyWithinKeepRecent(int mb, string onReturn)
        {
            // With 64 MB kept, re-enabling Blue applies it and decodes no PNG. With 0 MB the log
            // shows Knight/atlas0.png being read again in the background.
            string game = Pack(Game.NewFolder(), "Blue", 0, 0, 255, true);
            string o = Game.Run(game, "set General KeepRecentMB " + mb, "frames 10", "key Backslash", "click [x]  Blue", "click Disable", "frames 10", "click Enable", "frames 10", "show");
            Assert.Contains(onReturn, Game.After(o, "click Enable"));
            Assert.Contains("atlas Knight: atlas0 64x64 pixel(0,0)=RGBA(0, 0, 255, 255)", Game.After(o, "show"));
        }

        [Fact]
        public void FrameLoadIsLoggedEveryThirtySecondsWhileOn()
        {
            // 1900 frames at 60 a second pass 30 seconds once.
            string o = Game.Run(Game.NewFolder(), "set General LogFrameLoad true", "frames 1900", "set General LogFrameLoad false", "frames 1900");
            // Only one frame-load line may appear over both spans of 1900 frames.
            Assert.Single(Regex.Matches(o, "нагрузка на кадр за 30 с"));
            // That line must come from the span where logging was on, so turning LogFrameLoad off
            // stops the timer.
            Assert.Contains("нагрузка на кадр за 30 с", o.Substring(0, o.IndexOf("LogFrameLoad false")));
        }
    }
}
