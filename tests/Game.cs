/*
 * Test helpers: a fresh game folder, and a run of the example host on it (a separate process, as
 * the plug-in starts once per game), fed commands on standard input. PNG pictures and zip archives
 * for packs are written with the plug-in's own PNG writer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace Exuvia.Tests
{
    internal static class Game
    {
        internal static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "exuvia-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "Skins"));
            return dir;
        }

        /// <summary>
        /// Starts the example host on the folder, sends the steps and then quit, and returns all it
        /// printed. A step is a command, or an action that the test runs once the host has done
        /// every command before it (to change files while the game runs).
        /// </summary>
        internal static string Run(string gameDir, params object[] steps)
        {
            string exe = Path.Combine(AppContext.BaseDirectory, "Example.dll");
            var start = new ProcessStartInfo("dotnet", "exec \"" + exe + "\" \"" + gameDir + "\"")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            };
            using (var p = Process.Start(start))
            {
                var err = p.StandardError.ReadToEndAsync();
                var output = new StringBuilder();
                foreach (object step in steps)
                {
                    if (step is Action act)
                    {
                        // The host echoes a command before running it, so this echo follows the earlier commands' work.
                        p.StandardInput.WriteLine("frames 0");
                        string line;
                        do { line = p.StandardOutput.ReadLine(); output.AppendLine(line); }
                        while (line != null && line != "> frames 0");
                        act();
                    }
                    else p.StandardInput.WriteLine((string)step);
                }
                p.StandardInput.WriteLine("quit");
                p.StandardInput.Close();
                output.Append(p.StandardOutput.ReadToEnd());
                if (!p.WaitForExit(120000)) { p.Kill(); throw new TimeoutException(output.ToString()); }
                return output + err.Result;
            }
        }

        /// <summary>Writes a file of the loader's config folder before the start: the settings (Plugin.Guid + ".cfg") or the layered packs' state file.</summary>
        internal static void Config(string gameDir, string file, string text)
        {
            string dir = Path.Combine(gameDir, "BepInEx", "config");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, file), text);
        }

        /// <summary>The lines of a run's output after the last command that starts with after.</summary>
        internal static string After(string output, string after)
        {
            int at = output.LastIndexOf("> " + after, StringComparison.Ordinal);
            return at < 0 ? "" : output.Substring(at);
        }

        /// <summary>Writes a w×h PNG of one colour.</summary>
        internal static string Png(string path, int w, int h, byte r, byte g, byte b, byte a = 255)
        {
            var rgba = new byte[w * h * 4];
            for (int i = 0; i < rgba.Length; i += 4) { rgba[i] = r; rgba[i + 1] = g; rgba[i + 2] = b; rgba[i + 3] = a; }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, Exuvia.Png.Encode(rgba, w, h, false));
            return path;
        }

        /// <summary>Packs a folder into a zip archive with its files under their relative paths.</summary>
        internal static string Zip(string folder, string zipPath)
        {
            if (File.Exists(zipPath)) File.Delete(zipPath);
            ZipFile.CreateFromDirectory(folder, zipPath);
            return zipPath;
        }
    }
}
