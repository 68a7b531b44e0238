// Stand-in for Unity's animator (UnityEngine.AnimationModule): the members the rig dump reads,
// with humanoid bones looked up by the transform names the avatar maps them to. Not the engine:
// nothing is animated.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Hips = 0, LeftUpperLeg = 1, RightUpperLeg = 2, LeftLowerLeg = 3, RightLowerLeg = 4,
        LeftFoot = 5, RightFoot = 6, LeftToes = 19, RightToes = 20,
    }

    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public enum AnimatorUpdateMode { Normal = 0, AnimatePhysics = 1, UnscaledTime = 2 }

    public class RuntimeAnimatorController : Object { }

    /// <summary>A humanoid avatar: each human bone mapped to the name of a transform under the animator.</summary>
    public class Avatar : Object
    {
        public readonly Dictionary<HumanBodyBones, string> humanBones = new Dictionary<HumanBodyBones, string>();
        public bool isHuman => humanBones.Count > 0;
    }

    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Avatar avatar { get; set; }
        public bool isHuman => avatar != null && avatar.isHuman;
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }

        public Transform GetBoneTransform(HumanBodyBones bone) =>
            isHuman && avatar.humanBones.TryGetValue(bone, out var boneName) ? Find(transform, boneName) : null;

        private static Transform Find(Transform t, string boneName)
        {
            if (t.name == boneName) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                var found = Find(t.GetChild(i), boneName);
                if (found != null) return found;
            }
            return null;
        }
    }
}
