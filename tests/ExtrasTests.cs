/*
 * Texts, sounds, recolour and videos from packs, through the example host: each replaced while on
 * and given back when its setting is turned off.
 */
using System.IO;
using Xunit;

namespace Exuvia.Tests
{
    /// <summary>
    /// Each test builds a game folder, runs the example host on a list of commands, and checks the
    /// printed lines from before a setting is switched off against those after it.
    /// </summary>
    public class ExtrasTests
    {
        /// <summary>A game folder with the layered pack "Moss" (one hero sprite) switched on; returns its Stitchwork folder.</summary>
        static string Moss(out string game)
        {
            game = Game.NewFolder();
            string sw = Path.Combine(game, "Skins", "Moss", "Stitchwork");
            Game.Png(Path.Combine(sw, "Sprites", "Knight", "atlas0", "idle_0.png"), 16, 32, 0, 0, 255);
            // The state file lists Moss, so the layered pack is on from the first frame.
            Game.Config(game, "elratra.exuvia.stitch.txt", "Moss\n");
            return sw;
        }

        static string Between(string o, string from, string to)
        {
            // The search for to starts at a + 1, so a to that equals from is not matched at from
            // itself; if from is missing, a is -1 and the assert fails.
            int a = o.IndexOf(from), b = o.IndexOf(to, a + 1);
            // The whole output is the failure message, so a failed run can be read in full.
            Assert.True(a >= 0 && b > a, o);
            // Example: from "> show" and to "> set" in "> show X > set Y" gives "> show X ", with
            // to left out.
            return o.Substring(a, b - a);
        }

        static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        [Fact]
        public void TextsComeFromTheUpperLayerFirstAndGoBackWhenOff()
        {
            string sw = Moss(out string game);
            // A set whose when is true always applies, so the Top layer lies over the base texts.
            Write(Path.Combine(sw, "conditions.json"), "{\"sets\":[{\"name\":\"Top\",\"when\":true}]}");
            // The quoted CONTINUE value is expected back without its quotes, with the colon inside
            // it kept as part of the text.
            Write(Path.Combine(sw, "Text", "MainMenu.txt"), "TITLE: Mossy Town\nCONTINUE: \"Go: on\"\n");
            Write(Path.Combine(sw, "Sets", "Top", "Text", "MainMenu.txt"), "TITLE: Top Town\n");
            string o = Game.Run(game, "frames 40", "show", "set Stitchwork Texts false", "frames 40", "show");
            string on = Between(o, "> show", "> set");
            // TITLE comes from the upper layer, while CONTINUE, which Top does not define, falls
            // through to the base file.
            Assert.Contains("language MainMenu/TITLE: Top Town", on);
            Assert.Contains("language MainMenu/CONTINUE: Go: on", on);
            // After finds the last show, which runs once Texts is off, so the game's own strings
            // must be back.
            string off = Game.After(o, "show");
            Assert.Contains("language MainMenu/TITLE: Hollow Town", off);
            Assert.Contains("language MainMenu/CONTINUE: Continue", off);
        }

        /// <summary>A mono 16-bit WAV of n samples.</summary>
        static void Wav(string path, int n, int rate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using var w = new BinaryWriter(File.Create(path));
            // The RIFF size is 36 header bytes plus 2 bytes per mono 16-bit sample: 1000 samples
            // give 2036.
            w.Write("RIFF".ToCharArray()); w.Write(36 + 2 * n); w.Write("WAVEfmt ".ToCharArray());
            // The byte rate is rate × 2 and the block align is 2, which fits one 16-bit channel.
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write("data".ToCharArray()); w.Write(2 * n);
            for (int i = 0; i < n; i++) w.Write((short)1000);
        }

        [Fact]
        public void SoundsPlayInPlaceOfTheGamesAndGoBackWhenOff()
        {
            string sw = Moss(out string game);
            Wav(Path.Combine(sw, "Sounds", "jump.wav"), 1000, 22050);
            Wav(Path.Combine(sw, "Sounds", "land.wav"), 700, 44100);
            // jump plays from its source (Play), land as a one-shot (PlayOneShot).
            string o = Game.Run(game, "frames 40", "play jump", "show", "play land", "show",
                "set Stitchwork Sounds false", "frames 40", "play jump", "show");
            Assert.Contains("sound Exuvia jump 1000 samples", Between(o, "> play jump", "> play land"));
            Assert.Contains("sound Exuvia land 700 samples", Between(o, "> play land", "> set"));
            // With Sounds off, the game's own jump clip of 441 samples plays, without the Exuvia
            // prefix.
            Assert.Contains("sound jump 441 samples", Game.After(o, "set Stitchwork Sounds false"));
        }

        [Fact]
        public void ColoursChangeInTheirSceneOnly()
        {
            string sw = Moss(out string game);
            // The file is named after the scene Town; orange #FF8000 maps to blue on sprites and
            // to green on particle start colours, and the ambient colour becomes #336699, which
            // prints as 0.2, 0.4, 0.6.
            Write(Path.Combine(sw, "Recolor", "Town.txt"), "#FF8000 -> #0000FF\nparticle: #FF8000 -> #00FF00\nambient: #336699\n");
            string o = Game.Run(game, "frames 40", "show", "scene Cave", "frames 40", "show",
                "scene Town", "frames 40", "set Stitchwork Recolor false", "frames 40", "show");
            string town = Between(o, "> show", "> scene Cave");
            Assert.Contains("sprite Lamp: lamp_tex 32x32 pixel(0,0)=RGBA(255, 255, 255, 255) color RGBA(0, 0, 1, 1)", town);
            Assert.Contains("particles Sparks: start color RGBA(0, 1, 0, 1)", town);
            Assert.Contains("ambient RGBA(0.2, 0.4, 0.6, 1)", town);
            // Both leaving Town and switching Recolor off must bring back the orange, printed as
            // 1, 0.5, 0, and the zero ambient colour.
            foreach (string back in new[] { Game.After(o, "scene Cave"), Game.After(o, "set Stitchwork Recolor false") })
            {
                Assert.Contains("color RGBA(1, 0.5, 0, 1)", back);
                Assert.Contains("particles Sparks: start color RGBA(1, 0.5, 0, 1)", back);
                Assert.Contains("ambient RGBA(0, 0, 0, 0)", back);
            }
        }

        [Fact]
        public void PackVideoPlaysInPlaceOfItsClipOnly()
        {
            string game = Game.NewFolder();
            string pack = Path.Combine(game, "Skins", "Cine");
            // This pack is flat, with no Stitchwork folder, and is switched on by its active.txt.
            Game.Png(Path.Combine(pack, "Knight", "atlas0.png"), 64, 64, 9, 9, 9);
            Write(Path.Combine(pack, "Video", "intro_30.webm"), "webm");
            Write(Path.Combine(pack, "active.txt"), "");
            string o = Game.After(Game.Run(game, "frames 5", "scene Cave", "show"), "show");
            string file = Path.GetFullPath(Path.Combine(pack, "Video", "intro_30.webm"));
            // Intro's url becomes the file's full path and is what plays; Credits keeps its empty
            // url and plays its own clip.
            Assert.Contains("video Intro Video: clip intro url " + file + " playing " + file, o);
            Assert.Contains("video Credits Video: clip credits url  playing credits", o);
        }
    }
}
