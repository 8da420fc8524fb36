/*
 * Stand-in for the game's own classes that the plug-in reads, patches or calls: the managers
 * (GameManager, UIManager, InputHandler, HeroController), the menus (MenuScreen, MenuButtonList,
 * MenuSelectable, MenuButton, PauseMenuButton, MainMenuOptions and their helpers) and the 2D
 * Toolkit sprite classes. Each holds the fields the plug-in uses and does the plain part of its
 * job: showing and hiding menus, pausing, blocking input, building a sprite's mesh.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static class GlobalEnums
{
    public enum MainMenuState { LOGO, MAIN_MENU, OPTIONS_MENU, PAUSE_MENU, PLAY_MODE_MENU }
}

public sealed class PlayerData { public string CurrentCrestID = ""; }

public class InputHandler : MonoBehaviour
{
    public bool PauseAllowed { get; private set; } = true;
    public void PreventPause() { PauseAllowed = false; }
    public void AllowPause() { PauseAllowed = true; }
    public bool UIInput { get; private set; } = true;
    public void StartUIInput() { UIInput = true; }
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    public static GameManager SilentInstance => instance;
    public InputHandler inputHandler;
    public PlayerData playerData = new PlayerData();
    public string sceneName = "";
    public bool isPaused;
    void Awake() { instance = this; }
}

public class HeroController : MonoBehaviour
{
    public static HeroController instance;
    public static HeroController SilentInstance => instance;
    public readonly List<object> InputBlockers = new List<object>();
    public void AddInputBlocker(object who) { if (!InputBlockers.Contains(who)) InputBlockers.Add(who); }
    public void RemoveInputBlocker(object who) { InputBlockers.Remove(who); }
    public bool AcceptingInput => InputBlockers.Count == 0;
    void Awake() { instance = this; }
}

public sealed class MenuAudioController : MonoBehaviour
{
    public AudioSource audioSource;
    public AudioClip select, cancel;
    public void PlaySelect() { if (audioSource != null) audioSource.PlayOneShot(select); }
    public void PlayCancel() { if (audioSource != null) audioSource.PlayOneShot(cancel); }
}

public class MenuScreen : MonoBehaviour
{
    public Selectable defaultHighlight;
    public void HighlightDefault() { if (defaultHighlight != null) defaultHighlight.Select(); }
}

public sealed class MainMenuOptions : MonoBehaviour
{
    public MenuButton startButton, optionsButton, quitButton;
}

/// <summary>Lists the buttons of a menu; entries are read by the plug-in through reflection.</summary>
public sealed class MenuButtonList : MonoBehaviour
{
    [Serializable]
    private class Entry
    {
        public Selectable selectable = null;
        public bool alsoAffectParent = false;
        public CanvasGroup group = null;
    }
    private Entry[] entries = new Entry[0];
    private bool isDirty = true;
    /// <summary>Links the active entries up and down, wrapping at the ends.</summary>
    public void SetupActive()
    {
        var active = entries.Select(e => e.selectable).Where(s => s != null && s.gameObject.activeInHierarchy).ToList();
        for (int i = 0; i < active.Count; i++)
        {
            Navigation n = active[i].navigation;
            n.mode = Navigation.Mode.Explicit;
            n.selectOnUp = active[(i + active.Count - 1) % active.Count];
            n.selectOnDown = active[(i + 1) % active.Count];
            active[i].navigation = n;
        }
        isDirty = false;
    }
    /// <summary>For a host building a menu: the buttons in order.</summary>
    public void Add(Selectable s) { entries = entries.Concat(new[] { new Entry { selectable = s } }).ToArray(); isDirty = true; }
    void OnEnable() { if (isDirty) SetupActive(); }
}

public sealed class ChangeTextFontScaleOnHandHeld : MonoBehaviour { }
public sealed class FixVerticalAlign : MonoBehaviour { public void AlignAuto() { } }
public sealed class MenuButtonListCondition : MonoBehaviour { }
public sealed class AutoLocalizeTextUI : MonoBehaviour { }

/// <summary>The game's FSM that plays the subtitle animation; there is no animation here.</summary>
public sealed class PlayMakerFSM
{
    /// <summary>
    /// The event is dropped, whereas PlayMaker's FSM, a MonoBehaviour there, passes it to its state
    /// machine.
    /// </summary>
    public void SendEvent(string name) { }
}

public class UIManager : MonoBehaviour
{
    private static UIManager _instance;
    public static UIManager instance => _instance;
    public MenuScreen pauseMenuScreen;
    public CanvasGroup mainMenuScreen;
    public MainMenuOptions mainMenuButtons;
    public MenuAudioController uiAudioPlayer;
    public SpriteRenderer gameTitle;
    public GlobalEnums.MainMenuState menuState = GlobalEnums.MainMenuState.MAIN_MENU;
    public PlayMakerFSM subtitleFSM = new PlayMakerFSM();
    public bool IsFadingMenu { get; private set; }
    void Awake() { _instance = this; }

    public static void HighlightSelectableNoSound(Selectable s) { if (s != null) s.Select(); }

    /// <summary>Opens the pause menu: the game pauses and its first button is selected.</summary>
    public void UIGoToPauseMenu()
    {
        GameManager.instance.isPaused = true;
        menuState = GlobalEnums.MainMenuState.PAUSE_MENU;
        StartCoroutine(ShowMenu(pauseMenuScreen));
    }
    public void UIClosePauseMenu()
    {
        GameManager.instance.isPaused = false;
        menuState = GlobalEnums.MainMenuState.PLAY_MODE_MENU;
        StartCoroutine(HideMenu(pauseMenuScreen, false));
    }
    public void UIGoToMainMenu()
    {
        menuState = GlobalEnums.MainMenuState.MAIN_MENU;
        mainMenuScreen.gameObject.SetActive(true);
        mainMenuScreen.alpha = 1f; mainMenuScreen.interactable = true;
        if (mainMenuButtons != null && mainMenuButtons.startButton != null) mainMenuButtons.startButton.Select();
    }

    public IEnumerator ShowMenu(MenuScreen menu)
    {
        IsFadingMenu = true;
        menu.gameObject.SetActive(true);
        yield return null;
        IsFadingMenu = false;
        menu.HighlightDefault();
    }
    public IEnumerator HideMenu(MenuScreen menu, bool disable)
    {
        IsFadingMenu = true;
        yield return null;
        menu.gameObject.SetActive(false);
        IsFadingMenu = false;
    }
    public IEnumerator FadeOutCanvasGroup(CanvasGroup group, bool disable, bool stopBlocking)
    {
        IsFadingMenu = true;
        group.interactable = false;
        yield return null;
        group.alpha = 0f;
        if (disable) group.gameObject.SetActive(false);
        IsFadingMenu = false;
    }
    public IEnumerator FadeInSprite(SpriteRenderer sprite) { sprite.color = Color.white; yield break; }
    public IEnumerator FadeOutSprite(SpriteRenderer sprite) { sprite.color = Color.clear; yield break; }
}

public class MenuSelectable : Selectable
{
    public Animator flashEffect;
    protected void PlaySubmitSound() { UIManager.instance?.uiAudioPlayer?.PlaySelect(); }
    public void ForceDeselect() { if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject) EventSystem.current.SetSelectedGameObject(null); }
    public virtual void OnSubmit(BaseEventData eventData) { }
    public virtual void OnCancel(BaseEventData eventData) { }
}

namespace UnityEngine.UI
{
    public class MenuButton : MenuSelectable
    {
        public enum MenuButtonType { Proceed, Activate, CustomSubmit }
        public MenuButtonType buttonType;
        public UnityEngine.Events.UnityEvent OnSubmitPressed = new UnityEngine.Events.UnityEvent();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnSubmit(BaseEventData eventData)
        {
            if (!interactable) return;
            PlaySubmitSound();
            OnSubmitPressed?.Invoke();
        }
    }
}

public class PauseMenuButton : MenuSelectable
{
    public enum PauseButtonType { Continue, Options, Quit }
    public PauseButtonType pauseButtonType;

    /// <summary>Continue closes the pause menu, Quit goes to the main menu.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnSubmit(BaseEventData eventData)
    {
        if (!interactable) return;
        PlaySubmitSound();
        UIManager ui = UIManager.instance;
        if (pauseButtonType == PauseButtonType.Continue) ui.UIClosePauseMenu();
        else if (pauseButtonType == PauseButtonType.Quit) { ui.UIClosePauseMenu(); ui.UIGoToMainMenu(); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnCancel(BaseEventData eventData) { UIManager.instance.UIClosePauseMenu(); }
}

// 2D Toolkit

public class tk2dSpriteDefinition
{
    public enum FlipMode { None, Tk2d, TPackerCW }
    public string name = "";
    /// <summary>Corners of the quad: bottom left, bottom right, top left, top right.</summary>
    public Vector3[] positions;
    public Vector2[] uvs;
    public FlipMode flipped;
    public Material material;
    public Material materialInst;
}

public class tk2dSpriteCollectionData : MonoBehaviour
{
    public tk2dSpriteDefinition[] spriteDefinitions;
    public Material[] materials;
    public Material[] materialInsts;
    public Texture[] textures;
}

/// <summary>
/// The mesh property returns the shared mesh itself, while Unity's mesh getter makes and assigns a
/// copy of the shared mesh on first access.
/// </summary>
public sealed class MeshFilter : Component { public Mesh sharedMesh; public Mesh mesh { get => sharedMesh; set => sharedMesh = value; } }
/// <summary>
/// Plain fields hand out the stored arrays, whereas Unity's vertices and uv properties return
/// copies and assigning them updates the mesh data.
/// </summary>
public sealed class Mesh : UnityEngine.Object { public Vector3[] vertices; public Vector2[] uv; }

public class tk2dBaseSprite : MonoBehaviour
{
    public tk2dSpriteCollectionData Collection;
    public int spriteId;
    public tk2dSpriteDefinition CurrentSprite => Collection.spriteDefinitions[spriteId];
    /// <summary>Rebuilds the mesh from the current definition and sets its material.</summary>
    public void ForceBuild()
    {
        MeshFilter f = GetComponent<MeshFilter>();
        tk2dSpriteDefinition d = CurrentSprite;
        if (f.sharedMesh == null) f.sharedMesh = new Mesh();
        f.sharedMesh.vertices = (Vector3[])d.positions.Clone();
        f.sharedMesh.uv = (Vector2[])d.uvs.Clone();
        Renderer r = GetComponent<Renderer>();
        if (r != null) r.sharedMaterial = d.materialInst != null ? d.materialInst : d.material;
    }
}
public class tk2dSprite : tk2dBaseSprite { }

public sealed class tk2dSpriteAnimationFrame { public tk2dSpriteCollectionData spriteCollection; public int spriteId; }
public sealed class tk2dSpriteAnimationClip { public string name = ""; public tk2dSpriteAnimationFrame[] frames; }
public sealed class tk2dSpriteAnimation : MonoBehaviour { public tk2dSpriteAnimationClip[] clips; }
public sealed class tk2dSpriteAnimator : MonoBehaviour { public tk2dSpriteAnimation Library; }
