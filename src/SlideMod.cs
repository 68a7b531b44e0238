/*
 * Adds a crouch slide to a HexaBodyPlayer4 rig as a MelonLoader mod. OnUpdate reads crouch, jump
 * and stick input to start, confirm or cancel a slide: a ground entry waits for a crouch-depth
 * check, and an air entry waits for landing. OnFixedUpdate drives the physics, decaying and
 * capping a target speed and rewriting the loco ball's horizontal velocity each step; it also runs
 * a separate post-jump boost window. Starting and stopping a slide drive side effects keyed on the
 * same _sliding flag: looping skid audio through MCI string commands, pooled dust quads and cubes
 * tinted from the ground under the player, and an optional leg pose in OnLateUpdate. A scene load
 * resets per-scene state and discards the cached body and dust objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Il2CppHexabodyVR.PlayerController;
using MelonLoader;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

[assembly: MelonInfo(typeof(PowerSlide.SlideMod), "SlideMod", "0.15.1", null)]

namespace PowerSlide;

/// <summary>
/// MelonLoader creates the single instance named in the assembly's MelonInfo attribute and calls
/// the overrides below; all state lives in instance fields shared between the Update, FixedUpdate
/// and LateUpdate callbacks.
/// </summary>
public sealed class SlideMod : MelonMod
{
    /// <summary>
    /// One pooled dust billboard. active marks it as in use, life counts frame time up to maxLife,
    /// and life/maxLife drives both the scale blend from startScale to endScale and the alpha fade;
    /// vel is a constant drift in world units per second.
    /// </summary>
    private class DustQuad
    {
        public GameObject go;
        public Material mat;
        public MeshRenderer rend;
        public float life;
        public float maxLife;
        public bool active;
        public Vector3 vel;
        public Vector3 startScale;
        public Vector3 endScale;
    }

    /// <summary>
    /// One pooled dust cube, handled like DustQuad, plus angVel, a spin in degrees per second
    /// applied through Transform.Rotate each frame.
    /// </summary>
    private class DustCube
    {
        public GameObject go;
        public Material mat;
        public MeshRenderer rend;
        public float life;
        public float maxLife;
        public bool active;
        public Vector3 vel;
        public Vector3 angVel;
        public Vector3 startScale;
        public Vector3 endScale;
    }

    /// <summary>
    /// Category is both the preferences category id and its display name. Alias is the MCI device
    /// alias that every sound command addresses, so only one skid sound is open at a time.
    /// </summary>
    private const string Category = "SlideMod";
    private const string Alias = "slidemod_skid";

    /// <summary>
    /// A crouch press counts as a real crouch only if the body's crouch amount rises by more than
    /// CrouchConfirmDelta within CrouchConfirmWindow seconds; for example, a press at amount 0.40
    /// must pass 0.43 within 0.3 s.
    /// </summary>
    private const float CrouchConfirmWindow = 0.3f;
    private const float CrouchConfirmDelta = 0.03f;
    /// <summary>
    /// A latched slide ignores the stick for MoveCancelGrace seconds after start, and the stick
    /// must then stay past the threshold for MoveCancelHold seconds to cancel. SoundPollInterval is
    /// the fixed-time spacing of MCI mode polls.
    /// </summary>
    private const float MoveCancelGrace = 0.25f;
    private const float MoveCancelHold = 0.1f;
    private const float SoundPollInterval = 0.2f;

    /// <summary>
    /// Preference entries are created in OnInitializeMelon and read through .Value at each use, so
    /// the code always sees the entry's current value rather than a copy taken at startup.
    /// </summary>
    private MelonPreferences_Entry<float> _minStartSpeed;
    private MelonPreferences_Entry<float> _exitSpeed;
    private MelonPreferences_Entry<float> _entryBoost;
    private MelonPreferences_Entry<float> _entryHold;
    private MelonPreferences_Entry<float> _slideFriction;
    private MelonPreferences_Entry<int> _slideCrouchLevel;
    private MelonPreferences_Entry<float> _slideDecay;
    private MelonPreferences_Entry<float> _speedCap;
    private MelonPreferences_Entry<float> _maxSlideTime;
    private MelonPreferences_Entry<float> _minSlideTime;
    private MelonPreferences_Entry<bool> _airSlideEnabled;
    private MelonPreferences_Entry<float> _minAirSpeed;
    private MelonPreferences_Entry<float> _airLandingBoost;
    private MelonPreferences_Entry<bool> _airSlideFacesLook;
    private MelonPreferences_Entry<bool> _autoLatch;
    private MelonPreferences_Entry<float> _moveCancelThreshold;
    private MelonPreferences_Entry<float> _jumpBoost;
    private MelonPreferences_Entry<float> _jumpBoostTime;
    private MelonPreferences_Entry<bool> _slideSound;
    private MelonPreferences_Entry<string> _customSoundFile;
    private MelonPreferences_Entry<bool> _verbose;
    private MelonPreferences_Entry<bool> _legsDiag;
    private MelonPreferences_Entry<float> _legsDiagDelay;
    private MelonPreferences_Entry<bool> _legPose;
    private MelonPreferences_Entry<int> _legPoseWrite;
    private MelonPreferences_Entry<bool> _legPoseAir;
    private MelonPreferences_Entry<float> _legPoseFront;
    private MelonPreferences_Entry<float> _legPoseSide;
    private MelonPreferences_Entry<float> _legPoseDrop;
    private MelonPreferences_Entry<float> _legPoseUnder;
    private MelonPreferences_Entry<float> _legPoseUnderDrop;
    private MelonPreferences_Entry<float> _legPoseHintLift;
    private MelonPreferences_Entry<bool> _legPoseFlip;
    private MelonPreferences_Entry<bool> _dustMatchSurface;
    private MelonPreferences_Entry<string> _dustColorOverrides;
    private MelonPreferences_Entry<float> _dustAmount;

    /// <summary>
    /// Cached player rig found by EnsureBody. Nearly every method dereferences it, and it is
    /// cleared on each scene load.
    /// </summary>
    private HexaBodyPlayer4 _body;
    /// <summary>
    /// _sliding gates slide physics, dust and leg pose. _latched is a per-slide copy of AutoLatch:
    /// when true, releasing crouch no longer ends the slide but stick movement does. _fromAir and
    /// _landed drive the landing boost.
    /// </summary>
    private bool _sliding;
    private bool _latched;
    private bool _fromAir;
    private bool _landed;
    /// <summary>
    /// Horizontal speed that HoldSpeed forces onto the ball while grounded; set at start, decayed
    /// and capped each fixed step, and raised by landing or jump boosts.
    /// </summary>
    private float _targetSpeed;
    private float _elapsed;
    private float _logTimer;
    private bool _missingLogged;
    /// <summary>
    /// LegsDiag runs at most once per scene; _diagTimer accumulates frame time after the body is
    /// found.
    /// </summary>
    private bool _diagDone;
    private float _diagTimer;

    /// <summary>
    /// Ground-entry confirmation state: the crouch amount at the press and the Time.time deadline
    /// for the depth check. _moveTimer accumulates how long the stick has been past the cancel
    /// threshold.
    /// </summary>
    private bool _pendingCrouch;
    private float _crouchFrom;
    private float _crouchDeadline;
    private float _moveTimer;
    /// <summary>
    /// Set while airborne with crouch held; _airPrepDir holds the slide direction chosen at that
    /// moment, so the later landing slide follows it.
    /// </summary>
    private bool _airPrep;
    private Vector3 _airPrepDir;

    /// <summary>
    /// A jump boost window is active while _boostTimer &gt; 0, counted down in fixed time.
    /// _boostDir and _boostTarget are the flat direction and speed it pushes toward, and
    /// _boostAirborne latches once the ball rises during the window.
    /// </summary>
    private float _boostTimer;
    private float _boostTarget;
    private Vector3 _boostDir;
    private float _boostLogTimer;
    private bool _boostAirborne;
    /// <summary>
    /// The body's own jump bonus values captured at the first push of a window, so EndBoost can put
    /// them back after ApplyGameJumpBonus overwrites them.
    /// </summary>
    private bool _jumpBonusCaptured;
    private float _baseJumpMovement;
    private float _baseJumpSprint;
    private MelonPreferences_Entry<float> _jumpBoostGain;

    /// <summary>
    /// _dustActive gates UpdateSlideDust. The pools are built lazily and set to null by ClearDust,
    /// and both spawn timers advance in scaled frame time.
    /// </summary>
    private bool _dustActive;
    private List<DustQuad> _dustPool;
    private List<DustCube> _cubePool;
    private Camera _dustCam;
    /// <summary>
    /// -1 means no layer has been found yet; EnsureDustCamera resolves it once, and new particles
    /// keep the default layer until then.
    /// </summary>
    private int _dustLayer = -1;
    private float _dustSpawnTimer;
    private float _cubeSpawnTimer;
    private float _surfaceColorTimer;
    /// <summary>
    /// The base colours' alpha is the starting alpha of each particle's fade, and their RGB is used
    /// when surface matching is off. The current colours blend toward ground samples and are
    /// applied at each spawn.
    /// </summary>
    private Color _dustBaseColor = new Color(0.98f, 0.90f, 0.70f, 0.50f);
    private Color _cubeBaseColor = new Color(1.00f, 0.88f, 0.40f, 0.65f);
    private Color _dustCurrentColor = new Color(0.98f, 0.90f, 0.70f, 0.50f);
    private Color _cubeCurrentColor = new Color(1.00f, 0.88f, 0.40f, 0.65f);
    /// <summary>
    /// Last colour source that was logged, so the verbose colour log prints only when the source
    /// changes.
    /// </summary>
    private string _surfaceSource = "";
    private string _dustShaderName;

    /// <summary>
    /// _soundPath is the file MCI opens. _soundStaged means it is a temp copy that
    /// OnDeinitializeMelon deletes. _mciOpen tracks whether the alias is open. _mciWarned limits
    /// failure warnings to one per session, and _soundTried lists the probed paths for the
    /// not-found warning.
    /// </summary>
    private string _soundPath;
    private bool _soundStaged;
    private bool _mciOpen;
    private bool _mciWarned;
    private float _soundPoll;
    private readonly List<string> _soundTried = new List<string>();
    private bool _ikDisabled;
    private List<Behaviour> _disabledIk;
    private bool _legsIkDisabled;
    private GameObject _legsIkGo;

    /// <summary>
    /// Registers every setting, then logs the values it read and resolves the skid sound.
    /// MelonPreferences returns a saved value for an entry when one exists, so the defaults here
    /// only apply to missing entries.
    /// </summary>
    public override void OnInitializeMelon()
    {
        MelonPreferences.CreateCategory(Category, Category);

        _minStartSpeed = MelonPreferences.CreateEntry(
            Category, "MinStartSpeed", 2.0f,
            "Порог скорости для старта подката на земле (м/с)");

        _exitSpeed = MelonPreferences.CreateEntry(
            Category, "ExitSpeed", 0.6f,
            "Ниже этой скорости подкат заканчивается (м/с)");

        _entryBoost = MelonPreferences.CreateEntry(
            Category, "EntryBoost", 2.4f,
            "Рывок на входе в подкат (м/с), добавляется сразу и не ограничен потолком");

        _entryHold = MelonPreferences.CreateEntry(
            Category, "EntryHold", 0.45f,
            "Сколько секунд после старта потолок скорости не давит на подкат (с)");

        _slideFriction = MelonPreferences.CreateEntry(
            Category, "SlideFriction", 0.15f,
            "Трение шара во время подката: меньше = дольше скользит");

        _slideCrouchLevel = MelonPreferences.CreateEntry(
            Category, "SlideCrouchLevel", 3,
            "Уровень приседа на подкате: 0 стоя, 1 колено, 2 присед, 3 глубокий, 4 на попе");

        _slideDecay = MelonPreferences.CreateEntry(
            Category, "SlideDecay", 0.85f,
            "Насколько скорость падает за секунду подката (м/с): меньше = дольше лёд");

        // 0 disables the cap; CapTargetSpeed checks for a positive value.
        _speedCap = MelonPreferences.CreateEntry(
            Category, "SlideSpeedCap", 5.0f,
            "Потолок скорости на подкате (м/с), 0 = без ограничения");

        // 0 disables the time limit; TryCancelSlide checks for a positive value.
        _maxSlideTime = MelonPreferences.CreateEntry(
            Category, "MaxSlideTime", 4.0f,
            "Жёсткий предел длительности подката (с), 0 = без предела");

        _minSlideTime = MelonPreferences.CreateEntry(
            Category, "MinSlideTime", 0.35f,
            "Минимальная длительность подката, чтобы не гасить короткие скольжения");

        _airSlideEnabled = MelonPreferences.CreateEntry(
            Category, "AirSlideEnabled", true,
            "Слайд в прыжке: зажал стик назад в воздухе — приземлился и поехал");

        _minAirSpeed = MelonPreferences.CreateEntry(
            Category, "MinAirSpeed", 1.2f,
            "Минимальная горизонтальная скорость в воздухе для слайда (м/с)");

        _airLandingBoost = MelonPreferences.CreateEntry(
            Category, "AirLandingBoost", 1.2f,
            "Добавка к скорости в момент приземления (м/с)");

        _airSlideFacesLook = MelonPreferences.CreateEntry(
            Category, "AirSlideFacesLook", false,
            "Слайд в воздухе идёт туда, куда смотришь, а не туда, куда летишь");

        _autoLatch = MelonPreferences.CreateEntry(
            Category, "AutoLatch", true,
            "Не удерживать стик назад: подкат продолжается сам");

        // MovementInputActive clamps this to 0..1 and compares it with the length of the stick
        // vector, not with each axis.
        _moveCancelThreshold = MelonPreferences.CreateEntry(
            Category, "MoveCancelThreshold", 0.5f,
            "Отклонение стика, которым отменяется подкат (0..1, меньше = чувствительнее)");

        // Added on top of the current flat speed to form the boost target, and also added to the
        // game's jump bonuses in ApplyGameJumpBonus.
        _jumpBoost = MelonPreferences.CreateEntry(
            Category, "JumpBoost", 1.67f,
            "Насколько ускоряет прыжок во время подката (м/с, 0 = выключить)");

        _jumpBoostTime = MelonPreferences.CreateEntry(
            Category, "JumpBoostTime", 0.4f,
            "Сколько секунд после прыжка держится ускорение");

        // Floored at 0.1 in ApplyGameJumpBonus, so 0 or a negative value cannot zero out the
        // game's own bonus.
        _jumpBoostGain = MelonPreferences.CreateEntry(
            Category, "JumpBoostGain", 2.0f,
            "Во сколько раз усилить штатный бонус рывка при прыжке (1 = не трогать)");

        _slideSound = MelonPreferences.CreateEntry(
            Category, "SlideSound", true,
            "Звук скольжения");

        // FindSound resolves a relative value against the DLL folder, its parent, and subfolders,
        // and appends .wav when no extension is given.
        _customSoundFile = MelonPreferences.CreateEntry(
            Category, "CustomSoundFile", "SlideMod/slide_skid",
            "Свой звук скольжения (WAV) относительно папки Mods, без расширения. Ищется и в папке DLL, и рядом с ней, и вглубь");

        _verbose = MelonPreferences.CreateEntry(
            Category, "Verbose", true,
            "Подробный лог скорости, приседа и стика");

        _legsDiag = MelonPreferences.CreateEntry(
            Category, "LegsDiag", false,
            "Разовая диагностика рига ног: иерархия, аниматор, кости, отчёт в Mods\\SlideMod\\legs-diag.txt");

        _legsDiagDelay = MelonPreferences.CreateEntry(
            Category, "LegsDiagDelay", 3.0f,
            "Сколько секунд ждать перед дампом рига (чтобы аниматор успел инициализироваться)");

        _legPose = MelonPreferences.CreateEntry(
            Category, "LegPose", false,
            "Поза ног: одна нога вытянута вперёд, вторая согнута и убрана под неё");

        _legPoseWrite = MelonPreferences.CreateEntry(
            Category, "LegPoseWrite", 1,
            "Куда писать позу: 0 выключить, 1 в концевые точки IK (FootPoint), 2 в цели шага (LegTarget), 3 в оба");

        _legPoseAir = MelonPreferences.CreateEntry(
            Category, "LegPoseAir", false,
            "Держать позу в прыжке, а не только на земле");

        _legPoseFront = MelonPreferences.CreateEntry(
            Category, "LegPoseFront", 0.55f,
            "Насколько вперёд вытянуть прямую ногу (м)");

        _legPoseSide = MelonPreferences.CreateEntry(
            Category, "LegPoseSide", 0.10f,
            "Насколько вбок отвести прямую ногу (м)");

        _legPoseDrop = MelonPreferences.CreateEntry(
            Category, "LegPoseDrop", 0.72f,
            "Насколько опустить прямую ногу от hips (м); длина ноги около 0.82, так что 0.72 = почти прямая");

        _legPoseUnder = MelonPreferences.CreateEntry(
            Category, "LegPoseUnder", 0.10f,
            "Насколько вперёд вынести стопу согнутой ноги (м): 0 = прямо под тазом");

        _legPoseUnderDrop = MelonPreferences.CreateEntry(
            Category, "LegPoseUnderDrop", 0.36f,
            "Насколько опустить согнутую ногу (м): чем меньше, тем сильнее она сложилась");

        _legPoseHintLift = MelonPreferences.CreateEntry(
            Category, "LegPoseHintLift", 0.55f,
            "Насколько поднять направление колена у согнутой ноги (м), чтобы колено торчало вверх");

        _legPoseFlip = MelonPreferences.CreateEntry(
            Category, "LegPoseFlip", false,
            "Поменять ноги местами, если поза получилась зеркальной");

        _dustMatchSurface = MelonPreferences.CreateEntry(
            Category, "DustMatchSurface", true,
            "Цвет пыли брать с поверхности под игроком (песок/бетон/трава), иначе песочный");

        // Parsed on every surface sample by MatchDustOverride; the first listed name that is a
        // substring of "material shader" wins.
        _dustColorOverrides = MelonPreferences.CreateEntry(
            Category, "DustColorOverrides", "",
            "Ручной цвет пыли по подстроке имени материала: имя:r,g,b;имя2:r,g,b (0-255). Пример: grass:0,69,36;sand:237,118,14");

        // Multiplies burst counts, truncated to an int with a minimum of 1; at 2.0 each spawn tick
        // emits 6 puffs and 6 cubes, and a grounded start emits 18 puffs and 12 cubes.
        _dustAmount = MelonPreferences.CreateEntry(
            Category, "DustAmount", 2.0f,
            "Множитель количества частиц пыли (1 = как раньше, 2 = вдвое больше)");

        LoggerInstance.Msg("[SlideMod] 0.15.1 загружен, настройки в [{0}]", Category);
        LoggerInstance.Msg("[SlideMod] прочитано: Verbose={0} SlideSound={1} CustomSoundFile='{2}' LegsDiag={3} (через {4:F1}с)",
            _verbose.Value, _slideSound.Value, _customSoundFile.Value, _legsDiag.Value, _legsDiagDelay.Value);
        LoggerInstance.Msg("[SlideMod] поза ног: LegPose={0} LegPoseWrite={1} front={2:F2}/{3:F2}/{4:F2} under={5:F2}/{6:F2} hint={7:F2} flip={8}",
            _legPose.Value, _legPoseWrite.Value, _legPoseFront.Value, _legPoseSide.Value, _legPoseDrop.Value, _legPoseUnder.Value, _legPoseUnderDrop.Value, _legPoseHintLift.Value, _legPoseFlip.Value);

        // Runs after the entries exist, because FindSound reads CustomSoundFile.
        ResolveSound();
    }

    /// <summary>
    /// Resets everything tied to the old scene. The order matters: ReleaseFriction needs the old
    /// _body, so it runs before _body is nulled.
    /// </summary>
    public override void OnSceneWasLoaded(int buildIndex, string sceneName)
    {
        ReleaseFriction();
        // Closes the MCI alias and searches for the file again; the alias reopens lazily on the
        // next slide.
        ReleaseSound();
        ResolveSound();
        _body = null;
        // The slide flag is cleared directly rather than through Stop, so no end-of-slide log or
        // dust stop runs; ClearDust below removes the dust instead.
        _sliding = false;
        _pendingCrouch = false;
        _airPrep = false;
        _airPrepDir = Vector3.zero;
        _boostTimer = 0f;
        _jumpBonusCaptured = false;
        _missingLogged = false;
        _diagDone = false;
        _diagTimer = 0f;
        LegPose.Reset();
        // Destroys pooled particles and materials and forgets the camera, so both are rebuilt
        // against the new scene on the next slide.
        ClearDust();
    }

    /// <summary>
    /// Closes the sound before deleting the file it may hold open.
    /// </summary>
    public override void OnDeinitializeMelon()
    {
        ReleaseFriction();
        ReleaseSound();

        // Deletes only a staged temp copy, never a file that was played from its original
        // location; any delete failure is ignored.
        if (_soundStaged && _soundPath != null)
        {
            try
            {
                File.Delete(_soundPath);
            }
            catch
            {
            }

            _soundStaged = false;
        }
    }

    /// <summary>
    /// Per-frame input handling. The order of the blocks decides which action wins when several
    /// conditions hold in the same frame.
    /// </summary>
    public override void OnUpdate()
    {
        if (!EnsureBody())
        {
            return;
        }

        // Runs the rig diagnostics once per scene, after at least 0.5 s (or LegsDiagDelay if
        // larger) of frame time has passed since the body was found.
        if (_legsDiag.Value && !_diagDone)
        {
            _diagTimer += Time.deltaTime;
            if (_diagTimer >= Mathf.Max(0.5f, _legsDiagDelay.Value))
            {
                _diagDone = true;
                LoggerInstance.Msg("[SlideMod] LegsDiag: снимаю риг через {0:F1} с после спавна", _diagTimer);
                LegsDiag.Run(_body, _diagTimer);
            }
        }

        try
        {
            var crouch = HexaBodyPlayer4.Inputs.CrouchState;
            // Speed() takes the larger of the body's reported speed and the ball's horizontal
            // speed, so either source can qualify a start.
            float speed = Speed();
            bool grounded = _body.IsGrounded;

            // Jump pressed while crouched at speed gives the boosted jump without a lasting slide.
            // Start applies the entry boost and ends any running boost window, so ApplyJumpBoost
            // must come after it; Stop then restores friction and sound while the new boost window
            // keeps running in OnFixedUpdate.
            if (!_sliding && grounded && crouch.Active && HexaBodyPlayer4.Inputs.JumpState.JustActivated && speed >= _minStartSpeed.Value)
            {
                _pendingCrouch = false;
                Start(speed, false);
                ApplyJumpBoost();
                Stop("прыжок из приседа");
                return;
            }

            // While sliding, a true result means the slide was stopped this frame, and the rest of
            // the frame is skipped.
            if (_sliding)
            {
                if (TryCancelSlide(crouch.Active, speed))
                {
                    return;
                }

                if (_dustActive)
                {
                    UpdateSlideDust();
                }
            }

            // On landing with prep set, the prep is consumed either way; the air slide starts only
            // if crouch is still held and speed still meets MinAirSpeed, using the direction saved
            // at prep time.
            if (_airPrep && grounded)
            {
                _airPrep = false;
                if (!_sliding && crouch.Active && speed >= _minAirSpeed.Value)
                {
                    Start(speed, true);
                }
                else if (_verbose.Value)
                {
                    LoggerInstance.Msg("[SlideMod] prep отменён на приземлении v={0:F2} crouch={1}", speed, crouch.Active);
                }
            }
            else if (_airPrep && !crouch.Active)
            {
                // Letting go of crouch in the air drops the prep, so the later landing does not
                // start a slide.
                _airPrep = false;
                if (_verbose.Value)
                {
                    LoggerInstance.Msg("[SlideMod] prep отменён (стик отпущен в воздухе)");
                }
            }

            // Runs before the new-press check below, so a press recorded this frame is first
            // evaluated on the next frame.
            if (_pendingCrouch)
            {
                UpdatePendingCrouch(crouch.Active, speed, grounded);
            }

            // A grounded crouch press at speed does not start a slide yet; it records the current
            // depth and a deadline 0.3 s ahead for UpdatePendingCrouch.
            if (!_sliding && !_airPrep && grounded && crouch.JustActivated && speed >= _minStartSpeed.Value)
            {
                _pendingCrouch = true;
                _crouchFrom = _body.CrouchAmount;
                _crouchDeadline = Time.time + CrouchConfirmWindow;
                if (_verbose.Value)
                {
                    LoggerInstance.Msg("[SlideMod] crouch нажат, жду направление v={0:F2} amt={1:F2} rate={2:F2} axis={3}",
                        speed, _body.CrouchAmount, HexaBodyPlayer4.Inputs.CrouchRate, HexaBodyPlayer4.Inputs.MovementAxis);
                }
            }
            else if (!_sliding && !_airPrep && !grounded && _airSlideEnabled.Value && crouch.Active && speed >= _minAirSpeed.Value)
            {
                // Prep is set once per airborne stretch because the guard requires !_airPrep. The
                // direction is fixed now, from the look direction or the current motion.
                _airPrep = true;
                _airPrepDir = ResolveDirection(true);
                if (_verbose.Value)
                {
                    LoggerInstance.Msg("[SlideMod] prep в воздухе: жду приземления v={0:F2} dir={1}", speed, _airPrepDir);
                }
            }
            else if (_verbose.Value && crouch.Active && !_airPrep)
            {
                // Verbose-only trace for frames where crouch is held but no branch above acted.
                LoggerInstance.Msg("[SlideMod] crouch v={0:F2} axis={1} ground={2} amt={3:F2} rate={4:F2}",
                    speed, HexaBodyPlayer4.Inputs.MovementAxis, grounded, _body.CrouchAmount, HexaBodyPlayer4.Inputs.CrouchRate);
            }
        }
        catch (Exception e)
        {
            // Any exception ends the slide, so the friction override and audio are not left active
            // after a failed frame.
            LoggerInstance.Error("[SlideMod] OnUpdate: " + e);
            Stop("ошибка");
        }
    }

    /// <summary>
    /// Writes the leg pose after all Update callbacks of the frame, and only while a slide is
    /// active.
    /// </summary>
    public override void OnLateUpdate()
    {
        if (_sliding && _legPose.Value)
        {
            LegPose.Apply(_body, _legPoseWrite.Value, _legPoseAir.Value, _legPoseFront.Value, _legPoseSide.Value, _legPoseDrop.Value,
                _legPoseUnder.Value, _legPoseUnderDrop.Value, _legPoseHintLift.Value, _legPoseFlip.Value, _verbose.Value);
        }
    }

    /// <summary>
    /// Checks end conditions in priority order and returns true once one of them calls Stop. A jump
    /// always wins and starts a boost window. Next comes the input rule: a latched slide ends on
    /// deliberate stick movement, an unlatched one ends when crouch is released. Then the hard time
    /// limit applies, and finally the exit speed, which only counts after MinSlideTime; for
    /// example, dropping to 0.5 m/s at 0.2 s does not stop the slide when MinSlideTime is 0.35.
    /// </summary>
    private bool TryCancelSlide(bool crouchActive, float speed)
    {
        if (HexaBodyPlayer4.Inputs.JumpState.JustActivated)
        {
            ApplyJumpBoost();
            Stop("прыжок");
            return true;
        }

        if (_latched)
        {
            if (MovementInputActive())
            {
                Stop("движение");
                return true;
            }
        }
        else if (!crouchActive)
        {
            Stop("стик отпущен");
            return true;
        }

        if (_maxSlideTime.Value > 0f && _elapsed >= _maxSlideTime.Value)
        {
            Stop("вышло время");
            return true;
        }

        if (speed <= _exitSpeed.Value && _elapsed >= _minSlideTime.Value)
        {
            Stop("скорость упала");
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns true once the stick has stayed past the threshold for MoveCancelHold seconds of
    /// frame time, counted only after the grace period. With threshold 0.5, an axis of (0.3, 0.3)
    /// (length ≈ 0.42) resets the timer, while (0.4, 0.4) (≈ 0.57) accumulates it.
    /// </summary>
    private bool MovementInputActive()
    {
        if (_elapsed < MoveCancelGrace)
        {
            return false;
        }

        Vector2 axis = HexaBodyPlayer4.Inputs.MovementAxis;
        float threshold = Mathf.Clamp01(_moveCancelThreshold.Value);

        // Только ощутимое отклонение стика считается осознанным движением. Мелкий дрейф или
        // сопротивление пальца во время присада не должны мгновенно обрывать подкат.
        if (axis.sqrMagnitude > threshold * threshold)
        {
            _moveTimer += Time.deltaTime;
        }
        else
        {
            _moveTimer = 0f;
        }

        if (_moveTimer < MoveCancelHold)
        {
            return false;
        }

        // The timer resets on firing, so a later slide needs a fresh 0.1 s hold.
        _moveTimer = 0f;
        return true;
    }

    /// <summary>
    /// Opens a boost window from the ball's current flat velocity; a nearly stationary ball (&lt;
    /// 0.05 m/s) gets no boost. For example, 4.00 m/s with JumpBoost 1.67 targets 5.67 m/s for
    /// max(0.05, JumpBoostTime) = 0.4 s.
    /// </summary>
    private void ApplyJumpBoost()
    {
        float boost = _jumpBoost.Value;
        if (boost <= 0f || _body == null || _body.LocoBall == null)
        {
            return;
        }

        Vector3 v = _body.LocoBall.velocity;
        Vector3 flat = new Vector3(v.x, 0f, v.z);
        float current = flat.magnitude;
        if (current < 0.05f)
        {
            return;
        }

        _boostDir = flat / current;
        _boostTarget = current + boost;
        _boostTimer = Mathf.Max(0.05f, _jumpBoostTime.Value);
        _boostLogTimer = 0f;
        _boostAirborne = false;
        // Clearing the capture flag makes ApplyGameJumpBonus read the body's bonus values again at
        // the first push of this window.
        _jumpBonusCaptured = false;

        // Raises the slide target too, so HoldSpeed does not pull the ball below the boost if a
        // slide is still active.
        _targetSpeed = Mathf.Max(_targetSpeed, _boostTarget);
        // first = true skips the landing test, because the jump has not left the ground yet at
        // this point.
        SustainBoost(true);

        LoggerInstance.Msg("[SlideMod] прыжок с подката: рывок +{0:F2} м/с на {1:F2} с (было {2:F2} -> {3:F2})",
            boost, _boostTimer, current, _boostTarget);
    }

    /// <summary>
    /// Runs each fixed step of a boost window. It ends the window on a landing after the ball has
    /// risen, or when the ball turns away from the boost direction; otherwise it pushes toward the
    /// target only while grounded.
    /// </summary>
    private void SustainBoost(bool first)
    {
        if (_body == null || _body.LocoBall == null)
        {
            _boostTimer = 0f;
            return;
        }

        Vector3 v = _body.LocoBall.velocity;
        Vector3 flat = new Vector3(v.x, 0f, v.z);
        float cur = flat.magnitude;

        // Latches airborne once the ball rises faster than 0.3 m/s, so the ground contact at the
        // moment of jumping is not taken for a landing.
        if (v.y > 0.3f)
        {
            _boostAirborne = true;
        }
        bool landed = _boostAirborne && _body.IsGrounded && v.y <= 0.05f;

        // On landing, the target is reapplied once when no slide is running, and the window then
        // closes and restores the game's jump bonuses.
        if (!first && landed)
        {
            if (!_sliding)
            {
                ApplyGameJumpBonus();
                _body.goalVelocity = _boostDir * _boostTarget;
                if (cur < _boostTarget - 0.05f)
                {
                    _body.LocoBall.velocity = new Vector3(_boostDir.x * _boostTarget, v.y, _boostDir.z * _boostTarget);
                }
            }

            EndBoost();
            LoggerInstance.Msg("[SlideMod] рывок окончен (приземление) v={0:F2}", cur);
            return;
        }

        // A dot product below -0.20 means the flat velocity points more than about 101.5° away
        // from the boost direction, which reads as a deliberate turn.
        if (cur > 0.05f && Vector3.Dot(flat / cur, _boostDir) < -0.20f)
        {
            EndBoost();
            LoggerInstance.Msg("[SlideMod] рывок отменён (разворот) v={0:F2}", cur);
            return;
        }

        // Airborne steps leave velocity alone and only wait for landing or expiry.
        if (!_body.IsGrounded)
        {
            return;
        }

        // A grounded push sets the rig's goal velocity, and lifts the ball to the target only when
        // it is more than 0.05 below it; the push never slows a faster ball.
        ApplyGameJumpBonus();
        _body.goalVelocity = _boostDir * _boostTarget;
        if (cur < _boostTarget - 0.05f)
        {
            _body.LocoBall.velocity = new Vector3(_boostDir.x * _boostTarget, v.y, _boostDir.z * _boostTarget);
        }
    }

    /// <summary>
    /// Captures the game's bonuses once per window, then writes base × gain + JumpBoost; for
    /// example, base 1.00 with gain 2.0 and boost 1.67 gives 3.67. EndBoost writes the captured
    /// values back.
    /// </summary>
    private void ApplyGameJumpBonus()
    {
        if (!_jumpBonusCaptured)
        {
            _baseJumpMovement = _body.JumpMovementBonus;
            _baseJumpSprint = _body.JumpSprintBonus;
            _jumpBonusCaptured = true;
            LoggerInstance.Msg("[SlideMod] штатные бонусы прыжка: Movement={0:F2} Sprint={1:F2}",
                _baseJumpMovement, _baseJumpSprint);
        }

        float mult = Mathf.Max(0.1f, _jumpBoostGain.Value);
        _body.JumpMovementBonus = _baseJumpMovement * mult + _jumpBoost.Value;
        _body.JumpSprintBonus = _baseJumpSprint * mult + _jumpBoost.Value;
    }

    /// <summary>
    /// The restore runs only if a capture happened, so a window that never pushed leaves the body's
    /// bonuses untouched.
    /// </summary>
    private void EndBoost()
    {
        _boostTimer = 0f;
        if (_jumpBonusCaptured && _body != null)
        {
            _body.JumpMovementBonus = _baseJumpMovement;
            _body.JumpSprintBonus = _baseJumpSprint;
        }
    }

    /// <summary>
    /// Resolves a pending ground entry. Releasing crouch cancels it. A depth rise past the recorded
    /// amount confirms it, and the slide starts if the player is still grounded and fast enough. If
    /// the deadline passes without a rise, the press is rejected.
    /// </summary>
    private void UpdatePendingCrouch(bool crouchHeld, float speed, bool grounded)
    {
        if (!crouchHeld)
        {
            _pendingCrouch = false;
            return;
        }

        float amt = _body.CrouchAmount;
        // From a recorded 0.40, an amount of 0.44 confirms the press and 0.42 keeps waiting.
        if (amt > _crouchFrom + CrouchConfirmDelta)
        {
            _pendingCrouch = false;
            if (grounded && speed >= _minStartSpeed.Value)
            {
                Start(speed, false);
                return;
            }
            if (_verbose.Value)
            {
                LoggerInstance.Msg("[SlideMod] приседание подтверждено, но не по скорости v={0:F2}", speed);
            }
        }
        else if (Time.time > _crouchDeadline)
        {
            // The deadline passed without the crouch deepening, so the press is dropped without
            // starting a slide.
            _pendingCrouch = false;
            if (_verbose.Value)
            {
                LoggerInstance.Msg("[SlideMod] отклонено (стик вверх = встать): amt {0:F2} -> {1:F2} rate={2:F2} axis={3}",
                    _crouchFrom, amt, HexaBodyPlayer4.Inputs.CrouchRate, HexaBodyPlayer4.Inputs.MovementAxis);
            }
        }
    }

    /// <summary>
    /// Fixed-step physics. The boost window is advanced first, independent of sliding, then the
    /// slide's speed control runs when a slide is active.
    /// </summary>
    public override void OnFixedUpdate()
    {
        if (_boostTimer > 0f)
        {
            _boostTimer -= Time.fixedDeltaTime;
            _boostLogTimer += Time.fixedDeltaTime;
            // Verbose boost trace every 0.15 s of fixed time. The elapsed value assumes the window
            // started at JumpBoostTime.
            if (_verbose.Value && _boostLogTimer >= 0.15f)
            {
                _boostLogTimer = 0f;
                Vector3 lv = _body != null && _body.LocoBall != null ? _body.LocoBall.velocity : Vector3.zero;
                LoggerInstance.Msg("[SlideMod] рывок держится t={0:F2} цель={1:F2} ball={2:F2} act={3:F2}",
                    _jumpBoostTime.Value - _boostTimer, _boostTarget, new Vector2(lv.x, lv.z).magnitude,
                    _body != null ? _body._actualSpeed : 0f);
            }
            // When the window expires it ends and the game's bonuses are restored; otherwise this
            // step's push is applied.
            if (_boostTimer <= 0f)
            {
                EndBoost();
                Vector3 fv = _body != null && _body.LocoBall != null ? _body.LocoBall.velocity : Vector3.zero;
                LoggerInstance.Msg("[SlideMod] рывок окончен v={0:F2} ball={1:F2}", Speed(), new Vector2(fv.x, fv.z).magnitude);
            }
            else
            {
                SustainBoost(false);
            }
        }

        if (!_sliding || _body == null)
        {
            return;
        }

        try
        {
            _elapsed += Time.fixedDeltaTime;
            bool grounded = _body.IsGrounded;

            // Each transition to grounded sets _landed. For a slide that began in the air, the
            // landing boost is applied on every such landing during the slide; going airborne
            // clears _landed again.
            if (grounded && !_landed)
            {
                _landed = true;
                if (_fromAir && _airLandingBoost.Value > 0f)
                {
                    ApplyLandingBoost();
                }
            }
            else if (!grounded)
            {
                _landed = false;
            }

            // Crouch level and friction are reasserted every step, airborne included, so the body
            // cannot drift back to its own values mid-slide.
            _body.SetCrouchLevel(_slideCrouchLevel.Value);
            _body.OverrideBallFriction(_slideFriction.Value, _slideFriction.Value);

            if (grounded)
            {
                // The target decays by SlideDecay per second but never below ExitSpeed. For
                // example, a start at 3.0 m/s plus EntryBoost 2.4 gives 5.4; after 0.45 s of
                // grounded decay at 0.85 m/s² it is about 5.02, and the cap then cuts it to 5.0.
                _targetSpeed = Mathf.Max(_exitSpeed.Value, _targetSpeed - _slideDecay.Value * Time.fixedDeltaTime);

                // The cap is held off during EntryHold so the entry boost can briefly exceed it;
                // an EntryHold of 0 or less applies the cap immediately.
                if (_entryHold.Value <= 0f || _elapsed >= _entryHold.Value)
                {
                    CapTargetSpeed();
                }

                HoldSpeed();
            }

            // Keeps the skid sound looping; this polls in fixed time.
            UpdateSkidAudio();

            _logTimer += Time.fixedDeltaTime;
            if (_verbose.Value && _logTimer >= 0.5f)
            {
                _logTimer = 0f;
                LoggerInstance.Msg("[SlideMod] скольжение t={0:F2} v={1:F2} цель={2:F2} ball={3} ground={4} crouchAmt={5:F2}",
                    _elapsed, Speed(), _targetSpeed, _body.LocoBall.velocity, grounded, _body.CrouchAmount);
            }
        }
        catch (Exception e)
        {
            LoggerInstance.Error("[SlideMod] OnFixedUpdate: " + e);
            Stop("ошибка");
        }
    }

    /// <summary>
    /// Adds the landing boost to horizontal speed, keeping the direction and the vertical
    /// component. For example, (2, −3, 0) with a boost of 1.2 becomes (3.2, −3, 0), and the slide
    /// target rises to at least 3.2.
    /// </summary>
    private void ApplyLandingBoost()
    {
        float boost = _airLandingBoost.Value;
        if (boost <= 0f)
        {
            return;
        }

        Vector3 v = _body.LocoBall.velocity;
        float vertical = v.y;
        v.y = 0f;
        float horizontal = v.magnitude;
        if (horizontal <= 0.01f)
        {
            return;
        }

        float boosted = horizontal + boost;
        v = v / horizontal * boosted;
        v.y = vertical;

        _body.LocoBall.velocity = v;
        _targetSpeed = Mathf.Max(_targetSpeed, boosted);
        LoggerInstance.Msg("[SlideMod] приземление, +{0:F2} м/с, скорость {1:F2}",
            boost, boosted);
    }

    /// <summary>
    /// A cap of 0 or below means no limit; the target is only ever lowered here.
    /// </summary>
    private void CapTargetSpeed()
    {
        if (_speedCap.Value > 0f && _targetSpeed > _speedCap.Value)
        {
            _targetSpeed = _speedCap.Value;
        }
    }

    /// <summary>
    /// Keeps the ball's current horizontal heading and rescales it to the target, leaving vertical
    /// speed alone; for example, (3, −1, 4) with target 4.2 becomes (2.52, −1, 3.36). Below 0.05
    /// m/s there is no usable heading, so the velocity is left unchanged.
    /// </summary>
    private void HoldSpeed()
    {
        Rigidbody ball = _body.LocoBall;
        Vector3 v = ball.velocity;
        Vector3 horizontal = new Vector3(v.x, 0f, v.z);
        float current = horizontal.magnitude;

        if (current < 0.05f)
        {
            return;
        }

        Vector3 dir = horizontal / current;
        Vector3 desired = new Vector3(dir.x * _targetSpeed, 0f, dir.z * _targetSpeed);
        ball.velocity = new Vector3(desired.x, v.y, desired.z);
        // The rig's goal velocity gets the same flat vector, so its own movement pushes along the
        // slide.
        _body.goalVelocity = desired;
    }

    /// <summary>
    /// Larger of the body's reported speed and the ball's flat speed; a missing ball counts as 0.
    /// </summary>
    private float Speed()
    {
        float ball = _body.LocoBall != null ? Horizontal(_body.LocoBall.velocity) : 0f;
        return Mathf.Max(_body._actualSpeed, ball);
    }

    private static float Horizontal(Vector3 v)
    {
        v.y = 0f;
        return v.magnitude;
    }

    /// <summary>
    /// Finds a camera once per pool lifetime: the main camera, then any camera under the player
    /// (inactive ones included), then any camera in the scene.
    /// </summary>
    private void EnsureDustCamera()
    {
        if (_dustCam != null)
        {
            return;
        }

        _dustCam = Camera.main;
        if (_dustCam == null && _body != null)
        {
            _dustCam = _body.transform.GetComponentInChildren<Camera>(true);
        }

        if (_dustCam == null)
        {
            _dustCam = UnityEngine.Object.FindObjectOfType<Camera>(true);
        }

        // Copies the layer of a named child of the camera onto the dust. This is resolved only
        // once, because _dustLayer stops being negative after the first success.
        if (_dustCam != null && _dustLayer < 0)
        {
            Transform overlay = _dustCam.transform.Find("DamageOverlay");
            if (overlay == null)
            {
                overlay = _dustCam.transform.Find("FadeToBlack");
            }

            if (overlay != null)
            {
                _dustLayer = overlay.gameObject.layer;
            }
        }
    }

    /// <summary>
    /// Returns the first shader that Shader.Find resolves, in this order, or null when none exists.
    /// In that case the particles get no material and every tint call returns early.
    /// </summary>
    private Shader PickDustShader()
    {
        Shader s;
        s = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
        if (s != null) return s;
        s = Shader.Find("Legacy Shaders/Particles/Alpha Blended Premultiply");
        if (s != null) return s;
        s = Shader.Find("Universal Render Pipeline/Unlit");
        if (s != null) return s;
        s = Shader.Find("Sprites/Default");
        if (s != null) return s;
        s = Shader.Find("UI/Default");
        if (s != null) return s;
        s = Shader.Find("Unlit/Transparent");
        if (s != null) return s;
        s = Shader.Find("Unlit/Color");
        if (s != null) return s;
        s = Shader.Find("Standard");
        return s;
    }

    /// <summary>
    /// Writes the colour to whichever colour property the shader exposes, falling back to
    /// Material.color; any failure there is swallowed.
    /// </summary>
    private static void SetDustTint(Material mat, Color c)
    {
        if (mat == null) return;
        try
        {
            if (mat.HasProperty("_TintColor"))
            {
                mat.SetColor("_TintColor", c);
            }
            else if (mat.HasProperty("_BaseColor"))
            {
                mat.SetColor("_BaseColor", c);
            }
            else
            {
                mat.color = c;
            }
        }
        catch
        {
            try { mat.color = c; } catch { }
        }
    }

    /// <summary>
    /// Reads from the same property SetDustTint writes, so the fade loop can read a colour back and
    /// change only its alpha; it returns white when nothing is readable.
    /// </summary>
    private static Color GetDustTint(Material mat)
    {
        if (mat == null) return new Color(1f, 1f, 1f, 1f);
        try
        {
            if (mat.HasProperty("_TintColor")) return mat.GetColor("_TintColor");
            if (mat.HasProperty("_BaseColor")) return mat.GetColor("_BaseColor");
            return mat.color;
        }
        catch
        {
            try { return mat.color; } catch { return new Color(1f, 1f, 1f, 1f); }
        }
    }

    /// <summary>
    /// Turns on transparent blending, no depth writes and no culling, but writes each setting only
    /// where the shader has that property. The keyword and the render queue are set regardless of
    /// shader.
    /// </summary>
    private void SetupDustMaterial(Material mat)
    {
        if (mat == null) return;

        if (mat.HasProperty("_Mode"))
        {
            mat.SetFloat("_Mode", 3f);
        }

        if (mat.HasProperty("_Surface"))
        {
            mat.SetFloat("_Surface", 1f);
        }

        mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");

        if (mat.HasProperty("_SrcBlend"))
        {
            mat.SetFloat("_SrcBlend", 5f);
        }

        if (mat.HasProperty("_DstBlend"))
        {
            mat.SetFloat("_DstBlend", 10f);
        }

        if (mat.HasProperty("_ZWrite"))
        {
            mat.SetFloat("_ZWrite", 0f);
        }

        if (mat.HasProperty("_Cull"))
        {
            mat.SetFloat("_Cull", 0f);
        }

        mat.renderQueue = 4500;
    }

    /// <summary>
    /// Builds six hidden quads once; later calls return early until ClearDust sets the pool to
    /// null.
    /// </summary>
    private void BuildDustPool()
    {
        if (_dustPool != null)
        {
            return;
        }

        EnsureDustCamera();
        _dustPool = new List<DustQuad>(6);
        var sh = PickDustShader();
        if (_dustShaderName == null)
        {
            _dustShaderName = sh != null ? sh.name : "null";
        }

        for (int i = 0; i < 6; i++)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            go.name = "SlideDustQuad_" + i;

            // Primitives come with a collider; removing it keeps active particles out of physics,
            // including the ground raycasts in SampleSurfaceColor. Unity's Destroy takes effect at
            // the end of the frame.
            var collider = go.GetComponent<Collider>();
            if (collider != null)
            {
                UnityEngine.Object.Destroy(collider);
            }

            go.SetActive(false);

            var rend = go.GetComponent<MeshRenderer>();
            Material mat = null;
            if (sh != null)
            {
                mat = new Material(sh);
                SetupDustMaterial(mat);
                // Zero alpha keeps a quad invisible until a spawn sets its real tint.
                SetDustTint(mat, new Color(0.82f, 0.77f, 0.60f, 0f));
            }

            if (rend != null)
            {
                rend.material = mat;
                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                rend.receiveShadows = false;
            }

            if (_dustLayer >= 0)
            {
                go.layer = _dustLayer;
            }

            var dq = new DustQuad()
            {
                go = go,
                mat = mat,
                rend = rend,
                life = 0f,
                maxLife = 0.28f,
                active = false,
                vel = Vector3.zero,
                startScale = Vector3.one * 0.06f,
                endScale = Vector3.one * 0.16f,
            };
            _dustPool.Add(dq);
        }
    }

    /// <summary>
    /// Returns the first inactive quad, or adds one more when all are in use. The pool grows as
    /// needed and only shrinks in ClearDust.
    /// </summary>
    private DustQuad GetFreeDustQuad()
    {
        if (_dustPool == null)
        {
            BuildDustPool();
        }

        for (int i = 0; i < _dustPool.Count; i++)
        {
            if (!_dustPool[i].active)
            {
                return _dustPool[i];
            }
        }

        // Все 6 заняты, создаём новый дополнительный квад, чтобы не перезаписывать текущую пыль.
        var sh = PickDustShader();
        var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
        go.name = "SlideDustQuad_Extra";

        var collider = go.GetComponent<Collider>();
        if (collider != null)
        {
            UnityEngine.Object.Destroy(collider);
        }

        go.SetActive(false);

        var rend = go.GetComponent<MeshRenderer>();
        Material mat = null;
        if (sh != null)
        {
            mat = new Material(sh);
            SetupDustMaterial(mat);
            SetDustTint(mat, new Color(0.78f, 0.72f, 0.55f, 0f));
        }

        if (rend != null)
        {
            rend.material = mat;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
        }

        if (_dustLayer >= 0)
        {
            go.layer = _dustLayer;
        }

        var dq = new DustQuad()
        {
            go = go,
            mat = mat,
            rend = rend,
            life = 0f,
            maxLife = 0.28f,
            active = false,
            vel = Vector3.zero,
            startScale = Vector3.one * 0.06f,
            endScale = Vector3.one * 0.16f,
        };
        _dustPool.Add(dq);
        return dq;
    }

    /// <summary>
    /// Activates one puff just ahead of the ball with randomised spread, drift, lifetime and size,
    /// tinted with the current dust colour.
    /// </summary>
    private void SpawnDustPuff()
    {
        if (_body == null)
        {
            return;
        }

        EnsureDustCamera();
        BuildDustPool();

        var dq = GetFreeDustQuad();

        Transform dirTransform = _body.DirectionTransform;
        Vector3 dir = dirTransform != null ? dirTransform.forward : Vector3.forward;
        dir.y = 0f;
        // Falls back to world forward when the direction transform points straight up or down.
        if (dir.sqrMagnitude < 0.0001f)
        {
            dir = Vector3.forward;
        }
        dir.Normalize();

        // Horizontal perpendicular to the facing, used to throw dust out sideways.
        Vector3 side = Vector3.Cross(Vector3.up, dir);
        if (side.sqrMagnitude < 0.0001f)
        {
            side = Vector3.right;
        }
        side.Normalize();

        float dustSpread = 16f;
        // Random yaw within ±16° of the facing.
        float dustAngle = (UnityEngine.Random.value - 0.5f) * dustSpread * 2f;
        Vector3 randDir = Quaternion.AngleAxis(dustAngle, Vector3.up) * dir;
        randDir = randDir.normalized;

        Vector3 pos = _body.LocoBall != null ? _body.LocoBall.transform.position : _body.transform.position;

        // Places the puff 0.55 m ahead along the jittered direction, 0.03 m up, with up to ±0.015
        // m of sideways jitter.
        pos += randDir * 0.55f;

        pos += Vector3.up * 0.03f;

        pos += side * (UnityEngine.Random.value - 0.5f) * 0.03f;

        float dustMax = UnityEngine.Random.Range(0.5f, 0.7f);

        float sign = UnityEngine.Random.value > 0.5f ? 1f : -1f;
        float lateral = UnityEngine.Random.Range(0.6f, 0.95f);
        float backward = UnityEngine.Random.Range(-0.1f, 0.15f);
        float drift = UnityEngine.Random.Range(0.15f, 0.3f);

        dq.active = true;
        dq.life = 0f;
        dq.maxLife = dustMax;
        // Moves to one random side at 0.6–0.95 m/s, drifts slightly along the facing, and sinks at
        // 0.15–0.3 m/s.
        dq.vel = side * sign * lateral + randDir * backward + Vector3.down * drift;

        float startS = UnityEngine.Random.Range(0.06f, 0.08f);
        float endS = UnityEngine.Random.Range(0.14f, 0.2f);

        dq.startScale = Vector3.one * startS;
        dq.endScale = Vector3.one * endS;

        if (dq.go != null)
        {
            dq.go.transform.position = pos;
            // Aligns the quad with the camera's forward axis so it reads as a billboard; without a
            // camera it faces back along the slide.
            dq.go.transform.rotation = Quaternion.LookRotation(_dustCam != null ? _dustCam.transform.forward : -dir);
            dq.go.transform.localScale = dq.startScale;
            dq.go.SetActive(true);
        }

        if (dq.mat != null)
        {
            SetDustTint(dq.mat, _dustCurrentColor);
        }
    }

    /// <summary>
    /// Casts down under the ball, skips the player's own colliders, and blends the current dust and
    /// cube colours toward the ground's colour.
    /// </summary>
    private void SampleSurfaceColor()
    {
        // Resetting first means even a failed sample waits for the next 0.15 s tick in
        // UpdateSlideDust.
        _surfaceColorTimer = 0f;

        // With matching off, the colours snap back to the base colours.
        if (!_dustMatchSurface.Value)
        {
            _dustCurrentColor = _dustBaseColor;
            _cubeCurrentColor = _cubeBaseColor;
            return;
        }

        if (_body == null || _body.LocoBall == null)
        {
            return;
        }

        try
        {
            // Starts 0.25 m above the ball centre and casts 3 m down.
            Vector3 origin = _body.LocoBall.transform.position + Vector3.up * 0.25f;
            Vector3 direction = Vector3.down;
            Transform bodyRoot = _body.transform;

            RaycastHit hit = default;
            bool gotHit = false;
            // Up to four casts; each hit on the player's own hierarchy restarts the cast 0.05 m
            // past that hit, so the ground under the player can still be reached.
            for (int hop = 0; hop < 4; hop++)
            {
                if (!Physics.Raycast(origin, direction, out hit, 3f)
                    || hit.collider == null
                    || hit.collider.transform == null)
                {
                    break;
                }

                if (bodyRoot != null)
                {
                    var t = hit.collider.transform;
                    if (t == bodyRoot || t.IsChildOf(bodyRoot))
                    {
                        origin = hit.point + direction * 0.05f;
                        continue;
                    }
                }

                gotHit = true;
                break;
            }
            if (!gotHit)
            {
                return;
            }

            Color sampled;
            string source;
            string detail;
            if (!TrySampleGroundColor(hit, out sampled, out source, out detail))
            {
                return;
            }

            // Lifts very dark samples until their brightest channel reaches 0.25; for example,
            // (0.10, 0.05, 0.02) is scaled by 2.5 to (0.25, 0.125, 0.05). Pure black is left as it
            // is.
            float lvl = Mathf.Max(sampled.r, Mathf.Max(sampled.g, sampled.b));
            if (lvl > 0.001f && lvl < 0.25f)
            {
                float lift = 0.25f / lvl;
                sampled = new Color(Mathf.Min(1f, sampled.r * lift), Mathf.Min(1f, sampled.g * lift), Mathf.Min(1f, sampled.b * lift), sampled.a);
            }

            // Moves 45% of the way to the sample per call, keeping each colour's base alpha; for
            // example, a red channel of 0.98 heading to 0.40 becomes about 0.72.
            _dustCurrentColor = Color.Lerp(_dustCurrentColor, WithAlpha(sampled, _dustBaseColor.a), 0.45f);
            _cubeCurrentColor = Color.Lerp(_cubeCurrentColor, WithAlpha(sampled, _cubeBaseColor.a), 0.45f);

            if (_verbose.Value && source != _surfaceSource)
            {
                _surfaceSource = source;
                LoggerInstance.Msg("[SlideMod] цвет пыли ({0}): финал={1:F2},{2:F2},{3:F2} | {4}",
                    source, sampled.r, sampled.g, sampled.b, detail);
            }
        }
        catch (Exception e)
        {
            if (_verbose.Value)
            {
                LoggerInstance.Msg("[SlideMod] цвет поверхности не взят: " + e.Message);
            }
        }
    }

    private static Color WithAlpha(Color c, float a)
    {
        return new Color(c.r, c.g, c.b, a);
    }

    private static bool IsDebugMagenta(Color c)
    {
        return c.r > 0.9f && c.g < 0.1f && c.b > 0.9f;
    }

    // Ручной цвет по подстроке имени материала. Формат настройки: "имя:r,g,b;имя:r,g,b", целые 0..255.
    private bool MatchDustOverride(string haystack, out Color c, out string key)
    {
        c = Color.white;
        key = "";
        // An empty setting or an empty name string means no override.
        string o = _dustColorOverrides != null ? _dustColorOverrides.Value : "";
        if (string.IsNullOrEmpty(o) || string.IsNullOrEmpty(haystack))
        {
            return false;
        }

        // Entries are split on ';', and each entry splits at its last ':'; an entry whose colon is
        // missing or comes first is skipped.
        string[] pairs = o.Split(';');
        string lower = haystack.ToLower();
        for (int i = 0; i < pairs.Length; i++)
        {
            string item = pairs[i].Trim();
            if (item.Length == 0)
            {
                continue;
            }

            int colon = item.LastIndexOf(':');
            if (colon <= 0)
            {
                continue;
            }

            string name = item.Substring(0, colon).Trim().ToLower();
            // Case-insensitive substring match against "material shader"; the first matching entry
            // in the list wins. For example, "grass" matches a material named Grass_Field.
            if (name.Length == 0 || !lower.Contains(name))
            {
                continue;
            }

            string[] rgb = item.Substring(colon + 1).Split(',');
            if (rgb.Length < 3)
            {
                continue;
            }

            // Channels are 0–255 and divided by 255, then clamped; "0,69,36" gives about (0, 0.27,
            // 0.14). An entry that fails to parse is skipped and the search goes on.
            try
            {
                float r = float.Parse(rgb[0].Trim()) / 255f;
                float g = float.Parse(rgb[1].Trim()) / 255f;
                float b = float.Parse(rgb[2].Trim()) / 255f;
                c = new Color(Mathf.Clamp01(r), Mathf.Clamp01(g), Mathf.Clamp01(b), 1f);
                key = item.Substring(0, colon).Trim();
                return true;
            }
            catch
            {
            }
        }

        return false;
    }

    // Фолбэк на GPU-сэмпл: усреднение через Graphics.Blit + ReadPixels 4x4
    // для текстур, которые нельзя прочитать напрямую. Отладочная магента отбрасывается.
    private bool TrySampleTextureGpu(Texture tex, Vector2 uv, out Color avg)
    {
        avg = Color.white;
        RenderTexture tmp = null;
        Texture2D readback = null;
        RenderTexture prev = null;

        try
        {
            // A temporary 4×4 target receives the region around the hit point.
            tmp = RenderTexture.GetTemporary(4, 4, 0);
            const float R = 0.06f;
            Vector2 scale = new Vector2(R, R);
            // Blits a 0.06-wide UV window around the hit; for uv (0.5, 0.5) that window spans
            // 0.47–0.53. The offset is clamped to 0–1.
            Vector2 offset = new Vector2(Mathf.Clamp01(uv.x - R * 0.5f), Mathf.Clamp01(uv.y - R * 0.5f));
            Graphics.Blit(tex, tmp, scale, offset);

            // ReadPixels reads from the active render target, so the previous one is saved here
            // and put back in finally.
            prev = RenderTexture.active;
            RenderTexture.active = tmp;
            readback = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            readback.ReadPixels(new Rect(0f, 0f, 4f, 4f), 0, 0);
            readback.Apply();

            float r = 0f, g = 0f, b = 0f, a = 0f;
            for (int y = 0; y < 4; y++)
            {
                for (int x = 0; x < 4; x++)
                {
                    Color p = readback.GetPixel(x, y);
                    r += p.r;
                    g += p.g;
                    b += p.b;
                    a += p.a;
                }
            }
            // Plain mean of the 16 read-back pixels.
            avg = new Color(r / 16f, g / 16f, b / 16f, a / 16f);

            // Rejects averages that are mostly transparent or near magenta (r, b > 0.9, g < 0.1).
            return avg.a > 0.05f && !IsDebugMagenta(avg);
        }
        catch
        {
            return false;
        }
        finally
        {
            // Always restores the active target and frees both temporary objects, even after an
            // exception.
            try { RenderTexture.active = prev; } catch { }
            if (tmp != null) RenderTexture.ReleaseTemporary(tmp);
            if (readback != null) UnityEngine.Object.Destroy(readback);
        }
    }

    /// <summary>
    /// Builds a ground colour from the hit collider's renderer: a manual override if one matches,
    /// otherwise a texel times the material tint. The out strings carry a source tag and a detail
    /// line for the log.
    /// </summary>
    private bool TrySampleGroundColor(RaycastHit hit, out Color sampled, out string source, out string detail)
    {
        sampled = Color.white;
        source = "";
        detail = "";

        Collider collider = hit.collider;
        if (collider == null)
        {
            return false;
        }

        Renderer renderer;
        try
        {
            // Only a renderer on the collider's own GameObject is considered.
            renderer = collider.GetComponent<Renderer>();
        }
        catch
        {
            renderer = null;
        }

        if (renderer == null)
        {
            return false;
        }

        Material material;
        try
        {
            // sharedMaterial is read so no per-renderer material copy is created.
            material = renderer.sharedMaterial;
        }
        catch
        {
            material = null;
        }

        if (material == null)
        {
            return false;
        }

        string matName = "?";
        string shaderName = "noshader";
        try { matName = material.name; } catch { }
        try { if (material.shader != null) shaderName = material.shader.name; } catch { }
        string combined = shaderName + "/" + matName;

        Color sample;
        string overrideKey;
        // A matching override replaces texture sampling entirely.
        if (MatchDustOverride(matName + " " + shaderName, out sample, out overrideKey))
        {
            sampled = sample;
            source = "override:" + overrideKey;
            detail = "mat=" + combined;
            return true;
        }

        Color texel = Color.white;
        string via = "notex";
        try
        {
            // Looks for a texture in _BaseMap, then _MainTex, then mainTexture.
            Texture texture = null;
            if (material.HasProperty("_BaseMap"))
            {
                texture = material.GetTexture("_BaseMap");
            }

            if (texture == null && material.HasProperty("_MainTex"))
            {
                texture = material.GetTexture("_MainTex");
            }

            if (texture == null)
            {
                texture = material.mainTexture;
            }

            Texture2D tex2D = texture as Texture2D;
            // A CPU-readable Texture2D is sampled bilinearly at the hit's texture coordinate; any
            // other texture goes through the GPU read-back.
            if (tex2D != null && tex2D.isReadable)
            {
                Vector2 uv = hit.textureCoord;
                Color c1 = tex2D.GetPixelBilinear(uv.x, uv.y);
                if (c1.a > 0.05f && !IsDebugMagenta(c1))
                {
                    texel = c1;
                    via = "texture";
                }
                else
                {
                    via = "badpixel";
                }
            }
            else if (texture != null)
            {
                if (TrySampleTextureGpu(texture, hit.textureCoord, out Color gpuSample))
                {
                    texel = gpuSample;
                    via = "gpu";
                }
                else
                {
                    via = "locked:" + texture.GetType().Name;
                }
            }
        }
        catch
        {
            via = "texerr";
        }

        // Tint comes from _BaseColor, else _Color, else white; with no usable texel the result is
        // the tint alone.
        Color tint = Color.white;
        try
        {
            if (material.HasProperty("_BaseColor"))
            {
                tint = material.GetColor("_BaseColor");
            }
            else if (material.HasProperty("_Color"))
            {
                tint = material.GetColor("_Color");
            }
        }
        catch
        {
        }

        // Multiplies texel by tint per channel and takes the smaller alpha; for example, texel
        // (0.8, 0.6, 0.4) with tint (0.5, 0.5, 0.5) gives (0.4, 0.3, 0.2).
        sampled = new Color(
            texel.r * tint.r,
            texel.g * tint.g,
            texel.b * tint.b,
            Mathf.Min(texel.a, tint.a));

        detail = string.Format("texel={0:F2},{1:F2},{2:F2} tint={3:F2},{4:F2},{5:F2} uv={6:F2},{7:F2} mat={8}",
            texel.r, texel.g, texel.b, tint.r, tint.g, tint.b, hit.textureCoord.x, hit.textureCoord.y, combined);

        // A nearly transparent or magenta result leaves the current colour unchanged.
        if (sampled.a < 0.05f || IsDebugMagenta(sampled))
        {
            return false;
        }

        source = via + "+tint";
        return true;
    }

    /// <summary>
    /// Prepares the pools and camera, samples the ground colour, and emits an opening burst when
    /// grounded.
    /// </summary>
    private void StartSlideDust()
    {
        BuildDustPool();
        BuildCubePool();
        EnsureDustCamera();

        _dustActive = true;
        _dustSpawnTimer = 0f;
        _cubeSpawnTimer = 0f;
        _surfaceColorTimer = 0f;

        SampleSurfaceColor();

        if (_body != null && _body.IsGrounded)
        {
            // At DustAmount 2.0 the burst is 18 puffs and 12 cubes; the pools grow past six to
            // hold them.
            int n = Mathf.Max(1, (int)(9f * _dustAmount.Value));
            int c = Mathf.Max(1, (int)(6f * _dustAmount.Value));
            for (int i = 0; i < n; i++) SpawnDustPuff();
            for (int i = 0; i < c; i++) SpawnDustCube();
        }

        if (_verbose.Value)
        {
            LoggerInstance.Msg("[SlideMod] пыль слайда включена (боковая + кубики), камера={0}, слой={1}, шейдер={2}",
                _dustCam != null ? _dustCam.name : "null", _dustLayer, _dustShaderName ?? "null");
        }
    }

    /// <summary>
    /// Builds six hidden cubes once, in the same way as BuildDustPool.
    /// </summary>
    private void BuildCubePool()
    {
        if (_cubePool != null)
        {
            return;
        }

        EnsureDustCamera();
        _cubePool = new List<DustCube>(6);
        var sh = PickDustShader();

        for (int i = 0; i < 6; i++)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = "SlideDustCube_" + i;

            var collider = go.GetComponent<Collider>();
            if (collider != null)
            {
                UnityEngine.Object.Destroy(collider);
            }

            go.SetActive(false);

            var rend = go.GetComponent<MeshRenderer>();
            Material mat = null;
            if (sh != null)
            {
                mat = new Material(sh);
                SetupDustMaterial(mat);
                SetDustTint(mat, new Color(1.00f, 0.86f, 0.40f, 0f));
            }

            if (rend != null)
            {
                rend.material = mat;
                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                rend.receiveShadows = false;
            }

            if (_dustLayer >= 0)
            {
                go.layer = _dustLayer;
            }

            var cube = new DustCube()
            {
                go = go,
                mat = mat,
                rend = rend,
                life = 0f,
                maxLife = 0.44f,
                active = false,
                vel = Vector3.zero,
                angVel = Vector3.zero,
                startScale = Vector3.one * 0.015f,
                endScale = Vector3.one * 0.035f,
            };
            _cubePool.Add(cube);
        }
    }

    /// <summary>
    /// First inactive cube, or a new one added to the pool.
    /// </summary>
    private DustCube GetFreeDustCube()
    {
        if (_cubePool == null)
        {
            BuildCubePool();
        }

        for (int i = 0; i < _cubePool.Count; i++)
        {
            if (!_cubePool[i].active)
            {
                return _cubePool[i];
            }
        }

        var sh = PickDustShader();
        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = "SlideDustCube_Extra";

        var collider = go.GetComponent<Collider>();
        if (collider != null)
        {
            UnityEngine.Object.Destroy(collider);
        }

        go.SetActive(false);

        var rend = go.GetComponent<MeshRenderer>();
        Material mat = null;
        if (sh != null)
        {
            mat = new Material(sh);
            SetupDustMaterial(mat);
            SetDustTint(mat, new Color(1.00f, 0.86f, 0.40f, 0f));
        }

        if (rend != null)
        {
            rend.material = mat;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
        }

        if (_dustLayer >= 0)
        {
            go.layer = _dustLayer;
        }

        var cube = new DustCube()
        {
            go = go,
            mat = mat,
            rend = rend,
            life = 0f,
            maxLife = 0.44f,
            active = false,
            vel = Vector3.zero,
            angVel = Vector3.zero,
            startScale = Vector3.one * 0.015f,
            endScale = Vector3.one * 0.035f,
        };
        _cubePool.Add(cube);
        return cube;
    }

    /// <summary>
    /// Activates one small spinning cube 0.5 m ahead of the ball with random side throw, lifetime
    /// and size.
    /// </summary>
    private void SpawnDustCube()
    {
        if (_body == null)
        {
            return;
        }

        EnsureDustCamera();
        BuildCubePool();

        var cube = GetFreeDustCube();

        Transform dirTransform = _body.DirectionTransform;
        Vector3 dir = dirTransform != null ? dirTransform.forward : Vector3.forward;
        dir.y = 0f;
        if (dir.sqrMagnitude < 0.0001f)
        {
            dir = Vector3.forward;
        }
        dir.Normalize();

        Vector3 side = Vector3.Cross(Vector3.up, dir);
        if (side.sqrMagnitude < 0.0001f)
        {
            side = Vector3.right;
        }
        side.Normalize();

        Vector3 pos = _body.LocoBall != null ? _body.LocoBall.transform.position : _body.transform.position;

        pos += dir * 0.5f;

        pos += Vector3.up * 0.02f;

        pos += side * (UnityEngine.Random.value - 0.5f) * 0.05f;

        float life = UnityEngine.Random.Range(0.36f, 0.52f);

        float sign = UnityEngine.Random.value > 0.5f ? 1f : -1f;

        float lateral = UnityEngine.Random.Range(0.8f, 1.2f);
        float backward = UnityEngine.Random.Range(-0.05f, 0.1f);
        float gravity = UnityEngine.Random.Range(0.25f, 0.4f);
        float hop = UnityEngine.Random.Range(0.08f, 0.16f);

        cube.active = true;
        cube.life = 0f;
        cube.maxLife = life;
        // The hop and gravity terms combine into one constant velocity, for a net vertical speed
        // between −0.32 and −0.09 m/s.
        cube.vel = side * sign * lateral + dir * backward + Vector3.down * gravity + Vector3.up * hop;

        // Each axis spins at up to ±720° per second.
        cube.angVel = new Vector3(
            UnityEngine.Random.Range(-360f, 360f),
            UnityEngine.Random.Range(-360f, 360f),
            UnityEngine.Random.Range(-360f, 360f)
        ) * 2f;

        float startQ = UnityEngine.Random.Range(0.012f, 0.018f);
        float endQ = UnityEngine.Random.Range(0.026f, 0.038f);

        cube.startScale = Vector3.one * startQ;
        cube.endScale = Vector3.one * endQ;

        if (cube.go != null)
        {
            cube.go.transform.position = pos;
            cube.go.transform.rotation = UnityEngine.Random.rotationUniform;
            cube.go.transform.localScale = cube.startScale;
            cube.go.SetActive(true);
        }

        if (cube.mat != null)
        {
            SetDustTint(cube.mat, _cubeCurrentColor);
        }
    }

    /// <summary>
    /// Called from OnUpdate only while sliding, and driven by frame time. It spawns bursts on
    /// timers scaled by speed, re-samples the ground colour, and ages, moves, scales and fades
    /// every live particle.
    /// </summary>
    private void UpdateSlideDust()
    {
        if (!_dustActive || _dustPool == null || _cubePool == null)
        {
            return;
        }

        float dt = Time.deltaTime;

        float speed = _body != null && _body.LocoBall != null ? Horizontal(_body.LocoBall.velocity) : 0f;
        bool grounded = _body != null && _body.IsGrounded;

        // The timers fill more slowly than real time; at 2 m/s the multiplier is 0.55, so a 0.12
        // interval fires about every 0.22 s. Airborne, the rate drops to a quarter.
        float speedRatio = Mathf.Clamp01(speed / 4f);
        float dustRateMul = 0.4f + speedRatio * 0.3f;
        if (!grounded)
        {
            dustRateMul *= 0.25f;
        }

        _dustSpawnTimer += dt * dustRateMul;
        _cubeSpawnTimer += dt * dustRateMul;

        // The spawn interval shortens above 4 and 7 m/s of ball speed.
        float interval = !grounded ? 0.14f : speed > 7f ? 0.07f : speed > 4f ? 0.09f : 0.12f;
        float cubeInterval = !grounded ? 0.12f : speed > 7f ? 0.06f : speed > 4f ? 0.08f : 0.10f;

        if (grounded)
        {
            // Re-samples the ground colour after more than 0.15 s of grounded frame time;
            // SampleSurfaceColor resets the timer.
            _surfaceColorTimer += dt;
            if (_surfaceColorTimer > 0.15f)
            {
                SampleSurfaceColor();
            }
        }

        // Airborne frames end here: nothing spawns, and live particles are not moved, scaled or
        // faded until the player is grounded again.
        if (!grounded)
        {
            return;
        }

        if (_dustSpawnTimer > interval)
        {
            _dustSpawnTimer = 0f;
            // Each tick emits max(1, ⌊3 × DustAmount⌋) particles, for example 6 at 2.0.
            int bursts = Mathf.Max(1, (int)(3f * _dustAmount.Value));
            for (int i = 0; i < bursts; i++)
            {
                SpawnDustPuff();
            }
        }

        if (_cubeSpawnTimer > cubeInterval)
        {
            _cubeSpawnTimer = 0f;
            int cubeBursts = Mathf.Max(1, (int)(3f * _dustAmount.Value));
            for (int i = 0; i < cubeBursts; i++)
            {
                SpawnDustCube();
            }
        }

        Vector3 camFwd = _dustCam != null ? _dustCam.transform.forward : Vector3.forward;

        for (int i = 0; i < _dustPool.Count; i++)
        {
            var dq = _dustPool[i];
            if (!dq.active || dq.go == null)
            {
                continue;
            }

            dq.life += dt;
            // t is the lifetime fraction; a non-positive maxLife counts as expired.
            float t = dq.maxLife <= 0f ? 1f : dq.life / dq.maxLife;
            if (t >= 1f)
            {
                dq.active = false;
                dq.go.SetActive(false);
                continue;
            }

            dq.go.transform.position += dq.vel * dt;
            dq.go.transform.rotation = Quaternion.LookRotation(camFwd);
            dq.go.transform.localScale = Vector3.Lerp(dq.startScale, dq.endScale, t);

            if (dq.mat != null)
            {
                // Quads fade from base alpha 0.5 and reach 0 at t ≈ 0.91. Cubes fade more slowly
                // and still have an alpha of about 0.13 when they are hidden at t = 1.
                float alpha = Mathf.Lerp(_dustBaseColor.a, 0f, t * 1.1f);
                if (alpha < 0f) alpha = 0f;
                // The tint is read back so only alpha changes and the RGB set at spawn stays.
                var c = GetDustTint(dq.mat);
                c.a = alpha;
                SetDustTint(dq.mat, c);
            }
        }

        for (int i = 0; i < _cubePool.Count; i++)
        {
            var cube = _cubePool[i];
            if (!cube.active || cube.go == null)
            {
                continue;
            }

            cube.life += dt;
            float t = cube.maxLife <= 0f ? 1f : cube.life / cube.maxLife;
            if (t >= 1f)
            {
                cube.active = false;
                cube.go.SetActive(false);
                continue;
            }

            cube.go.transform.position += cube.vel * dt;
            cube.go.transform.Rotate(cube.angVel * dt);
            cube.go.transform.localScale = Vector3.Lerp(cube.startScale, cube.endScale, t);

            if (cube.mat != null)
            {
                float alpha = Mathf.Lerp(_cubeBaseColor.a, 0f, t * 0.8f);
                if (alpha < 0f) alpha = 0f;
                var c = GetDustTint(cube.mat);
                c.a = alpha;
                SetDustTint(cube.mat, c);
            }
        }
    }

    /// <summary>
    /// Hides all live particles but keeps the pools and materials for the next slide.
    /// </summary>
    private void StopSlideDust()
    {
        _dustActive = false;
        _dustSpawnTimer = 0f;

        if (_dustPool == null)
        {
            return;
        }

        for (int i = 0; i < _dustPool.Count; i++)
        {
            var dq = _dustPool[i];
            if (dq.active && dq.go != null)
            {
                dq.active = false;
                dq.go.SetActive(false);
            }
        }

        if (_cubePool != null)
        {
            for (int i = 0; i < _cubePool.Count; i++)
            {
                var cube = _cubePool[i];
                if (cube.active && cube.go != null)
                {
                    cube.active = false;
                    cube.go.SetActive(false);
                }
            }
        }
    }

    /// <summary>
    /// Destroys every pooled object together with the material created for it, and nulls the pools
    /// and camera so the next use rebuilds them.
    /// </summary>
    private void ClearDust()
    {
        _dustActive = false;
        _dustSpawnTimer = 0f;
        _cubeSpawnTimer = 0f;

        if (_dustPool != null)
        {
            for (int i = 0; i < _dustPool.Count; i++)
            {
                var dq = _dustPool[i];
                if (dq.go != null)
                {
                    dq.go.SetActive(false);
                    UnityEngine.Object.Destroy(dq.go);
                }

                if (dq.mat != null)
                {
                    UnityEngine.Object.Destroy(dq.mat);
                }
            }

            _dustPool.Clear();
            _dustPool = null;
        }

        if (_cubePool != null)
        {
            for (int i = 0; i < _cubePool.Count; i++)
            {
                var cube = _cubePool[i];
                if (cube.go != null)
                {
                    cube.go.SetActive(false);
                    UnityEngine.Object.Destroy(cube.go);
                }

                if (cube.mat != null)
                {
                    UnityEngine.Object.Destroy(cube.mat);
                }
            }

            _cubePool.Clear();
            _cubePool = null;
        }

        _dustCam = null;
    }

    /// <summary>
    /// Enters the slide state and sets up its direction, target speed, crouch, friction, sound and
    /// dust. ApplyJumpBoost depends on this method ending any boost window before it opens a new
    /// one.
    /// </summary>
    private void Start(float speed, bool fromAir)
    {
        _sliding = true;
        _pendingCrouch = false;
        // Latching is copied now, so changing AutoLatch mid-slide has no effect until the next
        // slide.
        _latched = _autoLatch.Value;
        _moveTimer = 0f;
        _fromAir = fromAir;
        // A ground slide counts as already landed and never gets the landing boost; an air slide
        // gets it on its first grounded fixed step.
        _landed = !fromAir;
        _elapsed = 0f;
        _logTimer = 0f;

        // Closes a running jump boost so its pushes and changed jump bonuses do not run alongside
        // the slide.
        if (_boostTimer > 0f)
        {
            EndBoost();
            if (_verbose.Value)
            {
                LoggerInstance.Msg("[SlideMod] окно рывка свёрнуто — старт подката");
            }
        }

        // An air slide uses the direction saved at prep if it has one; otherwise the direction is
        // resolved now.
        Vector3 dir = fromAir && _airPrepDir.sqrMagnitude > 0.0001f
            ? _airPrepDir.normalized
            : ResolveDirection(fromAir);
        _airPrepDir = Vector3.zero;
        float entryBoost = Mathf.Max(0f, _entryBoost.Value);

        // The entry boost is floored at 0, so a start at 3.0 m/s with 2.4 targets 5.4.
        _targetSpeed = speed + entryBoost;

        _body.SetCrouchLevel(_slideCrouchLevel.Value);

        // A ground entry overrides friction now and adds the entry boost once as velocity. An air
        // entry only turns the current flight velocity toward the slide direction, and friction is
        // applied by the next fixed step.
        if (!fromAir)
        {
            _body.OverrideBallFriction(_slideFriction.Value, _slideFriction.Value);

            if (entryBoost > 0f)
            {
                _body.AddVelocity(dir * entryBoost);
            }
        }
        else
        {
            FaceSlideDirection(dir);
        }

        StartSkidAudio();

        LoggerInstance.Msg("[SlideMod] ПОДКАТ старт {0}v={1:F2} +{2:F2} -> {3:F2} потолок={4:F2} ({5:F2}с) dir={6} autoLatch={7} friction={8:F2} crouchLevel={9} лимит={10:F1}с",
            fromAir ? "(воздух) " : "", speed, entryBoost, _targetSpeed, _speedCap.Value, _entryHold.Value, dir, _latched, _slideFriction.Value, _slideCrouchLevel.Value, _maxSlideTime.Value);

        StartSlideDust();
    }

    /// <summary>
    /// Chooses a flat unit direction. An air slide with AirSlideFacesLook follows the look
    /// direction. Otherwise it uses the rig's goal velocity, then the ball's velocity, then the
    /// facing, and finally world +Z, moving on whenever a candidate is nearly zero.
    /// </summary>
    private Vector3 ResolveDirection(bool fromAir)
    {
        if (fromAir && _airSlideFacesLook.Value && _body.DirectionTransform != null)
        {
            Vector3 look = _body.DirectionTransform.forward;
            look.y = 0f;
            if (look.sqrMagnitude > 0.01f)
            {
                return look.normalized;
            }
        }

        Vector3 intent = _body.goalVelocity;
        intent.y = 0f;

        if (intent.sqrMagnitude < 0.0001f && _body.LocoBall != null)
        {
            intent = _body.LocoBall.velocity;
            intent.y = 0f;
        }

        if (intent.sqrMagnitude < 0.0001f && _body.DirectionTransform != null)
        {
            intent = _body.DirectionTransform.forward;
            intent.y = 0f;
        }

        if (intent.sqrMagnitude < 0.0001f)
        {
            return new Vector3(0f, 0f, 1f);
        }

        return intent.normalized;
    }

    /// <summary>
    /// Rotates the ball's horizontal velocity onto dir while keeping its speed and vertical
    /// component; below 0.05 m/s it does nothing.
    /// </summary>
    private void FaceSlideDirection(Vector3 dir)
    {
        if (_body.LocoBall == null)
        {
            return;
        }

        Vector3 v = _body.LocoBall.velocity;
        float h = Horizontal(v);

        if (h < 0.05f)
        {
            return;
        }

        _body.LocoBall.velocity = new Vector3(dir.x * h, v.y, dir.z * h);
    }

    /// <summary>
    /// Only acts while sliding, so repeated calls are harmless. It clears the slide flags, restores
    /// friction, stops sound, resets the leg pose and hides the dust.
    /// </summary>
    private void Stop(string reason)
    {
        if (!_sliding)
        {
            return;
        }

        _sliding = false;
        _latched = false;
        ReleaseFriction();
        StopSkidAudio();

        LoggerInstance.Msg("[SlideMod] ПОДКАТ конец ({0}) t={1:F2} v={2:F2}", reason, _elapsed, Speed());
        LegPose.Reset();
        StopSlideDust();
    }

    /// <summary>
    /// Without a body there is nothing to restore.
    /// </summary>
    private void ReleaseFriction()
    {
        if (_body != null)
        {
            _body.StopFrictionOverride();
        }
    }

    /// <summary>
    /// Locates the WAV, stages a temp copy for MCI, and records whether the path in use is that
    /// copy. When nothing is found, it logs every probed path and leaves sound off.
    /// </summary>
    private void ResolveSound()
    {
        string found = FindSound();
        if (found == null)
        {
            LoggerInstance.Warning("[SlideMod] звук скольжения: WAV не найден, скольжение без звука. Проверено: {0}",
                _soundTried.Count > 0 ? string.Join(" | ", _soundTried) : "( CustomSoundFile пуст )");
            _soundPath = null;
            _soundStaged = false;
            return;
        }

        LoggerInstance.Msg("[SlideMod] звук скольжения (MCI, 2D): {0}", found);
        _soundPath = StageSoundFile(found);
        // The paths differ only when the copy succeeded, and only then is the file treated as
        // owned and deleted on shutdown.
        _soundStaged = !string.Equals(_soundPath, found, StringComparison.OrdinalIgnoreCase);

        // Если MCI до этого успел открыть старый файл, переоткрываем.
        if (_mciOpen)
        {
            ReleaseSound();
            EnsureSoundOpen();
        }
    }

    /// <summary>
    /// Copies the sound to a fixed name in the temp folder, overwriting any earlier copy. If the
    /// copy fails, the original path is returned.
    /// </summary>
    private string StageSoundFile(string found)
    {
        try
        {
            string tempPath = Path.Combine(Path.GetTempPath(), "slidemod_skid.wav");
            File.Copy(found, tempPath, true);
            LoggerInstance.Msg("[SlideMod] звук скопирован для MCI: {0}", tempPath);
            return tempPath;
        }
        catch (Exception copyEx)
        {
            LoggerInstance.Warning("[SlideMod] копия звука не удалась ({0}), играю по исходному пути", copyEx.Message);
            return found;
        }
    }

    /// <summary>
    /// Tries the configured path in a fixed order and returns the first existing file: a rooted
    /// path is used alone; otherwise it checks DLL folder/relative path, parent/relative path,
    /// parent/file name and DLL folder/file name, then searches under the DLL folder.
    /// </summary>
    private string FindSound()
    {
        _soundTried.Clear();

        string custom = _customSoundFile.Value;

        // An empty setting falls back to the default relative name.
        if (string.IsNullOrEmpty(custom))
        {
            custom = "SlideMod/slide_skid";
            LoggerInstance.Msg("[SlideMod] CustomSoundFile пуст, ищу штатный звук {0}", custom);
        }

        if (Path.IsPathRooted(custom))
        {
            return ProbeSound(custom);
        }

        // The DLL's folder anchors every relative probe; without one, the search gives up.
        string modDir = Path.GetDirectoryName(typeof(SlideMod).Assembly.Location);
        if (string.IsNullOrEmpty(modDir))
        {
            return null;
        }

        // Forward slashes in the setting become the platform separator, and the bare file name is
        // kept for the fallback probes.
        string relSlash = custom.Trim().Replace('/', Path.DirectorySeparatorChar);
        string name = Path.GetFileName(relSlash);
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }

        string found = ProbeSound(Path.Combine(modDir, relSlash));
        if (found != null) return found;

        string parentDir = Path.GetDirectoryName(modDir);
        if (!string.IsNullOrEmpty(parentDir))
        {
            found = ProbeSound(Path.Combine(parentDir, relSlash));
            if (found != null) return found;
            found = ProbeSound(Path.Combine(parentDir, name));
            if (found != null) return found;
        }

        found = ProbeSound(Path.Combine(modDir, name));
        if (found != null) return found;

        // The deep search adds .wav to a name given without an extension, as ProbeSound does.
        return SearchSound(modDir, HasExtension(name) ? name : name + ".wav", 4);
    }

    /// <summary>
    /// Appends .wav when no extension is present, returns the path if the file exists, and
    /// otherwise records the path for the not-found warning.
    /// </summary>
    private string ProbeSound(string path)
    {
        string p = HasExtension(path) ? path : path + ".wav";
        if (File.Exists(p))
        {
            return p;
        }

        _soundTried.Add(p);
        return null;
    }

    /// <summary>
    /// A real extension has at least one character after the dot.
    /// </summary>
    private static bool HasExtension(string path)
    {
        string ext = Path.GetExtension(path);
        return !string.IsNullOrEmpty(ext) && ext.Length > 1;
    }

    /// <summary>
    /// Depth-first search for an exact file name. Depth 4 covers the start folder plus three levels
    /// below it, and the first hit found in enumeration order is returned. A folder that cannot be
    /// listed stops the search in that branch.
    /// </summary>
    private string SearchSound(string dir, string fileName, int depth)
    {
        if (string.IsNullOrEmpty(dir) || depth <= 0)
        {
            return null;
        }

        string[] hits;
        try
        {
            hits = Directory.GetFiles(dir, fileName, SearchOption.TopDirectoryOnly);
        }
        catch
        {
            return null;
        }

        if (hits.Length > 0)
        {
            return hits[0];
        }

        string[] subs;
        try
        {
            subs = Directory.GetDirectories(dir);
        }
        catch
        {
            return null;
        }

        for (int i = 0; i < subs.Length; i++)
        {
            string found = SearchSound(subs[i], fileName, depth - 1);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Opens the MCI alias on first use and reports whether it is open; open failures are logged
    /// once and leave it closed.
    /// </summary>
    private bool EnsureSoundOpen()
    {
        if (_soundPath == null)
        {
            return false;
        }

        if (_mciOpen)
        {
            return true;
        }

        // Quoting the path keeps spaces in it intact inside the command string.
        int err = Mci.Send("open \"" + _soundPath + "\" type waveaudio alias " + Alias);
        if (err != 0)
        {
            LogSoundOnce("open", err);
            return false;
        }

        _mciOpen = true;
        LoggerInstance.Msg("[SlideMod] MCI открыл {0}", Alias);
        return true;
    }

    /// <summary>
    /// Starts playback from the beginning at each slide start, unless sound is disabled or the
    /// alias cannot be opened.
    /// </summary>
    private void StartSkidAudio()
    {
        if (!_slideSound.Value || !EnsureSoundOpen())
        {
            return;
        }

        int err = Mci.Send("play " + Alias + " from 0");
        if (err != 0)
        {
            LogSoundOnce("play", err);
        }
    }

    /// <summary>
    /// Stops playback but keeps the alias open for the next slide.
    /// </summary>
    private void StopSkidAudio()
    {
        if (_mciOpen)
        {
            Mci.Send("stop " + Alias);
        }
    }

    /// <summary>
    /// Stops and closes the alias and resets the poll timer, so the next open starts fresh.
    /// </summary>
    private void ReleaseSound()
    {
        if (!_mciOpen)
        {
            return;
        }

        Mci.Send("stop " + Alias);
        Mci.Send("close " + Alias);
        _mciOpen = false;
        _soundPoll = 0f;
    }

    /// <summary>
    /// Loops the sound by polling MCI every 0.2 s of fixed time and restarting from 0 whenever the
    /// mode is not "playing"; a failed status query also triggers a restart.
    /// </summary>
    private void UpdateSkidAudio()
    {
        if (!_slideSound.Value || !_mciOpen)
        {
            return;
        }

        _soundPoll -= Time.fixedDeltaTime;
        if (_soundPoll > 0f)
        {
            return;
        }

        _soundPoll = SoundPollInterval;

        int err;
        string mode = Mci.Status("status " + Alias + " mode", out err);
        if (err == 0 && mode == "playing")
        {
            return;
        }

        int playErr = Mci.Send("play " + Alias + " from 0");
        if (playErr != 0)
        {
            LogSoundOnce("loop", playErr);
        }
    }

    /// <summary>
    /// Only the first MCI failure in a session is logged, because _mciWarned is never cleared.
    /// </summary>
    private void LogSoundOnce(string what, int rc)
    {
        if (_mciWarned)
        {
            return;
        }

        _mciWarned = true;
        LoggerInstance.Warning("[SlideMod] MCI не сработал ({0}, rc={1}), скольжение без звука", what, rc);
    }

    /// <summary>
    /// Caches the first active HexaBodyPlayer4 that has a loco ball, and returns false until one
    /// exists. The "not found" message is logged once per scene.
    /// </summary>
    private bool EnsureBody()
    {
        if (_body != null)
        {
            return true;
        }

        Il2CppArrayBase<HexaBodyPlayer4> all = UnityEngine.Object.FindObjectsOfType<HexaBodyPlayer4>(false);
        for (int i = 0; i < all.Length; i++)
        {
            HexaBodyPlayer4 candidate = all[i];
            if (candidate != null && candidate.LocoBall != null)
            {
                _body = candidate;
                _missingLogged = false;
                LoggerInstance.Msg("[SlideMod] найден HexaBodyPlayer4: {0}", candidate.name);
                LoggerInstance.Msg("[SlideMod] walk={0:F2} run={1:F2} maxCrouch={2:F2} friction={3:F2}/{4:F2} locoBall={5}",
                    candidate.WalkSpeed, candidate.RunSpeed, candidate.MaxCrouch, candidate._dynamicFriction, candidate._staticFriction, candidate.LocoBall.mass);
                return true;
            }
        }

        if (!_missingLogged)
        {
            _missingLogged = true;
            LoggerInstance.Msg("[SlideMod] HexaBodyPlayer4 пока не найден, жду сцену");
        }

        return false;
    }

    // -------------------------------------------------------------------
    // Отключение IK ног во время подката и восстановление.
    // -------------------------------------------------------------------

    private void DisableIkForSlide()
    {
        if (_ikDisabled)
        {
            return;
        }
        _ikDisabled = true;
        _disabledIk = new List<Behaviour>();
        Transform root = _body.transform.root;

        DisableBehaviourRecursive(root, "VRIK", _disabledIk);
        DisableBehaviourRecursive(root, "HexaVRIK", _disabledIk);
        DisableBehaviourRecursive(root, "IK", _disabledIk);
        DisableBehaviourRecursive(root, "LimbStretcher", _disabledIk);
        DisableBehaviourRecursive(root, "FootIK", _disabledIk);
        DisableBehaviourRecursive(root, "TwoBone", _disabledIk);
        DisableBehaviourRecursive(root, "RigBuilder", _disabledIk);

        DisableBehaviourRecursive(root, "Leg", _disabledIk);
        DisableBehaviourRecursive(root, "UpdateLegs", _disabledIk);

        LoggerInstance.Msg("[SlideMod] IK временно отключён на время подката, компонентов: {0}", _disabledIk.Count);

        DisableLegsIkGo();
    }

    private void RestoreIk()
    {
        if (!_ikDisabled || _disabledIk == null)
        {
            return;
        }

        int restored = 0;
        for (int i = 0; i < _disabledIk.Count; i++)
        {
            Behaviour b = _disabledIk[i];
            if (b != null)
            {
                b.enabled = true;
                restored++;
            }
        }

        LoggerInstance.Msg("[SlideMod] IK восстановлен: {0}", restored);
        _disabledIk.Clear();
        _ikDisabled = false;
    }

    private void DisableBehaviourRecursive(Transform t, string keyword, List<Behaviour> list)
    {
        if (t == null)
        {
            return;
        }

        try
        {
            Il2CppArrayBase<Behaviour> comps = t.GetComponents<Behaviour>();
            for (int i = 0; i < comps.Length; i++)
            {
                Behaviour b = comps[i];
                if (b == null)
                {
                    continue;
                }

                string typeName = b.GetType().Name;
                if (b.enabled && typeName.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    b.enabled = false;
                    list.Add(b);
                }
            }

            int childCount = t.childCount;
            for (int i = 0; i < childCount; i++)
            {
                DisableBehaviourRecursive(t.GetChild(i), keyword, list);
            }
        }
        catch (Exception)
        {
        }
    }

    private void DisableLegsIkGo()
    {
        if (_legsIkDisabled)
        {
            return;
        }

        if (_legsIkGo == null && _body != null)
        {
            try
            {
                Transform ik = FindDeep(_body.transform.root, "LegsIK", 20);
                if (ik != null)
                {
                    _legsIkGo = ik.gameObject;
                }
            }
            catch (Exception)
            {
            }
        }

        if (_legsIkGo != null)
        {
            _legsIkGo.SetActive(false);
            _legsIkDisabled = true;
            LoggerInstance.Msg("[SlideMod] LegsIK.gameObject SetActive(false)");
        }
        else
        {
            LoggerInstance.Warning("[SlideMod] LegsIK не найден, выключить GameObject не удалось");
        }
    }

    private void RestoreLegsIkGo()
    {
        if (!_legsIkDisabled)
        {
            return;
        }

        if (_legsIkGo != null)
        {
            _legsIkGo.SetActive(true);
            LoggerInstance.Msg("[SlideMod] LegsIK.gameObject SetActive(true)");
        }

        _legsIkDisabled = false;
    }

    private static Transform FindDeep(Transform parent, string name, int depth)
    {
        if (parent == null || depth < 0)
        {
            return null;
        }

        if (parent.name == name)
        {
            return parent;
        }

        try
        {
            int n = parent.childCount;
            for (int i = 0; i < n; i++)
            {
                Transform t = FindDeep(parent.GetChild(i), name, depth - 1);
                if (t != null)
                {
                    return t;
                }
            }
        }
        catch (Exception)
        {
        }

        return null;
    }
}
