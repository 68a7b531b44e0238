/*
 * Exercises the slide mod's rules through the shared Harness: each test loads the mod, optionally
 * with settings text, then drives input and body state frame by frame and checks the log, body
 * values or files it writes. Slide tests cover starting, cancelling and boosting a slide. Sound
 * tests cover where the skid WAV is looked up. Dust tests cover how the ground colour is picked.
 * Rig tests cover when the leg pose is skipped and how the rig dump is limited.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace PowerSlide.Tests;

/// <summary>The press that starts a slide, and the exits and boosts around it.</summary>
public class SlideRuleTests : Harness
{
    [Fact]
    public void APressThatCrouchAmountDoesNotConfirmStartsNothing()
    {
        Load();
        Run(4f);
        Frames(2);
        Inputs.CrouchState.Active = true;
        Frames(20);
        // The press is held for 20 frames first, so the crouch amount is set only after the press
        // is pending; 0.3 is expected to be too shallow to confirm it.
        Body.CrouchAmount = 0.3f;
        Frames(5);
        Assert.Contains("отклонено (стик вверх = встать)", Log.ToString());
        Assert.Equal(0, Count("ПОДКАТ старт"));
    }

    [Fact]
    public void APressBelowMinStartSpeedStartsNothing()
    {
        Load();
        StartSlide(1.5f);
        Assert.Equal(0, Count("crouch нажат"));
        Assert.Equal(0, Count("ПОДКАТ старт"));
        // A friction of 1 is the untouched value, while a running slide is shown below at 0.15.
        Assert.Equal(1f, Body._dynamicFriction);
    }

    [Fact]
    public void CrouchAndJumpInOneFrameGiveTheShortSlideAndTheBoost()
    {
        Load();
        Run(4f);
        Frames(2);
        Inputs.CrouchState.Active = true;
        Jump();
        Assert.Contains("ПОДКАТ конец (прыжок из приседа)", Log.ToString());
        // The boost is expected to be 1 × 2 + 1.67 = 3.67, compared to three decimal places.
        Assert.Equal(1f * 2f + 1.67f, Body.JumpMovementBonus, 3);
        Assert.Equal(1f, Body._dynamicFriction);
    }

    [Fact]
    public void TheStickCancelWaitsOutTheGraceAndAHeldPush()
    {
        Load();
        StartSlide();
        Inputs.MovementAxis = new Vector2(0f, -1f);
        // At 13 frames per 0.26 s, each frame is 0.02 s, so the later 3-frame push lasts 0.06 s
        // and the 6-frame push lasts 0.12 s.
        Frames(13); // 0.26 s: inside the grace
        Inputs.MovementAxis = new Vector2(0f, 0f);
        // One neutral frame between pushes keeps each push separate, so a held push is timed from
        // its own start.
        Frames(1);
        Inputs.MovementAxis = new Vector2(0f, -1f);
        Frames(3); // past the grace, but shorter than the hold
        Inputs.MovementAxis = new Vector2(0f, 0f);
        Frames(1);
        Assert.True(Sliding);

        Inputs.MovementAxis = new Vector2(0f, -1f);
        Frames(6);
        Assert.Contains("ПОДКАТ конец (движение)", Log.ToString());
    }

    [Fact]
    public void SlideSpeedCapHoldsOnlyAfterEntryHold()
    {
        Load();
        StartSlide(4f);
        Frames(10);
        // The speed is allowed above 6 early in the slide and is expected to fall to 5 or less
        // after another 15 frames.
        Assert.True(Speed > 6f);
        Frames(15);
        Assert.True(Speed <= 5f);
    }

    [Fact]
    public void ATurnBackEndsTheJumpBoost()
    {
        Load();
        StartSlide();
        Jump();
        // A velocity of -5 on z turns the ball around, and that must cancel the boost on the next
        // frame.
        Body.LocoBall.velocity = new Vector3(0f, 0f, -5f);
        Frames(1);
        Assert.Contains("рывок отменён (разворот)", Log.ToString());
        // After the cancel, both bonuses are back at 1 and 1.5.
        Assert.Equal((1f, 1.5f), (Body.JumpMovementBonus, Body.JumpSprintBonus));
    }

    [Fact]
    public void ReleasingCrouchInTheAirDropsTheAirSlide()
    {
        Load();
        Body.IsGrounded = false;
        Body.LocoBall.velocity = new Vector3(0f, 0f, 3f);
        Inputs.CrouchState.Active = true;
        Frames(2);
        Inputs.CrouchState.Active = false;
        Frames(1);
        Assert.Contains("prep отменён (стик отпущен в воздухе)", Log.ToString());
        Inputs.CrouchState.Active = true;
        // Landing with crouch pressed again must not start a slide, because the air prep was
        // already dropped.
        Body.IsGrounded = true;
        Frames(1);
        Assert.Equal(0, Count("ПОДКАТ старт"));
    }
}

/// <summary>Where the skid WAV is found, and a slide without one.</summary>
public class SoundRuleTests : Harness
{
    [Fact]
    public void AMissingWavWarnsAndTheSlideRunsSilent()
    {
        Load("CustomSoundFile = \"nowhere/none\"\n");
        Assert.Contains("[WARNING] [SlideMod] звук скольжения: WAV не найден", Log.ToString());
        StartSlide();
        Assert.True(Sliding);
        Assert.Equal(0.15f, Body._dynamicFriction);
        SkidStatus(out int rc);
        Assert.NotEqual(0, rc);
    }

    [Theory]
    [InlineData("absolute")]
    [InlineData("beside the DLL")]
    [InlineData("parent folder")]
    [InlineData("deep search")]
    public void FindSoundTakesTheFirstPlaceInItsOrder(string place)
    {
        // The temp folder lies outside the mod folder, so the absolute setting is tested with a
        // file that no relative lookup could reach.
        string parent = Path.GetDirectoryName(ModDir), temp = Path.Combine(Path.GetTempPath(), "slidemod-tests");
        string besideDll = Path.Combine(ModDir, "SlideMod", "slide_skid.wav");
        // Each case pairs the file that must be found with a decoy placed where a wrong or later
        // lookup step would find a file of the same name.
        var (setting, wav, decoy) = place switch
        {
            "absolute" => (Path.Combine(temp, "own.wav"), Path.Combine(temp, "own.wav"), Path.Combine(ModDir, "own.wav")),
            "beside the DLL" => ("SlideMod/slide_skid", besideDll, Path.Combine(parent, "SlideMod", "slide_skid.wav")),
            "parent folder" => ("Sounds/parent_skid", Path.Combine(parent, "Sounds", "parent_skid.wav"), Path.Combine(ModDir, "deep", "parent_skid.wav")),
            _ => ("Sounds/deep_skid", Path.Combine(ModDir, "deep", "er", "deep_skid.wav"), Path.Combine(temp, "deep_skid.wav")),
        };
        foreach (var file in new[] { wav, decoy })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            if (file != besideDll) File.Copy(besideDll, file, true);
        }
        try
        {
            Load("CustomSoundFile = \"" + setting + "\"\n");
            // The trailing newline makes the match end at the found path, so a decoy path that
            // merely starts with it cannot pass.
            Assert.Contains("звук скольжения (MCI, 2D): " + wav + "\n", Log.ToString());
        }
        finally
        {
            foreach (var file in new[] { wav, decoy }) if (file != besideDll) File.Delete(file);
        }
    }
}

/// <summary>The dust colour taken from the ground.</summary>
public class DustRuleTests : Harness
{
    private Material Ground => Object.FindObjectsOfType<Renderer>(false).First(r => r.name == "Ground").sharedMaterial;

    [Fact]
    public void DustColorOverridesSkipBadEntriesSplitAtTheLastColonAndClamp()
    {
        // The first three entries are skipped: "bad" has no colon, "sand:9,9" has two numbers and
        // "sand:x,1,2" is not numeric. The last entry splits at its final colon into the key
        // "sand:wet", and 300, 51 and -5 clamp to 1.00, 0.20 and 0.00, since 51/255 = 0.20.
        Load("DustColorOverrides = \"bad;sand:9,9;sand:x,1,2;sand:wet:300,51,-5\"\n");
        Ground.name = "Sand:Wet_Ground";
        StartSlide();
        Assert.Contains("цвет пыли (override:sand:wet): финал=1.00,0.20,0.00", Log.ToString());
    }

    [Theory]
    [InlineData(true, "texture+tint")]
    [InlineData(false, "gpu+tint")]
    public void TheSampleSkipsThePlayersOwnCollidersAndLiftsDarkColours(bool readable, string source)
    {
        Load();
        var dark = new Texture2D(4, 4);
        dark.SetPixels(Enumerable.Repeat(new Color(0.1f, 0.06f, 0.02f, 1f), 16).ToArray());
        // Passing !readable as the second argument makes the texture unreadable on the CPU in the
        // false case, which forces the GPU path.
        dark.Apply(false, !readable);
        Ground.mainTexture = dark;
        Ground.color = Color.white;
        // The ball is hit first on the way down: red, were it taken.
        Body.LocoBall.gameObject.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { color = new Color(1f, 0f, 0f, 1f) };

        StartSlide();
        // The dark texel 0.1, 0.06, 0.02 under a white tint is expected to come out lifted 2.5
        // times, to 0.25, 0.15, 0.05.
        Assert.Contains("цвет пыли (" + source + "): финал=0.25,0.15,0.05", Log.ToString());
    }
}

/// <summary>When the leg pose writes nothing, and the rig dump's limits.</summary>
public class RigRuleTests : Harness
{
    [Theory]
    [InlineData("LegPoseWrite = 0\n", "", "LegPoseWrite=0")]
    [InlineData("", "no LegsIK", "не нашёл узлы LegsIK")]
    [InlineData("", "in the air", "пропуск: не на земле")]
    [InlineData("", "no left foot point", "не нашёл узлы LegsIK")]
    public void TheLegPoseWritesNothingWithModeZeroWithoutLegsIkOrInTheAir(string settings, string rig, string status)
    {
        Load("LegPose = true\n" + settings);
        // Renaming the node hides it from the lookup by name.
        if (rig == "no LegsIK") Node("LegsIK").name = "Legs";
        if (rig == "no left foot point") Node("FootLPoint").name = "Foot";
        StartSlide();
        var foot = Node("FootRPoint");
        // Moving the foot to a marker position shows any write, since a written pose would move it
        // off that spot.
        foot.position = new Vector3(9f, 9f, 9f);
        if (rig == "in the air") Body.IsGrounded = false;
        Frames(1);
        Assert.Equal(new Vector3(9f, 9f, 9f), foot.position);
        Assert.Contains(status, LegPose.Status);
    }

    [Fact]
    public void TheRigDumpCapsItsNodesAndLeavesNoiseOut()
    {
        Load("LegsDiag = true\nLegsDiagDelay = 0.5\n");
        var root = Body.transform.root;
        new GameObject("Sparks").transform.parent = root;
        var bulk = new GameObject("Bulk").transform;
        bulk.parent = root;
        // With 2,100 nodes under one parent, the dump exceeds its 2,000-node cap.
        for (int i = 0; i < 2100; i++) new GameObject("n" + i).transform.parent = bulk;
        Frames(30);

        string text = File.ReadAllText(Path.Combine(ModDir, "SlideMod", "legs-diag.txt"));
        // Only lines that start with optional spaces and then the node word are counted, so the
        // count equals the number of dumped nodes.
        Assert.Equal(2000, Regex.Matches(text, "^ *узел ", RegexOptions.Multiline).Count);
        Assert.DoesNotContain("узел PlayerRig/Sparks", text);
    }
}
