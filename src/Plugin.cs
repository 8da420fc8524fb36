/*
 * Runs the mod as a BepInEx plugin. Awake binds the settings and pushes each value, and each later
 * change, into static engine fields; it then installs new packs from the Skins folder, scans both
 * pack stores, hooks scene loading and builds the menu. On mobile platforms Awake sets off and
 * disables the component, and every callback that checks off returns at once. Update drives the
 * menu and ticks the engines in a fixed order under a millisecond budget, and LateUpdate ticks
 * T2DEngine with a smaller budget and closes the frame's timing. Each scene load applies skins
 * with no budget and schedules two more request rounds after it.
 */
using System;
using System.Diagnostics;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Exuvia
{
    /// <summary>
    /// BepInIncompatibility stops BepInEx from loading this plugin next to one with the old GUID,
    /// whose settings MoveFromOldName copies over.
    /// </summary>
    [BepInPlugin(Guid, "Exuvia", Version)]
    [BepInIncompatibility("elratra.wardrobe")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "elratra.exuvia";
        public const string Version = "1.1.3";
        const string OldGuid = "elratra.wardrobe";
        const string OldName = "Wardrobe";
        /// <summary>
        /// Per-frame budget in milliseconds for Engine.Tick and SpriteEngine.Tick in Update.
        /// T2DBudgetMs is the smaller budget for T2DEngine.Tick in LateUpdate.
        /// </summary>
        const double TickBudgetMs = 12d;
        const double T2DBudgetMs = 4d;
        /// <summary>
        /// Seconds between frame-load reports in CloseFrame. It is also the divisor for the
        /// frames-per-second figure: 1800 frames / 30 gives 60.
        /// </summary>
        const float ReportEvery = 30f;

        static ConfigEntry<KeyboardShortcut> menuKey;
        static ConfigEntry<string> language;
        /// <summary>
        /// Internal, so other classes can read it. The rest of the settings stay private and reach
        /// the engines only through the fields that Awake sets.
        /// </summary>
        internal static ConfigEntry<bool> ExclusiveOnConflict;
        static ConfigEntry<int> maxCacheMb;
        static ConfigEntry<int> keepRecentMb;
        static ConfigEntry<bool> backgroundDecode;
        static ConfigEntry<bool> useT2D;
        static ConfigEntry<bool> useTexts;
        static ConfigEntry<bool> useSounds;
        static ConfigEntry<bool> useRecolor;
        static ConfigEntry<bool> menuButtons;
        static ConfigEntry<bool> logFrameLoad;
        static ConfigEntry<bool> hotReload;

        /// <summary>
        /// Checks Application.isMobilePlatform and also compares the platform directly against
        /// Android and iPhone.
        /// </summary>
        static bool MobilePlatform()
        {
            RuntimePlatform platform = Application.platform;
            return Application.isMobilePlatform
                || platform == RuntimePlatform.Android
                || platform == RuntimePlatform.IPhonePlayer;
        }

        /// <summary>
        /// Assigned as the first step of Awake, so it is null until Awake has run.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Set only in Awake on mobile builds. Because it is static, it also holds for
        /// OnSceneLoaded, which is never subscribed in that case.
        /// </summary>
        static bool off = false;

        /// <summary>
        /// -1 means no save is pending. Otherwise it is the PngSizes.Count that SaveSizesSoon last
        /// saw, and the save waits until that count stays the same for 3 seconds.
        /// </summary>
        int sizesCount = -1;
        /// <summary>
        /// HeaderReads at the last save, so a success line is logged only when more headers have
        /// been read since.
        /// </summary>
        int sizesLogged;
        float sizesSaveAt;
        Menu menu;
        /// <summary>
        /// Built once in Awake and handed to MenuHook.Tick every frame.
        /// </summary>
        Action<Selectable> openFromMenu;
        /// <summary>
        /// Unscaled times of the two follow-up request rounds after a scene load. 0 means that
        /// round is not pending.
        /// </summary>
        float again1;
        float again2;
        /// <summary>
        /// Stopwatch ticks summed per part of Update since the last report. CloseFrame clears them
        /// after each report.
        /// </summary>
        long loadMenu;
        long loadAtlas;
        long loadSprites;
        long loadOther;
        long loadT2D;
        /// <summary>
        /// Update's cost for the current frame only. It is overwritten each Update and added into
        /// the totals by CloseFrame from LateUpdate.
        /// </summary>
        long frameTicks;
        long worstTicks;
        long totalTicks;
        int loadFrames;
        float loadReportAt;
        /// <summary>
        /// ReportSwaps state: the last SwapCount seen, the count and milliseconds already logged,
        /// and when the count is treated as settled.
        /// </summary>
        int swapsSeen;
        int swapsLogged;
        double swapMsLogged;
        float swapsQuietAt;

        void Awake()
        {
            Log = Logger;

            // The mobile check comes before any setting is bound or folder touched, so a mobile
            // build creates no files.
            if (MobilePlatform())
            {
                off = true;
                enabled = false;
                Log.LogWarning("Exuvia: this is a mobile build of the game. Exuvia is made for"
                               + " the PC version only and stays off. / Это мобильная сборка игры."
                               + " Exuvia сделан только для версии на ПК и не включается.");
                return;
            }

            // Times the whole of Awake; the folder and pack-store steps are also timed separately
            // for the startup log line.
            Stopwatch at = Stopwatch.StartNew();

            // Runs before the Config.Bind calls, so values from a copied config file are the ones
            // the bindings read.
            MoveFromOldName();

            menuKey = Config.Bind("Keys", "Menu", new KeyboardShortcut(KeyCode.Backslash),
                "Открыть / закрыть окно скинов. Open / close the skins window.");
            language = Config.Bind("General", "Language", "auto",
                new ConfigDescription("Язык / language",
                    new AcceptableValueList<string>("auto", "ru", "en")));
            ExclusiveOnConflict = Config.Bind("General", "ExclusiveOnConflict", true,
                "Включение пака выключает другие паки, которые заменяют те же текстуры "
                + "(скин меняется целиком). Если выключить, включённые паки накладываются "
                + "друг на друга по алфавиту, побеждает последний. "
                + "Enabling a pack disables other packs that replace the same textures. "
                + "Off = packs are layered alphabetically.");
            maxCacheMb = Config.Bind("General", "MaxCacheMB", 1500,
                new ConfigDescription("Сколько МБ памяти можно отдать расшифрованным скинам"
                    + " (0 = без предела). Лишнее выбрасывается и при надобности загружается"
                    + " снова. Memory limit for decoded skin textures, MB (0 = unlimited).",
                    new AcceptableValueRange<int>(0, 8192)));
            keepRecentMb = Config.Bind("General", "KeepRecentMB", -1,
                new ConfigDescription("Сколько МБ видеопамяти держать про запас под недавно"
                    + " использованные скины (атласы, картинки меню и интерфейса, листы"
                    + " спрайтов), чтобы включать их снова мгновенно (-1 = само: пятая часть"
                    + " видеопамяти, не больше 1536; на видеокартах слабее 3 ГБ — 0;"
                    + " 0 = не держать). Video memory kept for recently disabled skins so"
                    + " re-enabling is instant, MB (-1 = auto, 0 = off).",
                    new AcceptableValueRange<int>(-1, 8192)));
            backgroundDecode = Config.Bind("General", "BackgroundDecode", true,
                "Расшифровывать картинки скинов в фоновых потоках, чтобы игра не замирала "
                + "при включении скина. Decode skin images on background threads so the game "
                + "does not freeze when a skin is enabled.");
            menuButtons = Config.Bind("General", "MenuButtons", true,
                "Пункт «Скины» в меню паузы и в главном меню игры. Клавиша из раздела Keys "
                + "работает независимо от этого. A Skins entry in the pause menu "
                + "and the main menu. The key from the Keys section works either way.");
            hotReload = Config.Bind("General", "HotReload", true,
                "Следить за папкой Skins и подхватывать изменённые файлы скинов на лету, "
                + "без перезапуска игры. Watch the Skins folder and pick up changed skin "
                + "files on the fly, without restarting the game.");
            logFrameLoad = Config.Bind("General", "LogFrameLoad", false,
                "Раз в 30 секунд писать в журнал, сколько миллисекунд кадра тратит мод и на "
                + "что (для поиска тормозов; обычно не нужно). "
                + "Log the mod's per-frame cost every 30 seconds.");
            // Each setting is copied into its static field now and again on SettingChanged, so
            // changes made while the game runs take effect without a restart.
            MenuHook.Enabled = menuButtons.Value;
            menuButtons.SettingChanged += delegate { MenuHook.Enabled = menuButtons.Value; };

            // Extensions from Stitchwork skins, disabled one by one.
            useT2D = Config.Bind("Stitchwork", "Images", true,
                "Картинки T2D из Stitchwork-скинов: меню, инвентарь, фоны, эффекты. "
                + "Images from Sprites\\T2D: menus, inventory, backgrounds, effects.");
            useTexts = Config.Bind("Stitchwork", "Texts", true,
                "Тексты из Stitchwork-скинов (папка Text). Texts from the Text folder.");
            useSounds = Config.Bind("Stitchwork", "Sounds", true,
                "Звуки из Stitchwork-скинов (папка Sounds). Sounds from the Sounds folder.");
            useRecolor = Config.Bind("Stitchwork", "Recolor", true,
                "Перекраска сцен из Stitchwork-скинов (папка Recolor). "
                + "Scene recolor rules from the Recolor folder.");
            T2DEngine.Enabled = useT2D.Value;
            TextEngine.Enabled = useTexts.Value;
            SoundEngine.Enabled = useSounds.Value;
            RecolorEngine.Enabled = useRecolor.Value;
            // Besides setting Enabled, each toggle calls the engine's Request, so the engine gets
            // a fresh pass after the switch.
            useT2D.SettingChanged += delegate { T2DEngine.Enabled = useT2D.Value; T2DEngine.Request(); };
            useTexts.SettingChanged += delegate { TextEngine.Enabled = useTexts.Value; TextEngine.Request(); };
            useSounds.SettingChanged += delegate { SoundEngine.Enabled = useSounds.Value; SoundEngine.Request(); };
            useRecolor.SettingChanged += delegate { RecolorEngine.Enabled = useRecolor.Value; RecolorEngine.Request(); };

            L.Mode = language.Value;
            language.SettingChanged += delegate { L.Mode = language.Value; };
            Engine.MaxCacheMb = maxCacheMb.Value;
            maxCacheMb.SettingChanged += delegate { Engine.MaxCacheMb = maxCacheMb.Value; };
            // Goes through ApplyKeepRecent rather than a direct copy, because -1 has to be turned
            // into an automatic size.
            ApplyKeepRecent();
            keepRecentMb.SettingChanged += delegate { ApplyKeepRecent(); };
            // The one setting drives two fields, Engine.Background and T2D.Fast.
            Engine.Background = backgroundDecode.Value;
            T2D.Fast = backgroundDecode.Value;
            backgroundDecode.SettingChanged += delegate { Engine.Background = backgroundDecode.Value; T2D.Fast = backgroundDecode.Value; };

            PackStore.LogSink = delegate(string text) { Log.LogWarning("Exuvia: " + text); };
            // The store root sits under the game's data folder. The Skins folder under the game
            // root serves as the install folder for Installer and as an extra root for PackStore.
            PackStore.Root = Path.Combine(Application.dataPath, Path.Combine("Mods", "Customizer"));
            Installer.SkinsDir = Path.Combine(Paths.GameRootPath, "Skins");
            Installer.Say = L.T;
            Installer.CustomizerRoot = Installer.SkinsDir;
            Installer.StitchRoot = Installer.SkinsDir;
            PackStore.ExtraRoot = Installer.SkinsDir;
            // Ensures the Skins folder exists before it is scanned for new packs.
            Installer.EnsureDir();

            long tFolder, tCustomizer, tStitch;
            long t = at.ElapsedMilliseconds;
            // InstallNewSkins and BackfillPreviews run before PackStore.Scan and StitchStore.Scan.
            // This way, anything installed now is already in the Skins folder when the stores read
            // it.
            Installer.LegacyCustomizerRoot = PackStore.Root;
            Installer.LegacyStitchRoot = Path.Combine(Paths.GameRootPath, "Packs");
            InstallNewSkins();
            Installer.BackfillPreviews();
            Preview.CacheDir = Path.Combine(Path.Combine(Paths.CachePath, "Exuvia"), "previews");
            // tFolder covers installing and backfilling previews.
            tFolder = at.ElapsedMilliseconds - t;

            PngSizes.CacheFile = Path.Combine(Path.Combine(Paths.CachePath, "Exuvia"), "png-sizes.txt");
            // The PngSizes cache file and warm-up flag are set before PackStore.Scan, the first
            // scan that can read image sizes.
            PngSizes.WarmEnabled = true;
            t = at.ElapsedMilliseconds;
            PackStore.Scan();
            tCustomizer = at.ElapsedMilliseconds - t;

            StitchStore.LogSink = delegate(string text) { Log.LogWarning("Exuvia: " + text); };
            StitchStore.GameRoot = Paths.GameRootPath;
            StitchStore.PluginsRoot = Paths.PluginPath;
            StitchStore.SkinsRoot = Installer.SkinsDir;
            // Read once here. Unlike most settings, it gets no SettingChanged handler.
            if (hotReload.Value)
            {
                HotReload.Start(Installer.SkinsDir);
            }
            // The state file is set before StitchStore.Scan, which runs next.
            StitchStore.StateFile = Path.Combine(Paths.ConfigPath, "elratra.exuvia.stitch.txt");
            t = at.ElapsedMilliseconds;
            StitchStore.Scan();
            tStitch = at.ElapsedMilliseconds - t;
            // Hooks T2D here and again in Start.
            T2D.Hook();
            SceneManager.sceneLoaded += OnSceneLoaded;

            menu = new Menu();
            SkinScreen.Init(menu, this);
            // Tries SkinScreen.Open with the pressed button first, and falls back to the older
            // menu when that returns false.
            openFromMenu = delegate(Selectable button)
            {
                if (!SkinScreen.Open(button))
                {
                    menu.OpenFrom(button);
                }
            };

            // Starts the first Engine request and runs the text and sound engines once before the
            // first Update.
            Engine.Request();
            TextEngine.Tick();
            SoundEngine.Tick();

            Log.LogInfo("Exuvia " + Version + ": скины лежат в " + Installer.SkinsDir
                        + " (старые папки тоже читаются), скинов Customizer " + PackStore.Packs.Count
                        + ", включено " + PackStore.EnabledCount + "; Stitchwork-паков "
                        + StitchStore.Packs.Count + ", включено " + StitchStore.EnabledCount + ".");
            // Logs every problem recorded on every pack, whether the pack is enabled or not.
            foreach (StitchPack p in StitchStore.Packs)
            {
                foreach (string problem in p.Problems)
                {
                    Log.LogWarning("Exuvia: " + p.Name + ": " + problem);
                }
            }
            // Per-pack sheet and texture counts are logged only for enabled packs that have
            // Sheets.
            foreach (StitchPack p in StitchStore.Packs)
            {
                if (p.Enabled && p.Sheets != null)
                {
                    Log.LogInfo("Exuvia: " + p.Name + ": целых листов (Spritesheets) "
                                + p.SheetCount + ", целых текстур меню и интерфейса "
                                + p.WholeTextures + (p.VideoDirs > 0 ? ", есть заставки" : "") + ".");
                }
            }
            // The remainder is total startup time minus the three timed parts. For example, 900 ms
            // with parts 100, 300 and 200 leaves 300.
            long tTotal = at.ElapsedMilliseconds;
            Log.LogInfo("Exuvia: запуск мода занял " + tTotal + " мс (папка Skins "
                        + tFolder + ", скины Customizer " + tCustomizer
                        + ", скины Stitchwork " + tStitch + ", остальное "
                        + (tTotal - tFolder - tCustomizer - tStitch) + "); картинок открыто ради размера: "
                        + PngSizes.HeaderReads + ", отдельных запросов к диску про файл: "
                        + FileLister.SingleStats);
            // Logged after ApplyKeepRecent, so Spare.BudgetMb already holds the resolved size,
            // automatic or manual.
            Log.LogInfo("Exuvia: видеопамять " + SystemInfo.graphicsMemorySize + " МБ ("
                        + SystemInfo.graphicsDeviceName + "), обычная память "
                        + SystemInfo.systemMemorySize + " МБ, ядер процессора "
                        + Environment.ProcessorCount + "; картинки скинов расшифровываются "
                        + (Engine.Background ? "в фоне, потоков до " + DecodeJobs.MaxThreads : "в главном потоке")
                        + "; про запас под недавние скины оставляю до " + Spare.BudgetMb + " МБ.");
        }

        void OnApplicationQuit()
        {
            // Stopped before the off check, so it also runs on mobile builds, where HotReload was
            // never started.
            HotReload.Stop();
            if (off)
            {
                return;
            }
            // Engine.Shutdown runs first, then any pending image sizes are written.
            Engine.Shutdown();
            SaveSizes();
        }

        // One fifth of video memory, no more than 1536, and nothing at all on small cards.
        // Manual sizes are still used as they are.
        internal static int AutoSpareMb(int vramMb, int ramMb)
        {
            // An unknown or zero video memory size gets a fixed 512 MB, and the memory cap below
            // is not applied.
            if (vramMb <= 0)
            {
                return 512;
            }
            if (vramMb < 3000)
            {
                return 0;
            }
            // The result is also capped at an eighth of system memory when that is known. For
            // example, 8192 MB VRAM with 16384 MB RAM gives min(1638, 1536, 2048) = 1536. 6144 MB
            // VRAM with 4096 MB RAM gives min(1228, 512) = 512.
            int mb = Mathf.Min(vramMb / 5, 1536);
            if (ramMb > 0)
            {
                mb = Mathf.Min(mb, ramMb / 8);
            }
            return Mathf.Max(mb, 0);
        }

        static void ApplyKeepRecent()
        {
            // Negative means automatic and is resolved from the current video and system memory
            // sizes. 0 and any positive value are passed through unchanged.
            int mb = keepRecentMb.Value;
            if (mb < 0)
            {
                mb = AutoSpareMb(SystemInfo.graphicsMemorySize, SystemInfo.systemMemorySize);
            }
            Spare.BudgetMb = mb;
        }

        /// <summary>
        /// Installs packs newly placed in the Skins folder, reporting installed names, failed names
        /// and skipped DLLs. Any exception is logged as a warning, so startup goes on.
        /// </summary>
        internal static void InstallNewSkins()
        {
            try
            {
                Installer.Scan();
                // Returns without timing or logging when Installer.Scan found nothing new.
                if (!Installer.HasNew)
                {
                    return;
                }
                Stopwatch ts = Stopwatch.StartNew();
                System.Collections.Generic.List<string> done = new System.Collections.Generic.List<string>();
                System.Collections.Generic.List<string> failed = new System.Collections.Generic.List<string>();
                // ProcessAll fills the two lists. A successful install shows its name in the info
                // line, and each failure gets its own warning.
                Installer.ProcessAll(done, failed);
                if (done.Count > 0)
                {
                    Log.LogInfo("Exuvia: из папки Skins установлено: " + string.Join(", ", done.ToArray()) + " (" + ts.ElapsedMilliseconds + " мс)");
                }
                foreach (string f in failed)
                {
                    Log.LogWarning("Exuvia: из папки Skins не установлено: " + f);
                }
                if (Installer.SkippedDlls.Count > 0)
                {
                    Log.LogInfo("Exuvia: в архивах скинов были свои моды авторов ("
                                + string.Join(", ", Installer.SkippedDlls.ToArray())
                                + ") — их не ставлю: это чужой код. Нужны — положите их в BepInEx\\plugins сами (архив лежит в Skins\\_installed).");
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("Exuvia: не удалось разобрать папку Skins: " + ex.Message);
            }
        }

        /// <summary>
        /// Saves the image size cache only after new entries stop arriving. Say the count goes from
        /// 10 to 12 at t=5: the save is set for t=8 and happens then if the count is still 12. Each
        /// further change pushes it back another 3 seconds.
        /// </summary>
        void SaveSizesSoon()
        {
            // When nothing is unsaved, the remembered count is reset, so the next new entry starts
            // a fresh 3-second wait.
            if (!PngSizes.Dirty)
            {
                sizesCount = -1;
                return;
            }
            float now = Time.unscaledTime;
            if (PngSizes.Count != sizesCount)
            {
                sizesCount = PngSizes.Count;
                sizesSaveAt = now + 3f;
                return;
            }
            if (now < sizesSaveAt)
            {
                return;
            }
            SaveSizes();
        }
        /// <summary>
        /// Writes the size cache if it has unsaved entries. It is called from SaveSizesSoon,
        /// OnApplicationQuit and OnDestroy.
        /// </summary>
        void SaveSizes()
        {
            if (!PngSizes.Dirty)
            {
                return;
            }
            // HeaderReads is read before Save, so the log reports the reads that the saved file
            // covers.
            int reads = PngSizes.HeaderReads;
            string problem = PngSizes.Save();
            // Clears the debounce state whether or not the save succeeded.
            sizesCount = -1;
            if (problem != null)
            {
                Log.LogWarning("Exuvia: памятка размеров картинок не записалась: " + problem);
            }
            else if (reads > sizesLogged)
            {
                Log.LogInfo("Exuvia: размеры картинок запомнены (записей " + PngSizes.Count
                            + ", в этот запуск открыто файлов: " + reads + ").");
            }
            // Updated even after a failed save, so a later success logs only if still more headers
            // were read.
            sizesLogged = reads;
        }


        // The old copies of the settings are picked up the first time the new mod starts.
        void MoveFromOldName()
        {
            try
            {
                string oldCfg = Path.Combine(Paths.ConfigPath, OldGuid + ".cfg");
                string newCfg = Path.Combine(Paths.ConfigPath, Guid + ".cfg");
                // Copies only when the new file is missing, so existing settings are never
                // overwritten. Config.Reload then loads the copied values into memory.
                if (File.Exists(oldCfg) && !File.Exists(newCfg))
                {
                    File.Copy(oldCfg, newCfg);
                    Config.Reload();
                    Log.LogInfo("Exuvia: настройки взяты из прежнего " + OldGuid + ".cfg.");
                }
                string oldList = Path.Combine(Paths.ConfigPath, OldGuid + ".stitch.txt");
                string newList = Path.Combine(Paths.ConfigPath, Guid + ".stitch.txt");
                if (File.Exists(oldList) && !File.Exists(newList))
                {
                    File.Copy(oldList, newList);
                }
                string oldCache = Path.Combine(Paths.CachePath, OldName);
                string newCache = Path.Combine(Paths.CachePath, "Exuvia");
                // The cache folder is moved rather than copied. Like the files, it is moved only
                // when no new folder exists yet.
                if (Directory.Exists(oldCache) && !Directory.Exists(newCache))
                {
                    Directory.Move(oldCache, newCache);
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("Exuvia: не удалось забрать настройки прежней версии (" + ex.Message + ").");
            }
        }

        /// <summary>
        /// Runs after Awake: hooks T2D again, enables its own handling and enables the video hook.
        /// It does nothing on mobile builds.
        /// </summary>
        void Start()
        {
            if (off)
            {
                return;
            }
            T2D.Hook();
            T2D.EnableOwn();
            VideoHook.Enable();
        }

        void OnDestroy()
        {
            if (off)
            {
                return;
            }
            // Unsubscribes from scene loads before saving sizes and shutting down the menu and
            // SkinScreen. The null check covers a menu that was never built.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SaveSizes();
            if (menu != null)
            {
                menu.Shutdown();
            }
            SkinScreen.Shutdown();
        }

        internal static bool CustomizerLoaded()
        {
            try
            {
                // Checks the loaded plugin table for the key customizer. Any exception reads as
                // not loaded.
                return BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("customizer");
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal static string MenuKeyName
        {
            // Returns the bound shortcut as text, so it follows changes to the Menu setting.
            get { return menuKey.Value.ToString(); }
        }

        /// <summary>
        /// Applies skins to a new scene in one go, with no frame budget. It then sets two more
        /// request rounds, 0.6 s and 2.5 s later, which Update carries out.
        /// </summary>
        void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            Stopwatch ts = Stopwatch.StartNew();
            int readsAt = PngSizes.HeaderReads;
            // T2D is pruned and rescanned before the engines run, so they work on the new scene's
            // objects.
            T2D.Prune();
            T2D.Rescan();
            VideoHook.OnSceneLoaded();
            Engine.Apply(double.MaxValue);
            SpriteEngine.Request();
            // SpriteEngine is ticked with an unlimited budget and then once more with 0, after the
            // Request just above.
            SpriteEngine.Tick(double.MaxValue);
            SpriteEngine.Tick(0);
            T2DEngine.OnSceneLoaded();
            T2DEngine.Tick(double.MaxValue);
            // Text, sound and recolor are only requested here; their ticks run later, in Update.
            TextEngine.Request();
            SoundEngine.Request();
            RecolorEngine.Request();
            float now = Time.unscaledTime;
            again1 = now + 0.6f;
            again2 = now + 2.5f;

            // Logs only loads that took 200 ms or more, with the header reads done during this
            // load.
            if (ts.ElapsedMilliseconds >= 200)
            {
                Log.LogInfo("Exuvia: при загрузке сцены " + scene.name + " скины заняли "
                            + ts.ElapsedMilliseconds + " мс (картинок открыто ради размера: "
                            + (PngSizes.HeaderReads - readsAt) + ").");
            }
        }

        void Update()
        {
            if (off)
            {
                return;
            }
            long tFrame = Stopwatch.GetTimestamp();
            // The menu key toggles the older menu only while SkinScreen is closed.
            if (menuKey.Value.IsDown() && !SkinScreen.IsOpen)
            {
                menu.Toggle();
            }
            menu.Update();
            MenuHook.Tick(openFromMenu);
            SkinScreen.Tick();
            float now = Time.unscaledTime;
            // Each follow-up round fires once and then resets its time to 0. The two rounds run
            // the same requests and rescan.
            if (again1 > 0 && now >= again1)
            {
                again1 = 0;
                Engine.Request();
                SpriteEngine.Request();
                T2DEngine.Request();
                RecolorEngine.Request();
                T2D.Rescan();
            }
            if (again2 > 0 && now >= again2)
            {
                again2 = 0;
                Engine.Request();
                SpriteEngine.Request();
                T2DEngine.Request();
                RecolorEngine.Request();
                T2D.Rescan();
            }
            // Timestamps split the frame into parts. Up to here counts as menu; then come Engine,
            // T2D, Preview, SkinDump and HotReload (atlas), then SpriteEngine (sprites), then the
            // rest (other).
            long tEngines = Stopwatch.GetTimestamp();
            Engine.Tick(TickBudgetMs);
            T2D.Tick();
            Preview.Tick();
            SkinDump.Tick();
            HotReload.Tick(menu);
            long tSprites = Stopwatch.GetTimestamp();
            SpriteEngine.Tick(TickBudgetMs);
            long tLate = Stopwatch.GetTimestamp();
            TextEngine.Tick();
            SoundEngine.Tick();
            RecolorEngine.Tick();
            SaveSizesSoon();
            ReportSwaps();
            long tOver = Stopwatch.GetTimestamp();
            loadMenu += tEngines - tFrame;
            loadAtlas += tSprites - tEngines;
            loadSprites += tLate - tSprites;
            loadOther += tOver - tLate;
            // Only the latest frame is kept; LateUpdate adds its own part through CloseFrame.
            frameTicks = tOver - tFrame;
        }

        /// <summary>
        /// Adds LateUpdate's ticks to Update's for the frame and keeps the worst frame. Every 30
        /// seconds it logs the averages when LogFrameLoad is on, then clears all counters, whether
        /// or not it logged.
        /// </summary>
        void CloseFrame(long lateTicks)
        {
            loadT2D += lateTicks;
            long total = frameTicks + lateTicks;
            frameTicks = 0;
            totalTicks += total;
            if (total > worstTicks)
            {
                worstTicks = total;
            }
            loadFrames++;
            float now = Time.unscaledTime;
            // The first call only starts the 30-second window; its frame is still counted in the
            // totals.
            if (loadReportAt <= 0)
            {
                loadReportAt = now + ReportEvery;
                return;
            }
            if (now >= loadReportAt)
            {
                if (logFrameLoad.Value && loadFrames > 0)
                {
                    // Converts Stopwatch ticks to milliseconds. With a Frequency of 10,000,000,
                    // one tick is 0.0001 ms. The average adds the hook time that T2DEngine keeps
                    // on its own.
                    double msPer = 1000.0 / Stopwatch.Frequency;
                    double frames = loadFrames;
                    double hookMs = T2DEngine.HookTicks * msPer;
                    Log.LogInfo("Exuvia: нагрузка на кадр за " + ReportEvery.ToString("0")
                        + " с (" + (frames / ReportEvery).ToString("0") + " кадров/с): в среднем "
                        + (totalTicks * msPer / frames + hookMs / frames).ToString("0.00")
                        + " мс, худший кадр " + (worstTicks * msPer).ToString("0.0")
                        + " мс. По частям, мс на кадр: картинки T2D "
                        + (loadT2D * msPer / frames).ToString("0.00") + ", перехват смены картинок "
                        + (hookMs / frames).ToString("0.00")
                        + " (" + (T2DEngine.HookCalls / frames).ToString("0") + " раз за кадр), спрайты "
                        + (loadSprites * msPer / frames).ToString("0.00") + ", атласы "
                        + (loadAtlas * msPer / frames).ToString("0.00") + ", меню "
                        + (loadMenu * msPer / frames).ToString("0.00") + ", прочее "
                        + (loadOther * msPer / frames).ToString("0.00") + ".");
                }
                // The counters, including T2DEngine's hook counters, are cleared even when nothing
                // was logged, so each report covers one window.
                loadMenu = loadAtlas = loadSprites = loadOther = loadT2D = worstTicks = totalTicks = 0;
                loadFrames = 0;
                T2DEngine.HookCalls = 0;
                T2DEngine.HookTicks = 0;
                loadReportAt = now + ReportEvery;
            }
        }


        /// <summary>
        /// Logs texture swaps once T2D.SwapCount has stopped changing for 2 seconds, giving the
        /// count and milliseconds added since the last report.
        /// </summary>
        void ReportSwaps()
        {
            if (T2D.SwapCount == swapsLogged)
            {
                return;
            }
            float now = Time.unscaledTime;
            // Each change in the count restarts the 2-second quiet period.
            if (T2D.SwapCount != swapsSeen)
            {
                swapsSeen = T2D.SwapCount;
                swapsQuietAt = now + 2f;
                return;
            }
            if (now < swapsQuietAt)
            {
                return;
            }
            Log.LogInfo("Exuvia: подмена текстур меню и интерфейса: "
                        + (T2D.SwapCount - swapsLogged) + " шт. за "
                        + (T2D.SwapMs - swapMsLogged).ToString("0") + " мс.");
            swapsLogged = T2D.SwapCount;
            swapMsLogged = T2D.SwapMs;
        }


        void LateUpdate()
        {
            if (off)
            {
                return;
            }
            // Times KeepCursor and the T2DEngine tick, using the smaller T2D budget, and passes
            // that time to CloseFrame.
            long tFrame = Stopwatch.GetTimestamp();
            menu.KeepCursor();
            T2DEngine.Tick(T2DBudgetMs);
            CloseFrame(Stopwatch.GetTimestamp() - tFrame);
        }

        void OnGUI()
        {
            if (off)
            {
                return;
            }
            // While the older menu is open, only it is drawn. The menu overlay is drawn only when
            // neither window is open.
            if (menu.Open)
            {
                menu.Draw();
                return;
            }
            if (!SkinScreen.IsOpen)
            {
                MenuHook.DrawOverlay(false);
            }
        }
    }
}
