/*
 * Exports the frames that the HeroController's character is drawn with into a new template folder
 * under Skins, along with a bilingual README. Begin gathers the sprite collections reachable from
 * the hero and groups every usable frame by the GPU texture it lives on. It then creates the
 * folder and queues one sheet per texture. Each Tick call reads one queued texture back on the
 * calling thread and gives the pixels to a background thread, with at most two alive, which cuts
 * every frame and writes it as a PNG. The workers update shared counters through Interlocked, and
 * these feed the progress text in Status until Finish writes the summary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using BepInEx.Logging;
using UnityEngine;

namespace Exuvia
{
    // Заготовка собственного скина. Выгружает каждый кадр Хорнет так, как он
    // получается в игре: атлас читают с GPU и режут его по тем же uv и по
    // тому же развороту, что и у tk2d. Положил картинку на то же место в
    // своей папке — и она пойдёт в игру.
    internal static class SkinDump
    {
        /// <summary>
        /// Only Begin fills this queue and only Tick drains it, both on the caller's thread.
        /// Workers never touch it, so the unsynchronized Queue needs no lock.
        /// </summary>
        static readonly Queue<Sheet> queue = new Queue<Sheet>();
        /// <summary>
        /// running counts live worker threads. written, empty and failed count frames by outcome,
        /// and total is the frame count found by Begin, so the export is done when the first three
        /// add up to total.
        /// </summary>
        static int running, written, empty, failed, total;
        static System.Diagnostics.Stopwatch clock;
        /// <summary>
        /// Workers build every output path from root, so it is set before any sheet is queued.
        /// </summary>
        static string root = "";
        /// <summary>
        /// Holds the last exception message from a readback or a worker. Concurrent writes simply
        /// overwrite each other, and Finish only puts it in the log.
        /// </summary>
        static string lastError = "";
        internal static string Status = "";

        /// <summary>
        /// True while sheets wait or a worker still runs. Begin refuses to start a second export
        /// while it holds, and Tick does nothing once it is false and the summary is written.
        /// </summary>
        internal static bool Busy { get { return queue.Count > 0 || running > 0; } }

        internal static string About()
        {
            return L.T("Выгрузить кадры Хорнет в папку Skins, чтобы перерисовать их и сделать свой скин.",
                "Export Hornet's frames into the Skins folder, to repaint them and make your own skin.");
        }

        /// <summary>
        /// One GPU texture plus every frame cut from it, so each atlas is read back only once
        /// however many frames it holds.
        /// </summary>
        sealed class Sheet
        {
            internal Texture Texture;
            internal readonly List<Item> Items = new List<Item>();
        }

        /// <summary>
        /// Uv holds the frame's four corner coordinates, taken from the original definition. Flip
        /// is 2 for TPackerCW, 1 for Tk2d and 0 otherwise, and SpriteGeometry.Cut uses it to undo
        /// the packing rotation.
        /// </summary>
        sealed class Item
        {
            internal string Collection;
            internal string Atlas;
            internal string Name;
            internal P2[] Uv;
            internal int Flip;
        }

        /// <summary>
        /// Each failed precondition leaves only a message in Status and queues nothing, so Tick
        /// stays idle.
        /// </summary>
        internal static void Begin()
        {
            if (Busy) return;
            HeroController hc = HeroController.SilentInstance;
            if (hc == null) { Status = L.T("Сначала загрузи сохранение: кадры берутся с Хорнет в игре.",
                "Load a save first: the frames are taken from Hornet in the game."); return; }
            if (string.IsNullOrEmpty(Installer.SkinsDir)) { Status = L.T("Не найдена папка Skins.", "The Skins folder was not found."); return; }
            try
            {
                List<tk2dSpriteCollectionData> colls = HeroCollections(hc.gameObject);
                Dictionary<int, Sheet> sheets = new Dictionary<int, Sheet>();
                // Reset before collecting because AddCollection adds one per kept frame. The
                // outcome counters are reset only after frames are known to exist.
                total = 0;
                for (int i = 0; i < colls.Count; i++) AddCollection(colls[i], sheets);
                if (total == 0) { Status = L.T("Не нашёл кадров Хорнет.", "No Hornet frames found."); return; }

                // A second export goes to "_Hornet template 2", a third to "_Hornet template 3",
                // so an earlier template is never written into.
                root = FreeFolder(Path.Combine(Installer.SkinsDir, "_Hornet template"));
                // Only the Sprites root is made here; workers add the collection and atlas
                // subfolders.
                Directory.CreateDirectory(Path.Combine(Path.Combine(root, "Exuvia"), "Sprites"));
                WriteReadme(root);
                failed = empty = written = 0;
                lastError = "";
                // A non-null clock marks a running export. Finish checks it, so the summary is
                // written once per export.
                clock = System.Diagnostics.Stopwatch.StartNew();
                foreach (var kv in sheets) queue.Enqueue(kv.Value);
                Status = Progress();
                Plugin.Log.LogInfo("Exuvia: заготовка скина: коллекций " + colls.Count + ", кадров " + total + ", атласов " + sheets.Count + " -> " + root);
            }
            catch (Exception e)
            {
                // Clearing the queue keeps Busy false, so a half-prepared export never reaches
                // Tick.
                queue.Clear();
                Status = L.T("Не вышло: ", "Failed: ") + e.Message;
                Plugin.Log.LogWarning("Exuvia: заготовка скина не вышла: " + e);
            }
        }

        // Коллекции, которыми рисуется сам Хорнет: те, чьи кадры объявлены в
        // анимациях Хорнет, и те, что сидят на её спрайтах.
        static List<tk2dSpriteCollectionData> HeroCollections(GameObject hero)
        {
            List<tk2dSpriteCollectionData> list = new List<tk2dSpriteCollectionData>();
            HashSet<int> seen = new HashSet<int>();
            var animators = hero.GetComponentsInChildren<tk2dSpriteAnimator>(true);
            for (int a = 0; a < animators.Length; a++)
            {
                tk2dSpriteAnimation lib = animators[a].Library;
                if (lib == null || lib.clips == null) continue;
                for (int c = 0; c < lib.clips.Length; c++)
                {
                    tk2dSpriteAnimationClip clip = lib.clips[c];
                    if (clip == null || clip.frames == null) continue;
                    for (int f = 0; f < clip.frames.Length; f++)
                    {
                        tk2dSpriteCollectionData coll = clip.frames[f] != null ? clip.frames[f].spriteCollection : null;
                        if (coll != null && seen.Add(coll.GetInstanceID())) list.Add(coll);
                    }
                }
            }
            var sprites = hero.GetComponentsInChildren<tk2dBaseSprite>(true);
            for (int i = 0; i < sprites.Length; i++)
            {
                tk2dSpriteCollectionData coll = sprites[i].Collection;
                if (coll != null && seen.Add(coll.GetInstanceID())) list.Add(coll);
            }
            return list;
        }

        /// <summary>
        /// A definition is skipped if it has no name, does not yield four original uv, or has no
        /// material or readable texture. Frames go into a Sheet keyed by texture instance id, so
        /// collections sharing one texture share one readback.
        /// </summary>
        static void AddCollection(tk2dSpriteCollectionData coll, Dictionary<int, Sheet> sheets)
        {
            tk2dSpriteDefinition[] defs = coll.spriteDefinitions;
            if (defs == null) return;
            // В своей коллекции у одного имени может быть несколько кадров:
            // берём первый.
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < defs.Length; i++)
            {
                tk2dSpriteDefinition def = defs[i];
                if (def == null || string.IsNullOrEmpty(def.name)) continue;
                Vector2[] uvs; tk2dSpriteDefinition.FlipMode flip; Material mat;
                SpriteEngine.OriginalOf(def, out uvs, out flip, out mat);
                if (uvs == null || uvs.Length != 4 || mat == null) continue;
                Texture tex = Engine.NativeOf(mat);
                if (tex == null) continue;
                // The atlas folder name is the lowercased first word of the definition's own
                // material name, or of the original material if it has none. For example, "Atlas0
                // mat" gives "atlas0".
                string atlas = FirstWord(((def.material != null ? def.material : mat)).name).ToLowerInvariant();
                // The key is case-insensitive and local to this collection. "Idle" and "idle" on
                // the same atlas keep only the first, but the same name on another atlas is kept.
                if (!names.Add(atlas + "|" + def.name)) continue;
                Item it = new Item();
                it.Collection = coll.name;
                it.Atlas = atlas;
                it.Name = def.name;
                it.Uv = new P2[4];
                for (int u = 0; u < 4; u++) it.Uv[u] = new P2(uvs[u].x, uvs[u].y);
                it.Flip = flip == tk2dSpriteDefinition.FlipMode.TPackerCW ? 2
                    : flip == tk2dSpriteDefinition.FlipMode.Tk2d ? 1 : 0;
                Sheet sheet;
                if (!sheets.TryGetValue(tex.GetInstanceID(), out sheet)) { sheet = new Sheet(); sheet.Texture = tex; sheets[tex.GetInstanceID()] = sheet; }
                sheet.Items.Add(it);
                total++;
            }
        }

        /// <summary>
        /// Handles at most one sheet per call, so an export needs as many calls as there are
        /// textures, plus more while workers finish.
        /// </summary>
        internal static void Tick()
        {
            // After the last worker ends, one more call still runs, to write the summary.
            if (!Busy && clock == null) return;
            // Атлас читается с GPU на главном потоке, а кадрирование и запись
            // идут не более чем на двух фоновых потоках, у каждого свой атлас.
            if (queue.Count > 0 && running < 2)
            {
                Sheet sheet = queue.Dequeue();
                byte[] pixels = null;
                int texW = 0, texH = 0;
                try { pixels = ReadBack(sheet.Texture, out texW, out texH); }
                catch (Exception e) { lastError = e.Message; }
                // A failed readback counts the whole sheet as failed, so done still reaches total
                // and Finish still runs.
                if (pixels == null) Interlocked.Add(ref failed, sheet.Items.Count);
                else
                {
                    // Incremented before the thread starts, so Busy stays true in the gap before
                    // the worker begins. The worker decrements it in its finally.
                    Interlocked.Increment(ref running);
                    int w = texW, h = texH;
                    new Thread(() => Work(sheet, pixels, w, h)) { IsBackground = true, Name = "Exuvia dump" }.Start();
                }
            }
            Status = Progress();
            // The call that first sees the queue empty with no worker running writes the summary.
            if (!Busy) Finish();
        }

        /// <summary>
        /// Writes each frame to Sprites/&lt;collection&gt;/&lt;atlas&gt;/&lt;name&gt;.png, with
        /// every part passed through Safe. An exception on one frame counts it as failed and the
        /// loop moves on. The finally releases the running slot even if the path setup throws.
        /// </summary>
        static void Work(Sheet sheet, byte[] atlas, int texW, int texH)
        {
            try
            {
                string sprites = Path.Combine(Path.Combine(root, "Exuvia"), "Sprites");
                for (int i = 0; i < sheet.Items.Count; i++)
                {
                    Item it = sheet.Items[i];
                    try
                    {
                        int w, h;
                        // Cut reports the frame's width and height through w and h; a null result
                        // means there is nothing to save.
                        byte[] img = SpriteGeometry.Cut(atlas, texW, texH, it.Uv, it.Flip, out w, out h);
                        if (img == null) { Interlocked.Increment(ref empty); continue; } // у Хорнет бывают пустые кадры — пустой файл не нужен
                        string dir = Path.Combine(Path.Combine(sprites, Safe(it.Collection)), Safe(it.Atlas));
                        Directory.CreateDirectory(dir);
                        File.WriteAllBytes(Path.Combine(dir, Safe(it.Name) + ".png"), Png.Encode(img, w, h, true));
                        Interlocked.Increment(ref written);
                    }
                    catch (Exception e) { lastError = e.Message; Interlocked.Increment(ref failed); }
                }
            }
            finally { Interlocked.Decrement(ref running); }
        }

        /// <summary>
        /// Blits the texture into a temporary ARGB32 render texture in the same color space, reads
        /// it into a CPU-side RGBA32 Texture2D and returns its raw bytes. A texture that is not a
        /// Texture2D is treated as sRGB.
        /// </summary>
        static byte[] ReadBack(Texture texture, out int w, out int h)
        {
            w = texture.width;
            h = texture.height;
            bool srgb = !(texture is Texture2D) || ((Texture2D)texture).isDataSRGB;
            RenderTexture copy = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32,
                srgb ? RenderTextureReadWrite.sRGB : RenderTextureReadWrite.Linear);
            RenderTexture previous = RenderTexture.active;
            Texture2D readable = null;
            try
            {
                Graphics.Blit(texture, copy);
                // ReadPixels reads from the active render texture, so the copy must be made active
                // first.
                RenderTexture.active = copy;
                readable = new Texture2D(w, h, TextureFormat.RGBA32, false, !srgb);
                readable.ReadPixels(new Rect(0, 0, w, h), 0, 0, false);
                return readable.GetRawTextureData();
            }
            finally
            {
                // The previous active target is restored and the temporaries are freed even when a
                // step throws, so game rendering continues unchanged.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(copy);
                if (readable != null) UnityEngine.Object.Destroy(readable);
            }
        }

        /// <summary>
        /// The folder path is shown relative to Skins. Empty frames appear only in the log, and
        /// failed frames also in Status.
        /// </summary>
        static void Finish()
        {
            if (clock == null) return;
            clock.Stop();
            string s = L.T("Заготовка готова: ", "Template ready: ") + written + L.T(" кадров в папке ", " frames in the folder ")
                + "Skins\\" + Path.GetFileName(root)
                + L.T(". Перерисуй нужные, убери «_» в начале имени папки — и скин появится здесь.", ". Repaint the ones you want, remove the \"_\" at the start of the folder name, and the skin will show up here.");
            if (failed > 0) s += L.T(" Не вышло: ", " Failed: ") + failed + ".";
            Status = s;
            Plugin.Log.LogInfo("Exuvia: заготовка скина готова за " + clock.ElapsedMilliseconds + " мс: кадров " + written + ", пустых " + empty + ", не вышло " + failed + (lastError.Length > 0 ? " (" + lastError + ")" : "") + " -> " + root);
            clock = null;
        }

        static string Progress()
        {
            // For example, 120 written, 5 empty and 0 failed out of 300 shows "125 / 300".
            int done = written + empty + failed;
            return L.T("Делаю заготовку скина: ", "Making a skin template: ") + done + " / " + total;
        }

        static string FreeFolder(string basePath)
        {
            // Counting starts at 2 and stops at the first suffix not taken; the base path is
            // returned unchanged when it is free.
            if (!Directory.Exists(basePath)) return basePath;
            for (int i = 2; ; i++)
            {
                string p = basePath + " " + i;
                if (!Directory.Exists(p)) return p;
            }
        }

        static string Safe(string name)
        {
            // Each character that is invalid in a file name becomes '_', then the result is
            // trimmed. "run/left " becomes "run_left", and a name left empty becomes "_".
            char[] bad = Path.GetInvalidFileNameChars();
            char[] chars = name.ToCharArray();
            for (int i = 0; i < chars.Length; i++) if (Array.IndexOf(bad, chars[i]) >= 0) chars[i] = '_';
            string s = new string(chars).Trim();
            return s.Length > 0 ? s : "_";
        }

        static string FirstWord(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            int sp = s.IndexOf(' ');
            // Only a space after the first character splits the string; a name that starts with a
            // space is returned whole.
            return sp > 0 ? s.Substring(0, sp) : s;
        }

        /// <summary>
        /// Written before any frame, so the instructions exist even if the export later fails.
        /// Lines use CRLF endings.
        /// </summary>
        static void WriteReadme(string dir)
        {
            string text =
                "Exuvia skin template / заготовка скина Exuvia\r\n\r\n" +
                "EN\r\n" +
                "1. Exuvia\\Sprites\\<collection>\\<atlas>\\ holds Hornet's frames as they look in the game.\r\n" +
                "   The main body is the \"Knight\" collection.\r\n" +
                "2. Repaint the frames you want in any image editor. Keep the file names.\r\n" +
                "   A picture may be bigger than the original frame; it grows from the bottom centre.\r\n" +
                "   Frames you did not change can be deleted: the game shows its own for them.\r\n" +
                "3. Rename this folder: remove the \"_\" at the start (and give it your skin's name).\r\n" +
                "   The skin appears in the Exuvia menu.\r\n" +
                "4. To share the skin, zip this folder.\r\n\r\n" +
                "RU\r\n" +
                "1. В Exuvia\\Sprites\\<коллекция>\\<атлас>\\ лежат кадры Хорнет в том виде, в каком они в игре.\r\n" +
                "   Основное тело — коллекция «Knight».\r\n" +
                "2. Перерисуй нужные кадры в любом редакторе. Имена файлов не меняй.\r\n" +
                "   Картинка может быть больше родного кадра: она растёт от середины снизу.\r\n" +
                "   Кадры, которые ты не менял, можно удалить — для них игра покажет свои.\r\n" +
                "3. Переименуй эту папку: убери «_» в начале (и дай имя своего скина).\r\n" +
                "   Скин появится в меню Exuvia.\r\n" +
                "4. Чтобы поделиться скином, упакуй эту папку в zip.\r\n";
            File.WriteAllText(Path.Combine(dir, "README.txt"), text);
        }
    }
}
