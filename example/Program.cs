/*
 * The example host: does the mod loader's and the game's part on the stand-ins in stubs/, and no
 * more. It sets the loader's paths under the given game folder, builds a small scene like the
 * game's (the hero with its 2D Toolkit collection and atlas, a sprite, a UI image and text, sounds,
 * a coloured renderer, a video player, and the UI manager with its pause and main menus), adds
 * Plugin to a game object and loads the first scene. Then it reads commands from standard input,
 * one a line: frames N, scene NAME, key NAME, click LABEL, pause, main, menu up|down|submit|cancel,
 * play CLIP, crest NAME, set SECTION KEY VALUE, show and quit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Exuvia;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Video;

static class Program
{
    static readonly List<AudioClip> clips = new List<AudioClip>();
    /// <summary>The source set up for a clip, played whatever clip the plug-in has put on it.</summary>
    static readonly Dictionary<string, AudioSource> sources = new Dictionary<string, AudioSource>();
    /// <summary>
    /// Stays null until BuildScene fills it; the pause and main commands call menus through it.
    /// </summary>
    static UIManager ui;
    static Plugin plugin;
    /// <summary>
    /// Kept so that Load can show the lantern in the Cave scene and hide it everywhere else; null
    /// until BuildScene runs.
    /// </summary>
    static SpriteRenderer lantern;

    /// <summary>
    /// Returns 2 when no game folder is given, and 0 once "quit" is read or standard input ends.
    /// </summary>
    static int Main(string[] args)
    {
        if (args.Length < 1) { Console.Error.WriteLine("usage: Example <game folder>"); return 2; }
        string game = Path.GetFullPath(args[0]);
        // Every loader path hangs off the game folder; for the game folder /g, plug-ins go to
        // /g/BepInEx/plugins and config goes to /g/BepInEx/config.
        Paths.GameRootPath = game;
        Paths.BepInExRootPath = Path.Combine(game, "BepInEx");
        Paths.PluginPath = Path.Combine(Paths.BepInExRootPath, "plugins");
        Paths.ConfigPath = Path.Combine(Paths.BepInExRootPath, "config");
        Paths.CachePath = Path.Combine(Paths.BepInExRootPath, "cache");
        Application.dataPath = Path.Combine(game, "Game_Data");
        // The folders are created before the plug-in component is added; Directory.CreateDirectory
        // leaves an existing folder as it is.
        foreach (string dir in new[] { Paths.PluginPath, Paths.ConfigPath, Paths.CachePath, Application.dataPath }) Directory.CreateDirectory(dir);

        // The scene is built first and Plugin is added next, so the first Load runs its frame with
        // every object and the plug-in in place.
        BuildScene();
        plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        Load("Town");

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            // Blank lines and lines starting with # are skipped and not echoed, so a command file
            // can hold notes.
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            // "quit" leaves the loop before Command is called, so it never reaches the
            // unknown-command case.
            if (line == "quit") break;
            // An exception from one command is printed, and reading goes on with the next line.
            // Such an exception can come from a missing or bad number, an unknown key name, a
            // failed cast or a config lookup.
            try { Command(line); }
            catch (Exception e) { Console.WriteLine("error: " + e.Message); }
        }
        // Also reached when input ends without a quit line.
        Host.Quit();
        return 0;
    }

    static void Command(string line)
    {
        // w splits on single spaces and is used for one-word arguments; rest is everything after
        // the first word, trimmed, so "scene Deep Cave" loads "Deep Cave".
        string[] w = line.Split(' ');
        string rest = line.Substring(w[0].Length).Trim();
        switch (w[0])
        {
            case "frames": Frames(int.Parse(w[1])); break;
            case "scene": Load(rest); break;
            // Key names are parsed ignoring case, so "key escape" presses KeyCode.Escape; one
            // frame follows so the press is seen.
            case "key": Host.Press(Enum.Parse<KeyCode>(rest, true)); Frames(1); break;
            case "click": Click(rest); break;
            case "pause": ui.UIGoToPauseMenu(); Frames(2); break;
            case "main": ui.UIGoToMainMenu(); Frames(2); break;
            case "menu": Menu(rest); Frames(2); break;
            case "play": Play(rest); break;
            // Sets the hero's crest directly in player data, then runs one frame.
            case "crest": GameManager.instance.playerData.CurrentCrestID = rest; Frames(1); break;
            // SECTION and KEY must each be one word; the words from the fourth on are joined again
            // with spaces, so "set General Skin my pack" passes "my pack" as the serialized value.
            case "set": plugin.Config[w[1], w[2]].SetSerializedValue(string.Join(" ", w.Skip(3))); Frames(1); break;
            case "show": Show(); break;
            default: Console.WriteLine("unknown command: " + w[0]); break;
        }
    }

    /// <summary>Each frame takes a moment of real time, as the game's do, so the plug-in's background threads move on.</summary>
    static void Frames(int n) { for (int i = 0; i < n; i++) { Host.Frame(); System.Threading.Thread.Sleep(1); } }

    static void Load(string name)
    {
        // sceneName is set before the load, so anything reading it during that load already sees
        // the new name.
        GameManager.instance.sceneName = name;
        if (lantern != null) lantern.gameObject.SetActive(name == "Cave");
        SceneManager.LoadScene(name);
        Frames(1);
    }

    /// <summary>A game menu button with that caption is clicked through the event system; else the plug-in's own window button.</summary>
    static void Click(string label)
    {
        // Takes the first MenuSelectable in find order whose child Text matches the label exactly,
        // case included.
        MenuSelectable button = UnityEngine.Object.FindObjectsOfType<MenuSelectable>()
            .FirstOrDefault(b => b.GetComponentsInChildren<Text>().Any(t => t.text == label));
        if (button != null) EventSystem.current.Click(button);
        else GUI.Click(label);
        Frames(2);
    }

    /// <summary>The player's menu input on the selected button, through the game's own input methods.</summary>
    static void Menu(string what)
    {
        GameObject selected = EventSystem.current.currentSelectedGameObject;
        // The selected object may carry no Selectable, and then nothing is sent.
        var sel = selected != null ? selected.GetComponent<Selectable>() : null;
        if (sel == null) { Console.WriteLine("nothing selected"); return; }
        var data = new AxisEventData(EventSystem.current);
        switch (what)
        {
            case "up": data.moveDir = MoveDirection.Up; sel.OnMove(data); break;
            case "down": data.moveDir = MoveDirection.Down; sel.OnMove(data); break;
            // Submit and cancel cast to MenuSelectable, so a plain Selectable that is selected
            // throws, and Main reports the error; a word other than the four does nothing, though
            // Command still runs two frames.
            case "submit": ((MenuSelectable)sel).OnSubmit(data); break;
            case "cancel": ((MenuSelectable)sel).OnCancel(data); break;
        }
    }

    static void Play(string name)
    {
        // A name with a registered source plays that source, with whatever clip it holds now. Any
        // other known clip is played once on the first AudioSource found. For example, "jump" goes
        // through the source, while "land" and "ui_select" are played once. An unknown name prints
        // a message and runs no frame.
        AudioClip clip = clips.FirstOrDefault(c => c.name == name);
        if (sources.TryGetValue(name, out AudioSource src)) src.Play();
        else if (clip != null) UnityEngine.Object.FindObjectOfType<AudioSource>().PlayOneShot(clip);
        else { Console.WriteLine("no clip " + name); return; }
        Frames(1);
    }

    /// <summary>
    /// Only a Texture2D has its corner pixel read; any other texture prints the default Color32
    /// with all channels zero.
    /// </summary>
    static string Describe(Texture t)
    {
        if (t == null) return "none";
        Color32 c = t is Texture2D t2 ? (Color32)t2.GetPixel(0, 0) : default;
        return t.name + " " + t.width + "x" + t.height + " pixel(0,0)=" + c;
    }

    /// <summary>Prints what a player would see and hear.</summary>
    static void Show()
    {
        // FindObjectsOfTypeAll is used here, unlike the other lists, so that collections are
        // listed even though they are not scene objects that Find would return.
        foreach (tk2dSpriteCollectionData coll in Resources.FindObjectsOfTypeAll<tk2dSpriteCollectionData>())
        {
            foreach (Material m in coll.materials) Console.WriteLine("atlas " + coll.name + ": " + Describe(m.mainTexture));
            foreach (tk2dSpriteDefinition d in coll.spriteDefinitions)
            {
                // A frame's material instance is preferred over its shared material when one is
                // set.
                Material m = d.materialInst != null ? d.materialInst : d.material;
                Console.WriteLine("frame " + coll.name + "/" + d.name + ": " + Describe(m.mainTexture) + " uv " + string.Join(" ", d.uvs.Select(u => u.ToString("F3"))) + " flip " + d.flipped);
            }
        }
        foreach (SpriteRenderer r in UnityEngine.Object.FindObjectsOfType<SpriteRenderer>())
            Console.WriteLine("sprite " + r.name + ": " + (r.sprite != null ? Describe(r.sprite.texture) : "none") + " color " + r.color);
        foreach (Image i in UnityEngine.Object.FindObjectsOfType<Image>())
            Console.WriteLine("image " + i.name + ": " + (i.sprite != null ? Describe(i.sprite.texture) : "none"));
        // Raw images are printed only while enabled; the other lists print disabled components
        // too.
        foreach (RawImage i in UnityEngine.Object.FindObjectsOfType<RawImage>())
            if (i.enabled) Console.WriteLine("raw image " + i.name + ": " + Describe(i.texture));
        foreach (ParticleSystem p in UnityEngine.Object.FindObjectsOfType<ParticleSystem>())
            Console.WriteLine("particles " + p.name + ": start color " + p.main.startColor.color);
        Console.WriteLine("ambient " + RenderSettings.ambientLight);
        foreach (Text t in UnityEngine.Object.FindObjectsOfType<Text>()) Console.WriteLine("text " + t.name + ": " + t.text);
        // Each pair is (key, sheet) and is printed as sheet/key, with the text looked up for that
        // key in that sheet.
        foreach (var key in GameTexts) Console.WriteLine("language " + key.Item2 + "/" + key.Item1 + ": " + TeamCherry.Localization.Language.Get(key.Item1, key.Item2));
        Console.WriteLine("sound " + (AudioSource.LastPlayed != null ? AudioSource.LastPlayed.name + " " + AudioSource.LastPlayed.samples + " samples" : "none"));
        foreach (VideoPlayer v in UnityEngine.Object.FindObjectsOfType<VideoPlayer>())
            Console.WriteLine("video " + v.name + ": clip " + (v.clip != null ? v.clip.name : "none") + " url " + v.url + " playing " + v.Playing);
        foreach (string d in GUI.Drawn) Console.WriteLine("window " + d);
        GameObject selected = EventSystem.current.currentSelectedGameObject;
        Console.WriteLine("selected " + (selected != null ? selected.name : "none") + ", paused " + GameManager.instance.isPaused + ", hero input " + (HeroController.instance.AcceptingInput ? "on" : "blocked"));
    }

    /// <summary>
    /// The keys BuildScene puts into the MainMenu sheet, checked again by Show.
    /// </summary>
    static readonly (string, string)[] GameTexts = { ("TITLE", "MainMenu"), ("CONTINUE", "MainMenu") };

    /// <summary>
    /// pixel is called for each x within each y, and its result goes to index y*w+x; for example,
    /// in a 64×64 picture the point (3,2) lands at 131. The array is filled row by row from y = 0,
    /// then applied once.
    /// </summary>
    static Texture2D Picture(string name, int w, int h, Func<int, int, Color32> pixel)
    {
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = name };
        var px = new Color32[w * h];
        for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) px[y * w + x] = pixel(x, y);
        tex.SetPixels32(px);
        tex.Apply();
        return tex;
    }

    /// <summary>
    /// A 32×32 picture in one colour, pivoted at its centre at 100 pixels per unit, so the sprite
    /// is 0.32 units wide. The sprite takes the texture's name.
    /// </summary>
    static Sprite SpriteOf(string texName, Color32 c)
    {
        Texture2D t = Picture(texName, 32, 32, (x, y) => c);
        Sprite s = Sprite.Create(t, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100f);
        s.name = texName;
        return s;
    }

    /// <summary>
    /// 441 mono samples at 44100 Hz make 10 ms of one constant value. Every clip is recorded in
    /// clips, so Play can find it by name.
    /// </summary>
    static AudioClip Clip(string name, float value)
    {
        AudioClip c = AudioClip.Create(name, 441, 1, 44100, false);
        c.SetData(Enumerable.Repeat(value, 441).ToArray(), 0);
        clips.Add(c);
        return c;
    }

    /// <summary>
    /// UnityEngine.UI components and Selectable subclasses get a RectTransform when their object is
    /// created, so Make&lt;Text&gt; has one and Make&lt;SpriteRenderer&gt; does not. A null parent
    /// leaves the object at the root.
    /// </summary>
    static T Make<T>(string name, Transform parent = null) where T : Component
    {
        var go = new GameObject(name, typeof(T).Namespace == "UnityEngine.UI" || typeof(T).IsSubclassOf(typeof(Selectable)) ? new[] { typeof(RectTransform) } : new Type[0]);
        go.transform.SetParent(parent);
        return go.AddComponent<T>();
    }

    static void BuildScene()
    {
        Make<EventSystem>("EventSystem");
        var gm = Make<GameManager>("GameManager");
        gm.inputHandler = gm.gameObject.AddComponent<InputHandler>();
        // Set takes the sheet, then the key, then the value, while Get takes the key, then the
        // sheet.
        TeamCherry.Localization.Language.Set("MainMenu", "TITLE", "Hollow Town");
        TeamCherry.Localization.Language.Set("MainMenu", "CONTINUE", "Continue");

        // The hero: a 2D Toolkit sprite drawn from a collection whose atlas is a 64x64 gradient.
        var coll = Make<tk2dSpriteCollectionData>("Knight");
        // Each pixel is (4x, 4y, 128); x and y stay below 64, so a channel reaches at most 252 and
        // fits in a byte. The corner pixel that Show prints is (0, 0, 128, 255).
        Texture2D atlas = Picture("atlas0", 64, 64, (x, y) => new Color32((byte)(x * 4), (byte)(y * 4), 128, 255));
        var mat = new Material(Shader.Find("Sprites/Default")) { name = "atlas0 material", mainTexture = atlas };
        coll.materials = new[] { mat };
        // The instances are the same array as the shared materials, not copies.
        coll.materialInsts = coll.materials;
        coll.textures = new Texture[] { atlas };
        // The list order gives the sprite ids: idle_0 is 0 and run_0 is 1, as the Idle clip below
        // refers to them.
        coll.spriteDefinitions = new[]
        {
            Frame("idle_0", 0f, 0f, 0.25f, 0.5f, tk2dSpriteDefinition.FlipMode.None, mat),
            Frame("run_0", 0.25f, 0f, 0.75f, 0.25f, tk2dSpriteDefinition.FlipMode.Tk2d, mat),
        };
        var hero = Make<HeroController>("Hero");
        var sprite = hero.gameObject.AddComponent<tk2dSprite>();
        sprite.Collection = coll;
        hero.gameObject.AddComponent<MeshFilter>();
        hero.gameObject.AddComponent<MeshRenderer>();
        var anim = new GameObject("Hero Animations").AddComponent<tk2dSpriteAnimation>();
        anim.clips = new[] { new tk2dSpriteAnimationClip { name = "Idle", frames = new[] { new tk2dSpriteAnimationFrame { spriteCollection = coll, spriteId = 0 }, new tk2dSpriteAnimationFrame { spriteCollection = coll, spriteId = 1 } } } };
        hero.gameObject.AddComponent<tk2dSpriteAnimator>().Library = anim;
        // Built only after Collection, MeshFilter and MeshRenderer are on the hero.
        sprite.ForceBuild();

        var sign = Make<SpriteRenderer>("Sign");
        sign.sprite = SpriteOf("sign_tex", new Color32(200, 50, 50, 255));
        // Animated puts this same sprite back on every frame.
        sign.gameObject.AddComponent<Animated>().own = sign.sprite;
        // A lantern that the Cave scene switches on.
        lantern = Make<SpriteRenderer>("Lantern");
        lantern.sprite = SpriteOf("lantern_tex", new Color32(250, 220, 90, 255));
        lantern.gameObject.SetActive(false);
        var lamp = Make<SpriteRenderer>("Lamp");
        lamp.sprite = SpriteOf("lamp_tex", new Color32(255, 255, 255, 255));
        // The sprite is pure white, so the orange that Show prints as the colour comes only from
        // the renderer tint.
        lamp.color = new Color(1f, 0.5f, 0f, 1f);
        var sparks = Make<ParticleSystem>("Sparks");
        var main = sparks.main; main.startColor = new Color(1f, 0.5f, 0f, 1f);

        var audio = Make<AudioSource>("Audio");
        audio.clip = Clip("jump", 0.25f);
        // Only "jump" has a registered source; every other clip is played once through Play.
        sources["jump"] = audio;
        Clip("land", 0.5f);
        var video = Make<VideoPlayer>("Intro Video");
        video.clip = new VideoClip { name = "intro" };
        video.playOnAwake = true;
        var credits = Make<VideoPlayer>("Credits Video");
        credits.clip = new VideoClip { name = "credits" };
        credits.playOnAwake = true;

        // The interface: a canvas with an icon and a title, and the UI manager with its menus.
        var canvas = Make<Canvas>("Canvas");
        canvas.gameObject.AddComponent<GraphicRaycaster>();
        Make<Image>("Icon", canvas.transform).sprite = SpriteOf("icon_tex", new Color32(50, 200, 50, 255));
        // The title is copied from the language table once, here, so later changes to the table
        // reach it only if something sets the text again.
        Make<Text>("Title", canvas.transform).text = TeamCherry.Localization.Language.Get("TITLE", "MainMenu");

        ui = Make<UIManager>("UIManager", canvas.transform);
        ui.uiAudioPlayer = ui.gameObject.AddComponent<MenuAudioController>();
        // Menu sounds share the Audio source that "jump" plays on.
        ui.uiAudioPlayer.audioSource = audio;
        ui.uiAudioPlayer.select = Clip("ui_select", 0.1f);
        ui.uiAudioPlayer.cancel = Clip("ui_cancel", 0.2f);
        ui.gameTitle = Make<SpriteRenderer>("Game Title", ui.transform);

        ui.pauseMenuScreen = Make<MenuScreen>("PauseMenuScreen", ui.transform);
        ui.pauseMenuScreen.gameObject.AddComponent<CanvasGroup>();
        var list = ui.pauseMenuScreen.gameObject.AddComponent<MenuButtonList>();
        var column = Make<VerticalLayoutGroup>("Buttons", ui.pauseMenuScreen.transform);
        foreach (var (label, type) in new[] { ("Continue", PauseMenuButton.PauseButtonType.Continue), ("Options", PauseMenuButton.PauseButtonType.Options), ("Quit", PauseMenuButton.PauseButtonType.Quit) })
        {
            var b = Make<PauseMenuButton>(label + "Button", column.transform);
            b.pauseButtonType = type;
            Make<Text>("Text", b.transform).text = label;
            // Buttons are added to the list in Continue, Options, Quit order.
            list.Add(b);
        }
        // The first PauseMenuButton under the column, Continue, is highlighted by default.
        ui.pauseMenuScreen.defaultHighlight = column.GetComponentInChildren<PauseMenuButton>();
        ui.pauseMenuScreen.gameObject.SetActive(false);

        ui.mainMenuScreen = Make<CanvasGroup>("MainMenuScreen", ui.transform);
        ui.mainMenuButtons = Make<MainMenuOptions>("MainMenuButtons", ui.mainMenuScreen.transform);
        MenuButton MainButton(string label)
        {
            var b = Make<MenuButton>(label + "Button", ui.mainMenuButtons.transform);
            Make<Text>("Text", b.transform).text = label;
            b.OnSubmitPressed.AddListener(() => Console.WriteLine("game: " + label + " pressed"));
            return b;
        }
        ui.mainMenuButtons.startButton = MainButton("Start");
        ui.mainMenuButtons.optionsButton = MainButton("Options");
        ui.mainMenuButtons.quitButton = MainButton("Quit Game");
        var links = new[] { ui.mainMenuButtons.startButton, ui.mainMenuButtons.optionsButton, ui.mainMenuButtons.quitButton };
        for (int i = 0; i < links.Length; i++)
            links[i].navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnUp = links[(i + 2) % 3], selectOnDown = links[(i + 1) % 3] };
        ui.mainMenuScreen.gameObject.SetActive(false);
        // The main menu starts hidden, with the menu state set to play mode.
        ui.menuState = GlobalEnums.MainMenuState.PLAY_MODE_MENU;
    }

    /// <summary>A frame of the atlas between two UV corners; a Tk2d-flipped frame is stored turned on its side.</summary>
    static tk2dSpriteDefinition Frame(string name, float u0, float v0, float u1, float v1, tk2dSpriteDefinition.FlipMode flip, Material mat)
    {
        // A Tk2d-flipped frame swaps the two middle corners, so its u and v run along the other
        // edges.
        Vector2[] uvs = flip == tk2dSpriteDefinition.FlipMode.Tk2d
            ? new[] { new Vector2(u0, v0), new Vector2(u0, v1), new Vector2(u1, v0), new Vector2(u1, v1) }
            : new[] { new Vector2(u0, v0), new Vector2(u1, v0), new Vector2(u0, v1), new Vector2(u1, v1) };
        // Sizes are in atlas pixels, and 64 is the atlas width. For a Tk2d frame the width and
        // height are swapped: run_0 spans 0.5 in u and 0.25 in v, so w = 16 and h = 32, the same
        // size as idle_0.
        float w = flip == tk2dSpriteDefinition.FlipMode.Tk2d ? (v1 - v0) * 64 : (u1 - u0) * 64, h = flip == tk2dSpriteDefinition.FlipMode.Tk2d ? (u1 - u0) * 64 : (v1 - v0) * 64;
        return new tk2dSpriteDefinition
        {
            name = name, material = mat, flipped = flip, uvs = uvs,
            positions = new[] { new Vector3(-w / 200f, 0, 0), new Vector3(w / 200f, 0, 0), new Vector3(-w / 200f, h / 100f, 0), new Vector3(w / 200f, h / 100f, 0) },
        };
    }
}

/// <summary>The game's animation of an object: sets its own sprite again every frame.</summary>
class Animated : MonoBehaviour
{
    /// <summary>
    /// The sprite put back on the object's renderer every frame; null clears it.
    /// </summary>
    public Sprite own;
    void Update() { GetComponent<SpriteRenderer>().sprite = own; }
}
