/*
 * The plug-in's start and quit as the example host runs them, and its installing of skins dropped
 * into the Skins folder.
 */
using System.IO;
using Xunit;

namespace Exuvia.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartBindsSettingsLogsAndHooksTheMenus()
        {
            // Two frames are enough for the plug-in to start, write its config with defaults and
            // hook the menus.
            string game = Game.NewFolder();
            string output = Game.Run(game, "frames 2");
            // The config file under BepInEx/config shows the bound settings with their defaults:
            // the Keys section, Backslash for the menu and BackgroundDecode on.
            string cfg = File.ReadAllText(Path.Combine(game, "BepInEx", "config", Plugin.Guid + ".cfg"));
            Assert.Contains("[Keys]", cfg);
            Assert.Contains("Menu = Backslash", cfg);
            Assert.Contains("BackgroundDecode = true", cfg);
            // Startup logs the full path of the Skins folder and the adding of a Skins button to
            // the pause menu.
            Assert.Contains("скины лежат в " + Path.Combine(game, "Skins"), output);
            Assert.Contains("в меню паузы добавлена кнопка «Skins»", output);
        }

        [Fact]
        public void QuitSavesThePictureSizes()
        {
            string game = Game.NewFolder();
            // An enabled pack gives the run a PNG whose size gets cached, so quitting has
            // something to save.
            Game.Png(Path.Combine(game, "Skins", "Blue", "Knight", "atlas0.png"), 64, 64, 0, 0, 255);
            File.WriteAllText(Path.Combine(game, "Skins", "Blue", "active.txt"), "");
            string output = Game.Run(game, "frames 20");
            Assert.Contains("размеры картинок запомнены", output);
            // On quit the sizes go to BepInEx/cache/Exuvia/png-sizes.txt, and that file names the
            // atlas.
            Assert.Contains("atlas0.png", File.ReadAllText(Path.Combine(game, "BepInEx", "cache", "Exuvia", "png-sizes.txt")));
        }
    }

    public class InstallTests
    {
        /// <summary>
        /// Puts one red 64×64 picture at the relative path inside a new temporary folder. With zip
        /// null it returns that folder, otherwise whatever Game.Zip returns after packing the
        /// folder to that path.
        /// </summary>
        static string Source(string relative, string zip)
        {
            string dir = Path.Combine(Path.GetTempPath(), "exuvia-src-" + System.Guid.NewGuid().ToString("N"));
            Game.Png(Path.Combine(dir, relative), 64, 64, 255, 0, 0);
            return zip == null ? dir : Game.Zip(dir, zip);
        }

        [Fact]
        public void ZipOfACustomizerPackIsInstalledAndListed()
        {
            string game = Game.NewFolder();
            // The zip holds a top folder Hornet with Sheets/atlas0.png.
            Source("Hornet/Sheets/atlas0.png", Path.Combine(game, "Skins", "hornet.zip"));
            string output = Game.Run(game, "key Backslash", "frames 3", "show");
            Assert.True(File.Exists(Path.Combine(game, "Skins", "Hornet", "Sheets", "atlas0.png")));
            // After installing, the archive is moved into Skins/_installed, and its contents sit
            // under Skins/Hornet.
            Assert.True(File.Exists(Path.Combine(game, "Skins", "_installed", "hornet.zip")));
            Assert.Contains("window button: [  ]  Hornet", Game.After(output, "show"));
        }

        [Fact]
        public void ZipOfALayeredPackIsInstalledUnderItsMarker()
        {
            string game = Game.NewFolder();
            // The zip stores the layer folder as Patchwork. The install puts it under Stitchwork,
            // as the checked path below shows.
            Source("Knight/Patchwork/Sprites/Knight/atlas0/idle_0.png", Path.Combine(game, "Skins", "knightskin.zip"));
            string output = Game.Run(game, "key Backslash", "frames 3", "show");
            Assert.True(File.Exists(Path.Combine(game, "Skins", "Knight", "Stitchwork", "Sprites", "Knight", "atlas0", "idle_0.png")));
            Assert.Contains("Stitchwork-паков 1", output);
            Assert.Contains("Knight", Game.After(output, "show"));
        }

        [Fact]
        public void UnpackedFolderIsMovedIntoThePackRoot()
        {
            string game = Game.NewFolder();
            string dir = Source("Moss/Knight/atlas0.png", null);
            // The loose folder "download" wraps the real pack Moss one level down. Starting the
            // game moves Moss up to the Skins root and counts it as one Customizer skin.
            Directory.Move(dir, Path.Combine(game, "Skins", "download"));
            string output = Game.Run(game);
            Assert.True(File.Exists(Path.Combine(game, "Skins", "Moss", "Knight", "atlas0.png")));
            Assert.Contains("скинов Customizer 1", output);
        }

        [Fact]
        public void RarIsRefusedAndAFailedArchiveIsRetriedOnlyOnRetry()
        {
            string game = Game.NewFolder();
            // The rar gets the refusal message, and the text that is not a zip fails to unpack.
            File.WriteAllText(Path.Combine(game, "Skins", "pack.rar"), "rar");
            File.WriteAllText(Path.Combine(game, "Skins", "broken.zip"), "not a zip");
            // A plain file named like the pack's folder blocks the install until it is removed.
            Source("Knight/atlas0.png", Path.Combine(game, "Skins", "Green.zip"));
            string blocker = Path.Combine(game, "Skins", "Green");
            // A plain file named Green takes the path of the folder the pack would unpack into.
            File.WriteAllText(blocker, "");
            // HotReload is off, so during the run only the clicks start a new install attempt.
            Game.Config(game, Plugin.Guid + ".cfg", "[General]\nHotReload = false\n");
            string output = Game.Run(game, "key Backslash", "frames 3", "click Refresh list", "frames 5", "show",
                                     (System.Action)(() => File.Delete(blocker)), "click Retry", "frames 5");
            Assert.Contains("pack.rar: this build does not unpack rar and 7z", output);
            Assert.Contains("не установлено: broken.zip", output);
            Assert.Contains("не установлено: Green.zip", output);
            // Splitting at "> click Retry" keeps just the output between Refresh list and Retry.
            // There Refresh list writes no new failure log and only lists broken.zip as not
            // installed.
            string shown = Game.After(output, "click Refresh list").Split("> click Retry")[0];
            Assert.DoesNotContain("не установлено", shown);
            Assert.Contains("window button: not installed:  broken.zip", shown);
            // A failed archive is left where it was, not moved to _installed.
            Assert.True(File.Exists(Path.Combine(game, "Skins", "broken.zip")));
            // Once the blocking file is deleted, Retry installs Green.
            Assert.True(File.Exists(Path.Combine(game, "Skins", "Green", "Knight", "atlas0.png")));
        }
    }
}
