/*
 * Appends one animator's state to a text report: its path and flags, controller and avatar names,
 * humanoid flag and modes, then, for a humanoid only, each bone in LegBones with its path and
 * local rotation.
 */
using System.Text;
using UnityEngine;

namespace PowerSlide
{
    public static partial class LegsDiag
    {
        // Кости ног, которые выводятся у гуманоидного аниматора.
        static readonly HumanBodyBones[] LegBones =
        {
            HumanBodyBones.Hips,
            HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot, HumanBodyBones.LeftToes,
            HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot, HumanBodyBones.RightToes,
        };

        static void AppendAnimator(StringBuilder sb, Animator a)
        {
            // A null animator appends nothing.
            if (a == null) return;
            sb.AppendLine("Animator: " + PathOf(a.transform) + "  enabled=" + a.enabled
                + "  active=" + a.gameObject.activeInHierarchy);
            // A missing controller or avatar prints as null instead of throwing.
            sb.AppendLine("  controller=" + (a.runtimeAnimatorController == null ? "null" : a.runtimeAnimatorController.name)
                + "  avatar=" + (a.avatar == null ? "null" : a.avatar.name));
            sb.AppendLine("  isHuman=" + a.isHuman + "  applyRootMotion=" + a.applyRootMotion
                + "  cullingMode=" + a.cullingMode + "  updateMode=" + a.updateMode);
            // Bones can only be asked of a humanoid. A bone the avatar does not map prints as null.
            if (!a.isHuman) return;
            for (int i = 0; i < LegBones.Length; i++)
            {
                var bone = LegBones[i];
                var t = SafeTransform(() => a.GetBoneTransform(bone));
                // Bone names are padded to 22 characters so the = signs line up in one column.
                sb.AppendLine("  " + bone.ToString().PadRight(22) + " = "
                    + (t == null ? "null" : PathOf(t) + "  localRot=" + Q(t.localRotation)));
            }
        }
    }
}
