using System.IO;
using System.Linq;
using System.Threading;
using Il2CppHexabodyVR.PlayerController;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace PowerSlide.Tests;

/// <summary>One short test for each job of the mod.</summary>
public class JobTests : Harness
{
    /// <summary>
    /// The decay check expects 4 × 0.02 to be taken off per frame with SlideDecay 4, so 6.4 falls
    /// to 5.6 after ten frames. Friction is 0.15 during the slide and must read 1 again once the
    /// low-speed exit has fired.
    /// </summary>
    [Fact]
    public void J1_GroundSlideStartsOnAConfirmedPressHoldsDecaysAndEndsOnLowSpeed()
    {
        Load("MaxSlideTime = 0\nSlideDecay = 4\n");
        StartSlide(4f);
        Assert.True(Sliding);
        Assert.Equal((0.15f, 0.15f), (Body._dynamicFriction, Body._staticFriction));
        Assert.Equal(3f, Body.CrouchTarget);
        Assert.Equal(6.4f, Speed, 2);

        Frames(10);
        Assert.Equal(6.4f - 10 * 4f * 0.02f, Speed, 2);

        Frames(100);
        Assert.Contains("ПОДКАТ конец (скорость упала)", Log.ToString());
        Assert.Equal((1f, 1f), (Body._dynamicFriction, Body._staticFriction));
    }

    /// <summary>
    /// Each case reaches one exit from a slide two frames old: a jump, a sideways stick held for 30
    /// frames, crouch released with AutoLatch off, or 30 frames past a MaxSlideTime of 0.5. The log
    /// must name that exit's reason.
    /// </summary>
    [Theory]
    [InlineData("jump", "", "прыжок")]
    [InlineData("stick", "", "движение")]
    [InlineData("release", "AutoLatch = false\n", "стик отпущен")]
    [InlineData("time", "MaxSlideTime = 0.5\n", "вышло время")]
    public void J2_EachExitEndsTheSlideWithItsReason(string exit, string settings, string reason)
    {
        Load(settings);
        StartSlide();
        Frames(2);
        switch (exit)
        {
            case "jump": Jump(); break;
            case "stick": Inputs.MovementAxis = new Vector2(1f, 0f); Frames(30); break;
            case "release": Inputs.CrouchState.Active = false; Frames(1); break;
            case "time": Frames(30); break;
        }
        Assert.False(Sliding);
        Assert.Contains("ПОДКАТ конец (" + reason + ")", Log.ToString());
    }

    /// <summary>
    /// A crouch pressed in the air is logged as a prep. Landing starts the slide, and the next
    /// frame adds the landing boost, 3 + 1.20 = 4.20 m/s, along the stored +z, so the sideways x
    /// velocity must come out as zero.
    /// </summary>
    [Fact]
    public void J3_AirSlideLandsInTheStoredDirectionWithTheLandingBoost()
    {
        Load();
        Body.IsGrounded = false;
        Body.LocoBall.velocity = new Vector3(0f, 0f, 3f);
        Frames(1);
        Inputs.CrouchState.Active = true;
        Frames(1);
        Assert.Contains("prep в воздухе", Log.ToString());

        // Drifting sideways before the landing: the slide still goes where the prep pointed.
        Body.LocoBall.velocity = new Vector3(3f, 0f, 0f);
        Body.IsGrounded = true;
        Frames(1);
        Assert.Contains("ПОДКАТ старт (воздух)", Log.ToString());
        Frames(1);
        Assert.Contains("приземление, +1.20 м/с, скорость 4.20", Log.ToString());
        Assert.Equal(0f, Body.LocoBall.velocity.x, 3);
        Assert.True(Body.LocoBall.velocity.z > 4f);
    }

    /// <summary>
    /// During the boost both bonuses are expected doubled plus 1.67 (1 gives 3.67, 1.5 gives 4.67),
    /// and the run speed rises by about 1.67. After 25 frames the bonuses must read 1 and 1.5
    /// again.
    /// </summary>
    [Fact]
    public void J4_JumpBoostScalesTheJumpBonusesAndGivesThemBack()
    {
        Load();
        StartSlide();
        float before = Speed;
        Jump();
        Assert.Equal(before + 1.67f, Speed, 1);
        Assert.Equal((1f * 2f + 1.67f, 1.5f * 2f + 1.67f), (Body.JumpMovementBonus, Body.JumpSprintBonus));

        Frames(25);
        Assert.Contains("рывок окончен", Log.ToString());
        Assert.Equal((1f, 1.5f), (Body.JumpMovementBonus, Body.JumpSprintBonus));
    }

    /// <summary>
    /// The WAV is copied to the temp folder on load. Once the clip has run out, 11 more frames of
    /// sliding must start it again. Unloading must delete the copy, and a status query on the sound
    /// must then give a nonzero rc.
    /// </summary>
    [Fact]
    public void J5_SkidSoundIsStagedPlayedLoopedAndItsCopyDeletedOnUnload()
    {
        Load();
        string staged = Path.Combine(Path.GetTempPath(), "slidemod_skid.wav");
        Assert.True(File.Exists(staged));

        StartSlide();
        Assert.Equal("playing", SkidStatus(out int rc));
        Thread.Sleep(400); // the quarter-second WAV runs out
        Assert.Equal("stopped", SkidStatus(out rc));
        Frames(11);
        Assert.Equal("playing", SkidStatus(out rc));

        MelonHost.Unload();
        Assert.False(File.Exists(staged));
        SkidStatus(out rc);
        Assert.NotEqual(0, rc);
    }

    [Fact]
    public void J6_DustIsTintedFromTheGroundHiddenOnStopAndDestroyedOnSceneLoad()
    {
        Load();
        var material = Object.FindObjectsOfType<Renderer>(false).First(r => r.name == "Ground").sharedMaterial;
        // The expected puff colour is a 45% lerp from a fixed sand colour toward the ground's
        // bottom-left texel times the ground material's colour. White stands in for the texel when
        // the texture is not a Texture2D.
        Color ground = material.GetTexture("_MainTex") is Texture2D t ? t.GetPixel(0, 0) : Color.white;
        Color expected = Color.Lerp(new Color(0.98f, 0.90f, 0.70f), new Color(ground.r * material.color.r, ground.g * material.color.g, ground.b * material.color.b), 0.45f);

        StartSlide();
        var dust = Object.FindObjectsOfType<MeshRenderer>(true).Where(r => r.name.StartsWith("SlideDust")).ToArray();
        var puff = dust.First(r => r.name.StartsWith("SlideDustQuad") && r.gameObject.activeSelf);
        Assert.Equal(30, dust.Count(r => r.gameObject.activeSelf));
        Assert.All(dust, r => Assert.Equal(GameLevel.OverlayLayer, r.gameObject.layer));
        Assert.Equal(expected.r, puff.sharedMaterial.color.r, 2);
        Assert.Equal(expected.b, puff.sharedMaterial.color.b, 2);

        Jump();
        Assert.DoesNotContain(dust, r => r.gameObject.activeSelf);

        GameLevel.Load("Level2");
        Assert.All(dust, r => Assert.True(r.sharedMaterial == null));
    }

    [Theory]
    [InlineData(1, "FootRPoint", "FootLPoint", "RLegTarget")]
    [InlineData(2, "RLegTarget", "LLegTarget", "FootRPoint")]
    public void J7_LegPoseWritesTheNodesOfItsModeAndReportsWithVerbose(int mode, string right, string left, string untouched)
    {
        Load("LegPose = true\nLegPoseWrite = " + mode + "\n");
        Vector3 before = Node(untouched).position;
        Transform hint = Node("LegL").Find("IKHint");
        float hintRest = hint.position.y;
        StartSlide();
        // LegsIK stands at (0, 0.95, 0) facing +z: the straight leg goes 0.55 ahead, 0.10 right,
        // 0.72 down; the tucked one 0.10 ahead, 0.04 left, 0.36 down.
        Assert.Equal(new Vector3(0.10f, 0.23f, 0.55f), Node(right).position);
        Assert.Equal(new Vector3(-0.04f, 0.59f, 0.10f), Node(left).position);
        Assert.Equal(before, Node(untouched).position);

        Frames(160);
        // Mode 1 lifts the tucked leg's knee hint by LegPoseHintLift once, however many frames it runs.
        Assert.Equal(hintRest + (mode == 1 ? 0.55f : 0f), hint.position.y, 4);
        Assert.Contains("[SlideMod] LegPose: режим " + mode, Log.ToString());
        Assert.Contains((mode == 1 ? "FootPoint" : "LegTarget") + " удержал", Log.ToString());
    }

    [Fact]
    public void J8_RigDumpWritesEverySectionBesideTheDllAndLogsTheCensus()
    {
        string report = Path.Combine(ModDir, "SlideMod", "legs-diag.txt");
        // Deleting the report first proves that the text read below was written by this run,
        // within 60 frames with LegsDiagDelay = 1.
        File.Delete(report);
        Load("LegsDiag = true\nLegsDiagDelay = 1\n");
        Frames(60);

        string text = File.ReadAllText(report);
        foreach (var section in new[] { "корень рига", "тело игрока", "прямые поля тела", "состояние тела", "шарниры ног", "тела физики",
                     "пересчёт типов по всему ригу", "аниматоры", "скелетные меши", "рендеры", "коллайдеры", "иерархия без частиц" })
            Assert.Contains("== " + section + " ==", text);
        Assert.DoesNotContain("!!", text);
        Assert.Contains("RightFoot              = PlayerRig/Model/Hips/RightUpperLeg/RightLowerLeg/RightFoot  localRot=", text);
        Assert.Contains("[SlideMod] LegsDiag: Animator=1  Renderer=1  (SkinnedMesh=1", Log.ToString());
    }

    [Fact]
    public void J9_SettingsFromTheFileASceneLoadFindsTheNewBodyAndUnloadGivesBack()
    {
        // Starting in an empty scene checks that the not-found message is logged once over three
        // frames, and that each later level load logs a new found message.
        SceneManager.LoadScene("Empty", null);
        LoadMod("EntryBoost = 1\n");
        Frames(3);
        Assert.Equal(1, Count("HexaBodyPlayer4 пока не найден"));

        Body = GameLevel.Load("Level");
        StartSlide(4f);
        // EntryBoost = 1 from the file adds 1 to a 4 m/s run, giving 5.
        Assert.Equal(5f, Speed, 2);

        Body = GameLevel.Load("Level2");
        StartSlide(4f);
        Assert.Equal(2, Count("найден HexaBodyPlayer4: "));
        Assert.Equal(0.15f, Body._dynamicFriction);
        Assert.Equal("playing", SkidStatus(out _));

        // Unload must give back the friction of the body found last and close the skid sound.
        MelonHost.Unload();
        Assert.Equal(1f, Body._dynamicFriction);
        SkidStatus(out int rc);
        Assert.NotEqual(0, rc);
    }
}
