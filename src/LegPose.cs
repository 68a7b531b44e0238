/*
 * Places the two IK foot end points and/or the two leg targets of the player rig at positions
 * built from the LegsIK node's axes, and counts how often the game keeps those positions. Apply is
 * the entry point on each call. It resolves the rig nodes once through EnsureNodes, which walks
 * the hierarchy with FindDeep and FindChild, then writes the positions and remembers them. On the
 * next Apply, Track compares each node with what was written before, and Report logs those counts
 * at most every three seconds. Reset drops the cached nodes and counters, so the next Apply
 * searches the rig again.
 */
using System;
using System.IO;
using System.Linq;
using MelonLoader;
using UnityEngine;
using HexaBody4 = Il2CppHexabodyVR.PlayerController.HexaBodyPlayer4;

namespace PowerSlide;

/// <summary>
/// Запись позы ног в узлы IK HexaBody.
/// Пишем в концевые точки ног и/или в LegTargets и считаем,
/// удерживает ли игра записанные позиции.
/// </summary>
public static class LegPose
{
    /// <summary>
    /// Levels below the start node that FindDeep visits; 16 reaches nodes up to sixteen levels
    /// down.
    /// </summary>
    private const int MaxDepth = 16;
    /// <summary>
    /// Distance tolerance in world units: a node within 0.0005 of its written position counts as
    /// held. It is compared as a squared length, which avoids a square root.
    /// </summary>
    private const float Epsilon = 0.0005f;

    private static Transform _legsIk;
    private static Transform _rFoot;
    private static Transform _lFoot;
    private static Transform _rTarget;
    private static Transform _lTarget;
    private static Transform _rHint;
    private static Transform _lHint;
    /// <summary>
    /// Set as soon as a search runs, even a failed one, so EnsureNodes does not search again until
    /// Reset.
    /// </summary>
    private static bool _resolved;

    /// <summary>
    /// Positions written on the last Apply, read by Track on the next one to see whether the game
    /// moved the node.
    /// </summary>
    private static Vector3 _wroteR;
    private static Vector3 _wroteL;
    private static Vector3 _wroteRt;
    private static Vector3 _wroteLt;
    // The knee hint's local position before the lift, and after it. Kept across Reset, so a hint
    // that still holds the last lift is not lifted again on the next slide.
    private static Vector3 _lHintRest;
    private static Vector3 _wroteLh;
    /// <summary>
    /// These flags stay false until the first write, so the first call after Reset has nothing to
    /// compare and counts neither held nor lost.
    /// </summary>
    private static bool _trackFeet;
    private static bool _trackTargets;
    private static int _feetHeld;
    private static int _feetLost;
    private static int _targetsHeld;
    private static int _targetsLost;
    private static float _reportTimer;

    public static string Status = "поза выключена";

    public static void Reset()
    {
        _legsIk = _rFoot = _lFoot = _rTarget = _lTarget = _rHint = _lHint = null;
        _resolved = false;
        // The written positions are not cleared here; dropping the tracking flags is what stops
        // them from being compared against fresh nodes.
        _trackFeet = _trackTargets = false;
        _feetHeld = _feetLost = _targetsHeld = _targetsLost = 0;
        _reportTimer = 0f;
        Status = "поза выключена";
    }

    public static void Apply(HexaBody4 body, int writeMode, bool allowAir, float front, float side, float drop,
        float underForward, float underDrop, float hintLift, bool flip, bool verbose)
    {
        if (writeMode <= 0) { Status = "поза выключена (LegPoseWrite=0)"; return; }
        // Values above 3 act as mode 3, which writes both feet and targets.
        if (writeMode > 3) writeMode = 3;
        if (!allowAir && !body.IsGrounded) { Status = "пропуск: не на земле (LegPoseAir=0)"; return; }
        // Mode 2 still runs when only the foot points are missing, as long as LegsIK was found,
        // because it needs LegsIK only for the axes. Modes 1 and 3 also need both foot points.
        if (!EnsureNodes(body) && (writeMode != 2 || _legsIk == null)) { Status = "не нашёл узлы LegsIK"; return; }

        Vector3 o = _legsIk.position;
        Vector3 fwd = _legsIk.forward;
        Vector3 right = _legsIk.right;
        Vector3 up = _legsIk.up;

        // Example, unflipped with side=0.5: the right foot goes 0.5 to the right of LegsIK, and
        // the left foot goes 0.2 to the left (0.4 of side, opposite sign). Setting flip mirrors
        // both.
        Vector3 footR = o + fwd * front + right * (flip ? -side : side) - up * drop;
        Vector3 footL = o + fwd * underForward + right * (flip ? side * 0.4f : -side * 0.4f) - up * underDrop;

        bool writeFeet = writeMode == 1 || writeMode == 3;
        bool writeTargets = writeMode == 2 || writeMode == 3;

        if (writeFeet)
        {
            // The check runs before overwriting, so it measures what the game did to the last
            // write. Both feet add to the same held and lost counters, one count each per call.
            Track(ref _trackFeet, _rFoot, ref _wroteR, ref _feetHeld, ref _feetLost);
            Track(ref _trackFeet, _lFoot, ref _wroteL, ref _feetHeld, ref _feetLost);
            _rFoot.position = footR;
            _lFoot.position = footL;
            _wroteR = footR;
            _wroteL = footL;
            _trackFeet = true;

            if (hintLift > 0f && _rHint != null && _lHint != null)
            {
                // The lift starts from the unlifted position: the hint's own, or the one before the
                // last lift while the hint still holds it, so the lift does not add up frame by frame.
                if ((_lHint.localPosition - _wroteLh).sqrMagnitude > Epsilon * Epsilon) _lHintRest = _lHint.localPosition;
                _lHint.localPosition = _lHintRest;
                // The lift is applied in world space along LegsIK's up, starting from the rest
                // position. Only the left hint is moved, though both hints must exist.
                _lHint.position += up * hintLift;
                _wroteLh = _lHint.localPosition;
            }
        }

        // When either target was not found, the targets are skipped; in mode 2 nothing is then
        // written, but Status still reports the mode.
        if (writeTargets && _rTarget != null && _lTarget != null)
        {
            Track(ref _trackTargets, _rTarget, ref _wroteRt, ref _targetsHeld, ref _targetsLost);
            Track(ref _trackTargets, _lTarget, ref _wroteLt, ref _targetsHeld, ref _targetsLost);
            _rTarget.position = footR;
            _lTarget.position = footL;
            _wroteRt = footR;
            _wroteLt = footL;
            _trackTargets = true;
        }

        Status = $"режим {writeMode}: front={front:F2}/{side:F2}/{drop:F2} under={underForward:F2}/{underDrop:F2} нагн.колена={hintLift:F2}{(flip ? " (перевёрнуто)" : "")}";
        // Report is called only with verbose set, so its timer advances only while verbose logging
        // is on.
        if (verbose) Report(verbose);
    }

    private static void Track(ref bool tracking, Transform node, ref Vector3 last,
        ref int held, ref int lost)
    {
        if (!tracking || node == null) return;
        Vector3 now = node.position;
        if ((now - last).sqrMagnitude <= Epsilon * Epsilon) held++;
        else lost++;
    }

    private static void Report(bool verbose)
    {
        _reportTimer += Time.deltaTime;
        // Frame time adds up across calls and returns to zero after each log, so a line appears
        // about every three seconds of calls.
        if (_reportTimer < 3f) return;
        _reportTimer = 0f;
        if (!verbose) return;

        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        sb.Append("[SlideMod] LegPose: ");
        sb.Append(Status);
        sb.Append(" | ");
        if (_trackFeet) sb.Append($"FootPoint удержал {_feetHeld} кадров, игра перезаписала {_feetLost}");
        if (_trackTargets)
        {
            if (_trackFeet) sb.Append("; ");
            sb.Append($"LegTarget удержал {_targetsHeld} кадров, игра перезаписала {_targetsLost}");
        }
        MelonLogger.Msg(sb.ToString());
    }

    private static bool EnsureNodes(HexaBody4 body)
    {
        // The cached result is true only when LegsIK and both foot points exist; the hints and
        // targets may still be null.
        if (_resolved) return _legsIk != null && _rFoot != null && _lFoot != null;
        _resolved = true;

        Transform root = body.transform.root;
        _legsIk = FindDeep(root, "LegsIK", MaxDepth);
        if (_legsIk == null)
        {
            MelonLogger.Warning("[SlideMod] LegPose: в риге нет узла LegsIK, позу ног применить не к чему");
            return false;
        }

        Transform r = FindChild(_legsIk, "LegR");
        Transform l = FindChild(_legsIk, "LegL");
        _rFoot = FindDeep(r, "FootRPoint", MaxDepth);
        _lFoot = FindDeep(l, "FootLPoint", MaxDepth);
        _rHint = FindChild(r, "IKHint");
        _lHint = FindChild(l, "IKHint");

        // LegTargets is tried in this order: anywhere under LegsIK's parent, anywhere under
        // LegsIK, a direct child of that parent, then a direct child of the rig root. If all of
        // these fail, both targets stay null, because FindChild returns null for a null parent.
        Transform lt = FindDeep(_legsIk.parent, "LegTargets", MaxDepth);
        if (lt == null) lt = FindDeep(_legsIk, "LegTargets", MaxDepth);
        if (lt == null) lt = FindChild(_legsIk.parent, "LegTargets");
        if (lt == null) lt = FindChild(root, "LegTargets");
        _rTarget = FindChild(lt, "RLegTarget");
        _lTarget = FindChild(lt, "LLegTarget");

        MelonLogger.Msg($"[SlideMod] LegPose: LegsIK={Path(_legsIk)}");
        MelonLogger.Msg($"[SlideMod] LegPose: FootRPoint={Path(_rFoot)}");
        MelonLogger.Msg($"[SlideMod] LegPose: FootLPoint={Path(_lFoot)}");
        MelonLogger.Msg($"[SlideMod] LegPose: IKHint R/L={Path(_rHint)} / {Path(_lHint)}");
        MelonLogger.Msg($"[SlideMod] LegPose: RLegTarget={Path(_rTarget)}");
        MelonLogger.Msg($"[SlideMod] LegPose: LLegTarget={Path(_lTarget)}");

        // Apply always writes the foot points in modes 1 and 3, so both must exist. Otherwise those
        // modes are disabled until Reset, and mode 2 writes the targets alone.
        if (_rFoot == null || _lFoot == null)
        {
            MelonLogger.Warning("[SlideMod] LegPose: нет концевых точек IK, нужен режим записи в LegTargets");
            return false;
        }

        return true;
    }

    private static Transform FindChild(Transform parent, string name)
    {
        if (parent == null) return null;
        try
        {
            int count = parent.childCount;
            for (int i = 0; i < count; i++)
            {
                Transform child = parent.GetChild(i);
                if (child != null && child.name == name) return child;
            }
        }
        catch (Exception ex) { MelonLogger.Warning("[SlideMod] LegPose: поиск '" + name + "' не удался: " + ex.Message); }
        return null;
    }

    private static Transform FindDeep(Transform parent, string name, int depth)
    {
        // The search is depth-first, checking a parent before its children, and returns the first
        // match in child order. An exception while walking is logged, ends the scan of that node's
        // children and returns null from it.
        if (parent == null || depth < 0) return null;
        if (parent.name == name) return parent;
        try
        {
            int count = parent.childCount;
            for (int i = 0; i < count; i++)
            {
                Transform found = FindDeep(parent.GetChild(i), name, depth - 1);
                if (found != null) return found;
            }
        }
        catch (Exception ex) { MelonLogger.Warning("[SlideMod] LegPose: обход '" + name + "' прерван: " + ex.Message); }
        return null;
    }

    private static string Path(Transform t)
    {
        if (t == null) return "нет";
        // If the path cannot be built, the node's own name is shown instead.
        try { return PathOf(t); }
        catch (Exception) { return t.name; }
    }

    private static string PathOf(Transform t)
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder(t.name);
        Transform p = t.parent;
        int guard = 0;
        // Each ancestor's name is put in front to form root/…/name; the guard stops after 32
        // ancestors.
        while (p != null && guard++ < 32)
        {
            sb.Insert(0, '/');
            sb.Insert(0, p.name);
            p = p.parent;
        }
        return sb.ToString();
    }
}
