/*
 * The watching part of T2DEngine, run at the end of each Tick. Enforce goes over the hot holders
 * and runs Check on each, so an object the game has set back to its own sprite gets ours again;
 * while the game is trusted to announce changes of that kind, each holder is checked only once
 * every SafetyFrames frames. PollCold goes over the cold list a few holders a frame, so that the
 * whole list is checked once per ColdPeriod, or once per SafetyColdPeriod for trusted kinds, and
 * promotes a holder to hot once a pack touches its sprite. Holders asleep under a T2DWake are
 * skipped in both; T2DWake tells the engine when its object is enabled or disabled.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Exuvia;

internal static partial class T2DEngine
{
    /// <summary>
    /// hotList is copied from hot whenever hotChanged is set, because Check may call MarkHot and
    /// change hot while it is walked. awakeHot counts the holders that are not asleep, for the
    /// summary log. Trusted kinds are checked when (frame + Id) is a multiple of SafetyFrames, so
    /// the safety checks are spread over the frames.
    /// </summary>
    private static void Enforce()
    {
        if (wanted.Count == 0) return;
        if (hotChanged)
        {
            hotChanged = false;
            hotList.Clear();
            hotList.AddRange(hot.Values);
        }

        int frame = Time.frameCount;
        int awake = 0;
        for (int i = 0; i < hotList.Count; i++)
        {
            var h = hotList[i];
            if (h.Dead) continue;
            // Woke handles the object when it is enabled again; until then only Polled is
            // cleared, so the first poll after waking does not count a change.
            if (h.Asleep)
            {
                Check(h, false);
                continue;
            }
            awake++;
            if (trusted[h.IsImg ? 1 : 0] && ((frame + h.Id) & int.MaxValue) % SafetyFrames != 0) continue;
            Check(h, true);
        }
        awakeHot = awake;
    }

    /// <summary>
    /// Example: 300 cold holders at 60 frames a second take ceil(300 × 0.0167 / 0.1) = 51 a frame,
    /// a pass every six frames. coldPass counts the passes; holders of a trusted kind are checked
    /// only on every tenth pass (SafetyColdPeriod / ColdPeriod). A holder found Touched goes to
    /// hot, as in Slice; Replaced ones are already moved there by Handle.
    /// </summary>
    private static void PollCold()
    {
        if (wanted.Count == 0 || cold.Count == 0) return;
        float dt = Mathf.Min(Time.unscaledDeltaTime, ColdPeriod);
        int n = Mathf.Min(cold.Count, Mathf.Max(1, Mathf.CeilToInt(cold.Count * dt / ColdPeriod)));
        int safetyEvery = Mathf.Max(1, Mathf.RoundToInt(SafetyColdPeriod / ColdPeriod));

        for (int k = 0; k < n; k++)
        {
            if (coldAt >= cold.Count)
            {
                coldAt = 0;
                coldPass++;
            }
            var h = cold[coldAt++];
            // Promoted holders are polled by Enforce; they and dead ones leave the list at the
            // next scene load.
            if (h.Hot || h.Dead) continue;
            if (h.Asleep)
            {
                Check(h, false);
                continue;
            }
            if (trusted[h.IsImg ? 1 : 0] && coldPass % safetyEvery != 0) continue;
            if (Check(h, true) && lastFound == Touched) MarkHot(h.Sr, h.Img);
        }
    }
}

/// <summary>
/// Added by Listen to each watched object: OnEnable passes the object's renderer or image to Woke,
/// OnDisable passes their ids to Slept. The components are kept from the first OnEnable, because
/// they may already be destroyed when OnDisable runs as the object is destroyed.
/// </summary>
internal sealed class T2DWake : MonoBehaviour
{
    private SpriteRenderer sr;
    private Image img;

    private void OnEnable()
    {
        if (sr == null) sr = GetComponent<SpriteRenderer>();
        if (img == null) img = GetComponent<Image>();
        T2DEngine.Woke(sr, img);
    }

    private void OnDisable()
    {
        if (sr != null) T2DEngine.Slept(sr.GetInstanceID());
        if (img != null) T2DEngine.Slept(img.GetInstanceID());
    }
}
