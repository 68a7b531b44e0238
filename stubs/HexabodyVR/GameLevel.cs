// Stand-in for the game's level (what the game's scene files hold): a sand ground and the player
// rig whose nodes the mod looks up. Not the game: only the layout, no behaviour.
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Il2CppHexabodyVR.PlayerController
{
    public static class GameLevel
    {
        /// <summary>The layer of the camera's overlay objects.</summary>
        public const int OverlayLayer = 12;

        /// <summary>Loads a scene of the given name holding the ground and the player rig; returns the body.</summary>
        public static HexaBodyPlayer4 Load(string sceneName)
        {
            // Unity's SceneManager.LoadScene has no overload that takes a builder method; it loads
            // a scene listed in the build settings, and only by the next frame.
            SceneManager.LoadScene(sceneName, Build);
            return Object.FindObjectOfType<HexaBodyPlayer4>(true);
        }

        private static void Build()
        {
            // The ground: a 200 m slab of sand whose top is at y = 0.
            var ground = GameObject.CreatePrimitive(PrimitiveType.Cube);
            ground.name = "Ground";
            ground.transform.position = new Vector3(0f, -0.5f, 0f);
            ground.transform.localScale = new Vector3(200f, 1f, 200f);
            var sand = new Texture2D(4, 4) { name = "SandAlbedo" };
            var pixels = new Color[16];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color(0.86f, 0.74f, 0.52f, 1f);
            sand.SetPixels(pixels);
            sand.Apply();
            var material = new Material(Shader.Find("Standard")) { name = "Sand_Ground", mainTexture = sand, color = new Color(0.95f, 0.9f, 0.85f, 1f) };
            ground.GetComponent<Renderer>().sharedMaterial = material;

            var rig = new GameObject("PlayerRig").transform;
            var body = Node("HexaBodyPlayer", rig, Vector3.zero).gameObject.AddComponent<HexaBodyPlayer4>();
            body.WalkSpeed = 2f;
            body.RunSpeed = 4f;
            body.MaxCrouch = 0.6f;
            body.JumpMovementBonus = 1f;
            body.JumpSprintBonus = 1.5f;
            body.Forward = Vector3.forward;
            body.Right = Vector3.right;

            // The locomotion ball, a 0.15 m sphere just above the ground, and the body parts above it.
            var ball = Node("LocoBall", body.transform, new Vector3(0f, 0.16f, 0f));
            body.LocoBall = ball.gameObject.AddComponent<Rigidbody>();
            body.LocoBall.mass = 10f;
            var ballCollider = ball.gameObject.AddComponent<SphereCollider>();
            ballCollider.radius = 0.15f;
            body.LocoCollider = ballCollider;
            body.LocoSphere = ball;
            body.Knee = Part("Knee", body.transform, 0.55f, out body.KneeCollider);
            body.Pelvis = Part("Pelvis", body.transform, 0.95f, out body.PelvisCollider);
            body.Head = Part("Head", body.transform, 1.65f, out body.NeckCollider);
            body.JointLegBall = Joint(body.Knee, body.LocoBall);
            body.JointLegTorso = Joint(body.Pelvis, body.Knee);
            body.JointHead = Joint(body.Head, body.Pelvis);
            body.DirectionTransform = Node("Direction", body.transform, new Vector3(0f, 1.6f, 0f));

            var camera = Node("Camera", rig, new Vector3(0f, 1.65f, 0f));
            camera.gameObject.AddComponent<Camera>();
            Node("DamageOverlay", camera, new Vector3(0f, 0f, 0.1f)).gameObject.layer = OverlayLayer;

            // The animated body: humanoid leg bones and a skinned mesh over them.
            var model = Node("Model", rig, Vector3.zero);
            var animator = model.gameObject.AddComponent<Animator>();
            animator.runtimeAnimatorController = new RuntimeAnimatorController { name = "PlayerLegs" };
            // Unity's Avatar has no public constructor and no humanBones map; a humanoid avatar
            // comes from AvatarBuilder.BuildHumanAvatar with a HumanDescription, which the bone
            // naming below stands in for.
            animator.avatar = new Avatar { name = "PlayerAvatar" };
            var hips = Node("Hips", model, new Vector3(0f, 0.95f, 0f));
            var bones = new System.Collections.Generic.List<Transform> { hips };
            foreach (var side in new[] { "Left", "Right" })
            {
                var upper = Node(side + "UpperLeg", hips, new Vector3(side == "Left" ? -0.1f : 0.1f, 0f, 0f));
                var lower = Node(side + "LowerLeg", upper, new Vector3(0f, -0.42f, 0f));
                var foot = Node(side + "Foot", lower, new Vector3(0f, -0.4f, 0f));
                bones.AddRange(new[] { upper, lower, foot, Node(side + "Toes", foot, new Vector3(0f, -0.05f, 0.12f)) });
            }
            // Each bone is named as the human bone it stands for.
            foreach (var bone in bones) animator.avatar.humanBones[System.Enum.Parse<HumanBodyBones>(bone.name)] = bone.name;
            var skin = Node("LegsMesh", model, Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>();
            skin.bones = bones.ToArray();
            skin.rootBone = hips;
            skin.sharedMesh = new Mesh { name = "Legs", bounds = new Bounds(new Vector3(0f, 0.5f, 0f), new Vector3(0.4f, 1f, 0.3f)) };
            skin.sharedMesh.AddBlendShapeFrame("Squash", 100f, null, null, null);
            skin.localBounds = skin.sharedMesh.bounds;

            // The legs' IK: foot end points and knee hints, and beside it the step targets.
            var legsIk = Node("LegsIK", rig, new Vector3(0f, 0.95f, 0f));
            foreach (var side in new[] { "R", "L" })
            {
                var leg = Node("Leg" + side, legsIk, new Vector3(side == "L" ? -0.1f : 0.1f, 0f, 0f));
                Node("Foot" + side + "Point", Node("Chain", leg, Vector3.zero), new Vector3(0f, -0.82f, 0f));
                Node("IKHint", leg, new Vector3(0f, -0.4f, 0.3f));
            }
            var targets = Node("LegTargets", rig, Vector3.zero);
            Node("RLegTarget", targets, new Vector3(0.1f, 0f, 0f));
            Node("LLegTarget", targets, new Vector3(-0.1f, 0f, 0f));
        }

        private static Transform Node(string name, Transform parent, Vector3 localPosition)
        {
            var t = new GameObject(name).transform;
            t.parent = parent;
            t.localPosition = localPosition;
            return t;
        }

        private static Rigidbody Part(string name, Transform parent, float height, out Collider collider)
        {
            var t = Node(name, parent, new Vector3(0f, height, 0f));
            var capsule = t.gameObject.AddComponent<CapsuleCollider>();
            capsule.radius = 0.12f;
            capsule.height = 0.4f;
            collider = capsule;
            return t.gameObject.AddComponent<Rigidbody>();
        }

        private static ConfigurableJoint Joint(Rigidbody on, Rigidbody to)
        {
            var joint = on.gameObject.AddComponent<ConfigurableJoint>();
            joint.connectedBody = to;
            joint.yDrive = new JointDrive { positionSpring = 5000f, positionDamper = 100f, maximumForce = float.MaxValue };
            return joint;
        }
    }
}
