// The host's part: loads the mod the loader's way and the game's stand-in level, then plays the
// player's controls from a script on standard input (see README.md for its commands).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Il2CppHexabodyVR.PlayerController;
using MelonLoader;
using UnityEngine;

MelonHost.Load(Path.Combine(AppContext.BaseDirectory, "SlideMod.dll"));
HexaBodyPlayer4 body = GameLevel.Load("Level");
var inputs = HexaBodyPlayer4.Inputs;

string line;
for (int number = 1; (line = Console.ReadLine()) != null; number++)
{
    // Text after # is dropped and runs of spaces split the words, so "  speed 3  # run" gives
    // speed and 3; blank lines still count toward the line number.
    string[] words = line.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    try
    {
        switch (words[0])
        {
            case "speed":
                // The facing loses its vertical part before it is normalized, so the horizontal
                // speed equals the number whatever the tilt. A facing straight up or down
                // normalizes to zero and sets the horizontal speed to zero.
                Vector3 look = body.DirectionTransform.forward;
                look.y = 0f;
                Vector3 along = look.normalized * Number(words, 1);
                body.LocoBall.velocity = new Vector3(along.x, body.LocoBall.velocity.y, along.z);
                break;
            case "vy":
                Vector3 v = body.LocoBall.velocity;
                body.LocoBall.velocity = new Vector3(v.x, Number(words, 1), v.z);
                break;
            // Any nonzero number switches a flag on, so "ground 0.5" counts as grounded.
            case "ground": body.IsGrounded = Number(words, 1) != 0f; break;
            case "crouch": inputs.CrouchState.Active = Number(words, 1) != 0f; break;
            case "amount": body.CrouchAmount = Number(words, 1); break;
            case "jump": inputs.JumpState.Active = true; break;
            case "stick": inputs.MovementAxis = new Vector2(Number(words, 1), Number(words, 2)); break;
            case "look": body.DirectionTransform.rotation = Quaternion.AngleAxis(Number(words, 1), Vector3.up); break;
            case "frames":
                // The count is truncated, so "frames 2.9" runs two frames, and zero or a negative
                // count runs none but still prints.
                int frames = (int)Number(words, 1);
                for (int i = 0; i < frames; i++) MelonHost.Frame();
                // A jump is a press: released once the frames have run.
                inputs.JumpState.Active = false;
                int dust = UnityEngine.Object.FindObjectsOfType<MeshRenderer>(false).Count(r => r.name.StartsWith("SlideDust"));
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
                    "t={0:F2} ball={1} ground={2} friction={3:F2}/{4:F2} crouch={5:F0} dust={6} jumpBonus={7:F2}/{8:F2}",
                    Time.time, body.LocoBall.velocity, body.IsGrounded ? 1 : 0, body._dynamicFriction, body._staticFriction,
                    body.CrouchTarget, dust, body.JumpMovementBonus, body.JumpSprintBonus));
                break;
            // inputs is static, so held buttons and the stick carry over into the new level.
            case "scene": body = GameLevel.Load(words[1]); break;
            default: throw new FormatException("unknown command '" + words[0] + "'");
        }
    }
    catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
    {
        // Other exceptions are not caught and end the program.
        Console.Error.WriteLine("line " + number + ": " + line.Trim() + ": " + e.Message);
    }
}

MelonHost.Unload();
return 0;

static float Number(string[] words, int index) => float.Parse(words[index], CultureInfo.InvariantCulture);
