using System;
using System.IO;
using System.Linq;
using Il2CppHexabodyVR.PlayerController;
using MelonLoader;
using UnityEngine;
using Xunit;

// The stand-ins are static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PowerSlide.Tests;

/// <summary>
/// Plays the host: writes the preferences file, loads the mod by its MelonInfo and the game's
/// level, runs frames through the loader and keeps what the mod logs.
/// </summary>
public abstract class Harness : IDisposable
{
    protected static readonly string ModDir = Path.GetDirectoryName(typeof(SlideMod).Assembly.Location);
    protected readonly StringWriter Log = new StringWriter();
    private readonly TextWriter _console = Console.Out;
    protected HexaBodyPlayer4 Body;
    protected PlayerInputs Inputs;

    protected void LoadMod(string settings = "")
    {
        string file = Path.Combine(Path.GetTempPath(), "slidemod-tests", "MelonPreferences.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, "[SlideMod]\n" + settings);
        MelonPreferences.FilePath = file;
        HexaBodyPlayer4.Inputs = Inputs = new PlayerInputs();
        Console.SetOut(Log);
        MelonHost.Load(Path.Combine(ModDir, "SlideMod.dll"));
    }

    protected void Load(string settings = "")
    {
        LoadMod(settings);
        Body = GameLevel.Load("Level");
    }

    protected static void Frames(int count)
    {
        for (int i = 0; i < count; i++) MelonHost.Frame();
    }

    protected void Run(float speed)
    {
        Body.IsGrounded = true;
        Body.LocoBall.velocity = new Vector3(0f, 0f, speed);
    }

    /// <summary>A run, a crouch press, then a CrouchAmount that rises: the confirmed press starts the slide.</summary>
    protected void StartSlide(float speed = 4f)
    {
        Run(speed);
        Inputs.CrouchState.Active = false;
        Frames(2);
        Inputs.CrouchState.Active = true;
        Frames(1);
        Body.CrouchAmount = 0.3f;
        Frames(1);
    }

    protected void Jump()
    {
        Inputs.JumpState.Active = true;
        Frames(1);
        Inputs.JumpState.Active = false;
    }

    protected float Speed => new Vector2(Body.LocoBall.velocity.x, Body.LocoBall.velocity.z).magnitude;
    protected bool Sliding => Count("ПОДКАТ старт") > Count("ПОДКАТ конец");
    protected int Count(string text) => Log.ToString().Split(text).Length - 1;

    protected Transform Node(string name) =>
        Body.transform.root.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

    protected static string SkidStatus(out int rc) => Mci.Status("status slidemod_skid mode", out rc);

    public void Dispose()
    {
        MelonHost.Unload();
        Console.SetOut(_console);
    }
}
