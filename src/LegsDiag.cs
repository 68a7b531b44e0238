/*
 * Builds a one-off text report about a HexaBodyPlayer4 rig and writes it to disk. Run collects
 * everything into one StringBuilder: first a header, then a fixed sequence of sections. Each
 * section runs through Section, so a section that throws leaves a note and the rest still run.
 * Section bodies either read the player's members directly or walk the whole rig from its root
 * transform with GetComponentsInChildren, inactive objects included, and format values through the
 * small helpers at the bottom. When the text is complete it is saved under the mod's folder, and
 * Summary pulls the type census line back out of the same builder for the log.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using MelonLoader;
using Il2CppHexabodyVR.PlayerController;

namespace PowerSlide
{
    /// <summary>
    /// Одноразовый дамп состояния ног и рига игрока: поля и состояние тела, шарниры,
    /// тела физики, рендеры, коллайдеры и иерархия.
    ///
    /// Всё пишется в один txt в папке рядом с модом, чтобы результат можно было открыть
    /// без распаковки лога. В лог уходят путь к отчёту и строка пересчёта типов.
    /// </summary>
    public static partial class LegsDiag
    {
        /// <summary>
        /// Deepest level AppendHierarchy descends to, counting the rig root as 0. A node at depth
        /// 16 is still printed, but its children are not, so at most 17 levels appear.
        /// </summary>
        const int MaxDepth = 16;
        /// <summary>
        /// Total number of nodes AppendHierarchy prints across the whole recursion, not per branch.
        /// Once 2000 are written, every further call returns at once.
        /// </summary>
        const int MaxNodes = 2000;
        /// <summary>
        /// Per-mesh cap on listed bones. The "костей" line still reports the full bones array
        /// length, so a mesh with 500 bones shows 500 there but only indices 0 to 399 below.
        /// </summary>
        const int MaxBones = 400;

        // Узлы, которых в каждой иерархии бывает сотни (конфетти, искры, след от глаз).
        // В дамп иерархии они не выводятся.
        static readonly string[] NoiseNames = { "StabConfetti", "SplashConfetti", "ImpactParticle", "Sparks", "EyeTrail", "EyeLight" };

        /// <summary>
        /// Writes the report and then the log lines. waitSeconds is only echoed in the header. The
        /// report file is overwritten on each call, and on a failed write nothing beyond the error
        /// is logged.
        /// </summary>
        public static void Run(HexaBodyPlayer4 body, float waitSeconds)
        {
            // Preallocated for about half a million characters, because the hierarchy and renderer
            // sections can run to thousands of lines.
            var sb = new StringBuilder(512 * 1024);
            Transform root = null;

            sb.AppendLine("=== SlideMod: диагностика ног (v2) ===");
            sb.AppendLine("время: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            sb.AppendLine("сцена: " + SceneManager.GetActiveScene().name);
            sb.AppendLine("ждали после спавна тела, с: " + F(waitSeconds));
            sb.AppendLine();

            // Each Section catches its own exceptions. This outer catch is for the steps outside
            // them, such as reading body.transform.root, and it skips the remaining sections while
            // the header and footer are still written.
            try
            {
                root = body.transform.root;
                Section(sb, "корень рига", () => AppendRoot(sb, root, body));
                Section(sb, "тело игрока", () => AppendBody(sb, body));
                Section(sb, "прямые поля тела", () => AppendLegMembers(sb, body));
                Section(sb, "состояние тела", () => AppendState(sb, body));
                Section(sb, "шарниры ног", () => AppendLegJoints(sb, body));
                Section(sb, "тела физики", () => AppendBodies(sb, body));
                Section(sb, "пересчёт типов по всему ригу", () => AppendTypeCensus(sb, root));
                Section(sb, "аниматоры", () => AppendAnimators(sb, root));
                Section(sb, "скелетные меши", () => AppendSkinnedMeshes(sb, root));
                Section(sb, "рендеры", () => AppendRenderers(sb, root));
                Section(sb, "коллайдеры", () => AppendColliders(sb, root));
                Section(sb, "иерархия без частиц", () => AppendHierarchy(sb, root, 0, 0));
            }
            catch (Exception e)
            {
                // The full exception text with its stack trace goes into the report, unlike
                // Section, which writes only the type and message.
                sb.AppendLine("!! диагностика прервалась: " + e);
            }

            sb.AppendLine();
            sb.AppendLine("=== конец ===");

            try
            {
                // The folder comes from the location of the assembly that holds SlideMod. If that
                // location is empty, no report is written and the method returns before logging
                // the summary.
                string modDir = Path.GetDirectoryName(typeof(SlideMod).Assembly.Location);
                if (string.IsNullOrEmpty(modDir))
                {
                    MelonLogger.Warning("[SlideMod] LegsDiag: не нашёл папку мода, отчёт не записан");
                    return;
                }
                // The resulting file is <mod folder>/SlideMod/legs-diag.txt. CreateDirectory is
                // needed on the first run, when the SlideMod subfolder does not exist yet.
                string path = Path.Combine(modDir, "SlideMod", "legs-diag.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // UTF8Encoding(false) writes UTF-8 without a byte order mark, and the Cyrillic
                // labels still survive.
                File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
                MelonLogger.Msg("[SlideMod] LegsDiag: отчёт записан в {0}", path);
                // Summary re-reads the finished text, so the log gets the same census line that
                // was written to the file. If the census section failed, there is none to log.
                foreach (string line in Summary(sb))
                    MelonLogger.Msg("[SlideMod] LegsDiag: {0}", line);
            }
            catch (Exception e)
            {
                MelonLogger.Error("[SlideMod] LegsDiag: запись отчёта не удалась: " + e);
            }
        }

        /// <summary>
        /// Writes a "== title ==" header and then runs body. On an exception it records only the
        /// exception type and message, and it always ends with a blank line, so sections stay
        /// separated even when one fails partway through.
        /// </summary>
        static void Section(StringBuilder sb, string title, Action body)
        {
            sb.AppendLine("== " + title + " ==");
            try { body(); }
            catch (Exception e) { sb.AppendLine("!! секция не удалась: " + e.GetType().Name + ": " + e.Message); }
            sb.AppendLine();
        }

        // ---------------------------------------------------------------- секции

        static void AppendRoot(StringBuilder sb, Transform root, HexaBodyPlayer4 body)
        {
            // A null root prints "?" for the child count. HopCount and PathOf also accept null,
            // and the return below then skips the child list.
            sb.AppendLine("корень: " + PathOf(root) + "  (" + (root != null ? root.childCount.ToString(CultureInfo.InvariantCulture) : "?") + " детей)");
            sb.AppendLine("тело игрока: " + PathOf(body.transform));
            sb.AppendLine("у тела вверх до корня: " + HopCount(body.transform, root) + " уровней");
            if (root == null) return;

            sb.AppendLine("дети корня:");
            for (int i = 0; i < root.childCount; i++)
            {
                var c = root.GetChild(i);
                // Descendant counts come from CountDescendants, which does not filter NoiseNames.
                // These numbers can therefore be far larger than what the hierarchy section prints
                // for the same child.
                sb.AppendLine("  - " + c.name + "  active=" + c.gameObject.activeSelf
                    + "  потомков=" + CountDescendants(c)
                    + "  компонентов=" + c.GetComponents<Component>().Length);
            }
        }

        static void AppendBody(StringBuilder sb, HexaBodyPlayer4 body)
        {
            sb.AppendLine("положение: " + V3(body.transform.position));
            sb.AppendLine("поворот: " + Q(body.transform.rotation));
            sb.AppendLine("масштаб: " + V3(body.transform.lossyScale));
            // A missing LocoBall prints the zero vector, which looks the same as a ball at rest.
            sb.AppendLine("скорость мяча: " + V3(body.LocoBall != null ? body.LocoBall.velocity : Vector3.zero));
        }

        /// <summary>
        /// Every value goes through T, and from there through Fmt, so transforms and colliders
        /// alike print as their name followed by their full path in braces, or as null.
        /// </summary>
        static void AppendLegMembers(StringBuilder sb, HexaBodyPlayer4 body)
        {
            sb.AppendLine("-- трансформы --");
            T(sb, "Legs", body.Legs);
            T(sb, "Chest", body.Chest);
            T(sb, "ChestAnchor", body.ChestAnchor);
            T(sb, "ChestCapsule", body.ChestCapsule);
            T(sb, "LeftShoulder", body.LeftShoulder);
            T(sb, "RightShoulder", body.RightShoulder);
            T(sb, "Neck", body.Neck);
            T(sb, "NeckPivot", body.NeckPivot);
            T(sb, "Bumper", body.Bumper);
            T(sb, "KneeCapsule", body.KneeCapsule);
            T(sb, "PelvisCapsule", body.PelvisCapsule);
            T(sb, "LocoSphere", body.LocoSphere);
            T(sb, "FenderSphere", body.FenderSphere);
            T(sb, "DirectionTransform", body.DirectionTransform);
            T(sb, "LeftController", body.LeftController);
            T(sb, "RightController", body.RightController);

            sb.AppendLine("-- коллайдеры --");
            T(sb, "KneeCollider", body.KneeCollider);
            T(sb, "PelvisCollider", body.PelvisCollider);
            T(sb, "LocoCollider", body.LocoCollider);
            T(sb, "FenderCollider", body.FenderCollider);
            T(sb, "ChestCollider", body.ChestCollider);
            T(sb, "NeckCollider", body.NeckCollider);
        }

        /// <summary>
        /// Booleans and floats are padded to the same column as the member dump above, so the two
        /// sections line up when read side by side.
        /// </summary>
        static void AppendState(StringBuilder sb, HexaBodyPlayer4 body)
        {
            B(sb, "IsGrounded", body.IsGrounded);
            B(sb, "IsStanding", body.IsStanding);
            B(sb, "IsJumpCycle", body.IsJumpCycle);
            B(sb, "IsJumping", body.IsJumping);
            B(sb, "WasGrounded", body.WasGrounded);
            B(sb, "Sprinting", body.Sprinting);

            Fv(sb, "CrouchAmount", body.CrouchAmount);
            Fv(sb, "ActualCrouchAmount", body.ActualCrouchAmount);
            Fv(sb, "CrouchTarget", body.CrouchTarget);
            Fv(sb, "CrouchSpeed", body.CrouchSpeed);
            Fv(sb, "ActualWaistHeight", body.ActualWaistHeight);
            Fv(sb, "WaistToBallHeight", body.WaistToBallHeight);
            Fv(sb, "FloorOffsetAdjustment", body.FloorOffsetAdjustment);
            Fv(sb, "WalkSpeed", body.WalkSpeed);
            Fv(sb, "RunSpeed", body.RunSpeed);
            Fv(sb, "MaxCrouch", body.MaxCrouch);
            Fv(sb, "RetractLevel", body.RetractLevel);
            Fv(sb, "JumpCrouchAmount", body.JumpCrouchAmount);
            Fv(sb, "JumpTimeout", body.JumpTimeout);
            Fv(sb, "StompSpeed", body.StompSpeed);
            Fv(sb, "BodyWeight", body.BodyWeight);
            Fv(sb, "LowerMass", body.LowerMass);
            Fv(sb, "CombinedMass", body.CombinedMass);
            Fv(sb, "UpperMass", body.UpperMass);

            sb.AppendLine("Forward = " + V3(body.Forward));
            sb.AppendLine("Right   = " + V3(body.Right));
        }

        static void AppendLegJoints(StringBuilder sb, HexaBodyPlayer4 body)
        {
            Joint(sb, "JointLegTorso", body.JointLegTorso);
            Joint(sb, "JointLegBall", body.JointLegBall);
            Joint(sb, "JointHead", body.JointHead);
        }

        /// <summary>
        /// A null joint gives a single "null" line. Otherwise the joint's settings, anchors, axes
        /// and four drives are printed, each drive on its own line.
        /// </summary>
        static void Joint(StringBuilder sb, string name, ConfigurableJoint j)
        {
            sb.AppendLine(name + ": " + (j == null ? "null" : PathOf(j.transform)));
            if (j == null) return;
            sb.AppendLine("  connectedBody=" + (j.connectedBody == null ? "null" : j.connectedBody.name)
                + "  autoConfigureConnectedAnchor=" + j.autoConfigureConnectedAnchor
                + "  configuredInWorldSpace=" + j.configuredInWorldSpace
                + "  enablePreprocessing=" + j.enablePreprocessing
                + "  projectionMode=" + j.projectionMode
                + "  swapBodies=" + j.swapBodies);
            sb.AppendLine("  anchor=" + V3(j.anchor) + "  connectedAnchor=" + V3(j.connectedAnchor));
            sb.AppendLine("  axis=" + V3(j.axis) + "  secondaryAxis=" + V3(j.secondaryAxis));
            Drive(sb, "  xDrive", j.xDrive);
            Drive(sb, "  yDrive", j.yDrive);
            Drive(sb, "  zDrive", j.zDrive);
            Drive(sb, "  slerpDrive", j.slerpDrive);
        }

        /// <summary>
        /// Only the spring, damper and force limit of a JointDrive are printed.
        /// </summary>
        static void Drive(StringBuilder sb, string label, JointDrive d)
        {
            sb.AppendLine(label + ": positionSpring=" + F(d.positionSpring)
                + "  positionDamper=" + F(d.positionDamper)
                + "  maximumForce=" + F(d.maximumForce));
        }

        static void AppendBodies(StringBuilder sb, HexaBodyPlayer4 body)
        {
            Body(sb, "LocoBall", body.LocoBall);
            Body(sb, "Pelvis", body.Pelvis);
            Body(sb, "Knee", body.Knee);
            Body(sb, "Head", body.Head);
            Body(sb, "LeftHandRigidBody", body.LeftHandRigidBody);
            Body(sb, "RightHandRigidBody", body.RightHandRigidBody);
        }

        /// <summary>
        /// A null body gives a single "null" line. Otherwise the physics settings go on one line
        /// and position, world center of mass and velocity on a second.
        /// </summary>
        static void Body(StringBuilder sb, string name, Rigidbody rb)
        {
            sb.AppendLine(name + ": " + (rb == null ? "null" : PathOf(rb.transform)));
            if (rb == null) return;
            sb.AppendLine("  mass=" + F(rb.mass) + "  isKinematic=" + rb.isKinematic
                + "  useGravity=" + rb.useGravity + "  drag=" + F(rb.drag)
                + "  angularDrag=" + F(rb.angularDrag) + "  constraints=" + rb.constraints
                + "  collisionDetection=" + rb.collisionDetectionMode);
            sb.AppendLine("  position=" + V3(rb.position) + "  worldCenterOfMass=" + V3(rb.worldCenterOfMass)
                + "  velocity=" + V3(rb.velocity));
        }

        /// <summary>
        /// Counts components of ten types anywhere under root, inactive objects included. Renderer
        /// counts every renderer subtype, so the SkinnedMesh, Mesh, Line and Trail figures in
        /// parentheses are parts of it and need not add up to it.
        /// </summary>
        static void AppendTypeCensus(StringBuilder sb, Transform root)
        {
            if (root == null) { sb.AppendLine("корень null"); return; }

            var animators = Safe<Animator>(root.GetComponentsInChildren<Animator>(true), "Animator");
            var renderers = Safe<Renderer>(root.GetComponentsInChildren<Renderer>(true), "Renderer");
            var skinned = Safe<SkinnedMeshRenderer>(root.GetComponentsInChildren<SkinnedMeshRenderer>(true), "SkinnedMeshRenderer");
            var meshes = Safe<MeshRenderer>(root.GetComponentsInChildren<MeshRenderer>(true), "MeshRenderer");
            var lines = Safe<LineRenderer>(root.GetComponentsInChildren<LineRenderer>(true), "LineRenderer");
            var trails = Safe<TrailRenderer>(root.GetComponentsInChildren<TrailRenderer>(true), "TrailRenderer");
            var joints = Safe<ConfigurableJoint>(root.GetComponentsInChildren<ConfigurableJoint>(true), "ConfigurableJoint");
            var chars = Safe<CharacterJoint>(root.GetComponentsInChildren<CharacterJoint>(true), "CharacterJoint");
            var bodies = Safe<Rigidbody>(root.GetComponentsInChildren<Rigidbody>(true), "Rigidbody");
            var cols = Safe<Collider>(root.GetComponentsInChildren<Collider>(true), "Collider");

            // Summary finds this line by its start "Animator=" and by "Rigidbody=" inside it.
            // Changing either label drops the census from the log.
            sb.AppendLine("Animator=" + animators.Length + "  Renderer=" + renderers.Length
                + "  (SkinnedMesh=" + skinned.Length + ", Mesh=" + meshes.Length + ", Line=" + lines.Length + ", Trail=" + trails.Length + ")"
                + "  ConfigurableJoint=" + joints.Length + "  CharacterJoint=" + chars.Length
                + "  Rigidbody=" + bodies.Length + "  Collider=" + cols.Length);

            sb.AppendLine("-- все ConfigurableJoint в риге --");
            for (int i = 0; i < joints.Length; i++)
            {
                var j = joints[i];
                if (j == null) continue;
                // A joint with no connected body is anchored to the world, so "world" is printed
                // in place of a body name. Only the Y drive is shown for each joint here.
                sb.AppendLine("  " + PathOf(j.transform) + "  -> " + (j.connectedBody == null ? "world" : j.connectedBody.name)
                    + "  active=" + j.gameObject.activeInHierarchy
                    + "  ySpring=" + F(j.yDrive.positionSpring) + "  yDamper=" + F(j.yDrive.positionDamper)
                    + "  yMaxForce=" + F(j.yDrive.maximumForce));
            }
        }

        static void AppendAnimators(StringBuilder sb, Transform root)
        {
            // With a null root an empty array is used, so only the count line "0" is written. Each
            // animator found is then passed to AppendAnimator in turn.
            var animators = root == null ? new Animator[0] : Safe<Animator>(root.GetComponentsInChildren<Animator>(true), "Animator");
            sb.AppendLine("найдено Animator: " + animators.Length);
            for (int i = 0; i < animators.Length; i++)
                AppendAnimator(sb, animators[i]);
        }

        static void AppendSkinnedMeshes(StringBuilder sb, Transform root)
        {
            var skinned = root == null ? new SkinnedMeshRenderer[0] : Safe<SkinnedMeshRenderer>(root.GetComponentsInChildren<SkinnedMeshRenderer>(true), "SkinnedMeshRenderer");
            sb.AppendLine("найдено SkinnedMeshRenderer: " + skinned.Length);
            for (int i = 0; i < skinned.Length; i++)
            {
                var r = skinned[i];
                if (r == null) continue;
                sb.AppendLine("SkinnedMeshRenderer: " + PathOf(r.transform) + "  enabled=" + r.enabled
                    + "  active=" + r.gameObject.activeInHierarchy + "  bounds=" + V3(r.bounds.size));
                sb.AppendLine("  rootBone: " + (r.rootBone != null ? PathOf(r.rootBone) : "null"));

                var bones = r.bones;
                sb.AppendLine("  костей: " + bones.Length);
                // Null bone slots are skipped, but each printed index still matches its position
                // in the bones array.
                for (int b = 0; b < bones.Length && b < MaxBones; b++)
                {
                    var bt = bones[b];
                    if (bt == null) continue;
                    sb.AppendLine("    кость[" + b + "]: " + PathOf(bt) + "  localRot=" + Q(bt.localRotation));
                }

                var mesh = r.sharedMesh;
                if (mesh != null)
                {
                    // Blend shape names come from the shared mesh, while the weights are read from
                    // this renderer. The printed weights are therefore this instance's current
                    // values.
                    sb.AppendLine("  blendShapes: " + mesh.blendShapeCount);
                    for (int s = 0; s < mesh.blendShapeCount; s++)
                        sb.AppendLine("    shape: " + mesh.GetBlendShapeName(s) + "  вес=" + F(r.GetBlendShapeWeight(s)));
                }
            }
        }

        static void AppendRenderers(StringBuilder sb, Transform root)
        {
            var renderers = root == null ? new Renderer[0] : Safe<Renderer>(root.GetComponentsInChildren<Renderer>(true), "Renderer");
            sb.AppendLine("найдено Renderer (все наследники, включая меши): " + renderers.Length);
            for (int i = 0; i < renderers.Length; i++)
            {
                var r = renderers[i];
                if (r == null) continue;
                sb.AppendLine(RendererKind(r) + ": " + PathOf(r.transform)
                    + "  enabled=" + r.enabled + "  active=" + r.gameObject.activeInHierarchy
                    + "  bounds=" + V3(r.bounds.size));
                var mats = r.sharedMaterials;
                // At most the first four shared materials are listed for each renderer, which
                // keeps multi-material meshes from swamping the section.
                for (int m = 0; m < mats.Length && m < 4; m++)
                    sb.AppendLine("    материал[" + m + "]: " + (mats[m] == null ? "null" : mats[m].name));
            }
        }

        static void AppendColliders(StringBuilder sb, Transform root)
        {
            var cols = root == null ? new Collider[0] : Safe<Collider>(root.GetComponentsInChildren<Collider>(true), "Collider");
            sb.AppendLine("найдено Collider: " + cols.Length);
            for (int i = 0; i < cols.Length; i++)
            {
                var c = cols[i];
                if (c == null) continue;
                sb.AppendLine(ColliderKind(c) + ": " + PathOf(c.transform)
                    + "  enabled=" + c.enabled + "  isTrigger=" + c.isTrigger
                    + "  active=" + c.gameObject.activeInHierarchy
                    + "  bounds=" + V3(c.bounds.size) + "  " + ColliderParams(c));
            }
        }

        /// <summary>
        /// TryCast returns null when the collider is not of the requested type, so the checks fall
        /// through sphere, capsule and box in turn. A MeshCollider or any other type gets an empty
        /// string.
        /// </summary>
        static string ColliderParams(Collider c)
        {
            var s = c.TryCast<SphereCollider>();
            if (s != null) return "radius=" + F(s.radius) + " center=" + V3(s.center);
            var cap = c.TryCast<CapsuleCollider>();
            if (cap != null) return "radius=" + F(cap.radius) + " height=" + F(cap.height)
                + " direction=" + cap.direction + " center=" + V3(cap.center);
            var box = c.TryCast<BoxCollider>();
            if (box != null) return "size=" + V3(box.size) + " center=" + V3(box.center);
            return "";
        }

        /// <summary>
        /// Checks the same way as ColliderParams, and also recognises MeshCollider. Any other type
        /// is printed as plain "Collider".
        /// </summary>
        static string ColliderKind(Collider c)
        {
            if (c.TryCast<SphereCollider>() != null) return "SphereCollider";
            if (c.TryCast<CapsuleCollider>() != null) return "CapsuleCollider";
            if (c.TryCast<BoxCollider>() != null) return "BoxCollider";
            if (c.TryCast<MeshCollider>() != null) return "MeshCollider";
            return "Collider";
        }

        /// <summary>
        /// Returns the first matching subtype name. A renderer matching none of the six is labelled
        /// plain "Renderer".
        /// </summary>
        static string RendererKind(Renderer r)
        {
            if (r.TryCast<SkinnedMeshRenderer>() != null) return "SkinnedMeshRenderer";
            if (r.TryCast<ParticleSystemRenderer>() != null) return "ParticleSystemRenderer";
            if (r.TryCast<LineRenderer>() != null) return "LineRenderer";
            if (r.TryCast<TrailRenderer>() != null) return "TrailRenderer";
            if (r.TryCast<MeshRenderer>() != null) return "MeshRenderer";
            if (r.TryCast<SpriteRenderer>() != null) return "SpriteRenderer";
            return "Renderer";
        }

        /// <summary>
        /// A depth-first dump in which each call returns the updated node count and passes it to
        /// the next sibling. This is how MaxNodes limits the whole tree and not each branch. Each
        /// printed node shows its full path, active flags, local transform, world position and the
        /// component type names.
        /// </summary>
        static int AppendHierarchy(StringBuilder sb, Transform t, int depth, int nodes)
        {
            if (t == null || nodes >= MaxNodes) return nodes;
            nodes++;

            string indent = new string(' ', depth * 2);
            sb.Append(indent);
            sb.Append("узел ").Append(PathOf(t));
            sb.Append("  self=").Append(t.gameObject.activeSelf);
            sb.Append("  inHierarchy=").Append(t.gameObject.activeInHierarchy);
            sb.Append("  pos=").Append(V3(t.localPosition));
            sb.Append("  rot=").Append(Q(t.localRotation));
            sb.Append("  scale=").Append(V3(t.localScale));
            sb.Append("  world=").Append(V3(t.position));

            var comps = t.GetComponents<Component>();
            sb.Append("  [");
            for (int i = 0; i < comps.Length; i++)
            {
                if (i > 0) sb.Append(", ");
                // GetIl2CppType reads the runtime type name of the component. A null slot in the
                // component array prints "null".
                sb.Append(comps[i] == null ? "null" : comps[i].GetIl2CppType().Name);
            }
            sb.AppendLine("]");

            // The depth check comes after the node is printed, so the node itself appears and only
            // its children are cut off.
            if (depth >= MaxDepth) return nodes;
            for (int i = 0; i < t.childCount; i++)
            {
                var c = t.GetChild(i);
                // A noise child is skipped together with its whole subtree, and it does not count
                // toward MaxNodes.
                if (IsNoise(c.name)) continue;
                nodes = AppendHierarchy(sb, c, depth + 1, nodes);
            }
            return nodes;
        }

        /// <summary>
        /// Exact, case-sensitive match against NoiseNames, so "Sparks" is skipped but
        /// "Sparks(Clone)" is not.
        /// </summary>
        static bool IsNoise(string name)
        {
            for (int i = 0; i < NoiseNames.Length; i++)
                if (name == NoiseNames[i]) return true;
            return false;
        }

        /// <summary>
        /// Counts every level below t, not t itself. For example, a child with two children that
        /// each have one child of their own gives 1 + (1+1) + (1+1) = 5.
        /// </summary>
        static int CountDescendants(Transform t)
        {
            if (t == null) return 0;
            int n = 0;
            for (int i = 0; i < t.childCount; i++) n += 1 + CountDescendants(t.GetChild(i));
            return n;
        }

        // На сколько уровней вверх от <paramref name="from"/> до <paramref name="to"/>:
        // 0 если это один и тот же трансформ.
        static int HopCount(Transform from, Transform to)
        {
            // Counts steps until to or the top of the scene is reached. A body two levels under
            // the root gives 2. If to is not an ancestor, the result is the length of the whole
            // parent chain.
            int n = 0;
            for (var t = from; t != null && t != to; t = t.parent) n++;
            return n;
        }

        // ----------------------------------------------------------- мелочи вывода

        static void T(StringBuilder sb, string name, object v)
        {
            // Names are padded to 22 characters so values line up. Longer names are not cut and
            // only push their value to the right.
            sb.AppendLine("  " + name.PadRight(22) + " = " + Fmt(v));
        }

        static void B(StringBuilder sb, string name, bool v)
        {
            sb.AppendLine("  " + name.PadRight(22) + " = " + v);
        }

        static void Fv(StringBuilder sb, string name, float v)
        {
            sb.AppendLine("  " + name.PadRight(22) + " = " + F(v));
        }

        static string PathOf(Transform t)
        {
            // Walks parents up to the top of the scene and joins the names from the top down with
            // '/'. For example, a Legs under Body under Rig gives "Rig/Body/Legs".
            if (t == null) return "null";
            var parts = new List<string>();
            for (var x = t; x != null; x = x.parent) parts.Add(x.name);
            parts.Reverse();
            return string.Join("/", parts.ToArray());
        }

        /// <summary>
        /// Invariant culture with four decimals, so 1.5f prints as "1.5000" with a dot whatever the
        /// system locale.
        /// </summary>
        static string F(float v) { return v.ToString("F4", CultureInfo.InvariantCulture); }

        static string V3(Vector3 v) { return "(" + F(v.x) + ", " + F(v.y) + ", " + F(v.z) + ")"; }

        /// <summary>
        /// Components are printed in x, y, z, w order. The identity rotation therefore prints as
        /// "(0.0000, 0.0000, 0.0000, 1.0000)".
        /// </summary>
        static string Q(Quaternion q) { return "(" + F(q.x) + ", " + F(q.y) + ", " + F(q.z) + ", " + F(q.w) + ")"; }

        static string Fmt(object v)
        {
            if (v == null) return "null";
            var s = v as string; if (s != null) return "\"" + s + "\"";
            // The cast to object tests the reference itself and not Unity's overloaded equality.
            // Transform is checked before Component because a Transform is also a Component.
            var t = v as Transform; if ((object)t != null) return t.name + " {" + PathOf(t) + "}";
            // Here c == null uses Unity's equality, so a component whose native object is gone
            // prints "null(Unity)" instead of throwing on c.name.
            var c = v as Component; if ((object)c != null) return c == null ? "null(Unity)" : c.name + " {" + PathOf(c.transform) + "}";
            if (v is Vector3) return V3((Vector3)v);
            if (v is Quaternion) return Q((Quaternion)v);
            if (v is bool) return ((bool)v) ? "true" : "false";
            if (v is float) return F((float)v);
            return v.ToString();
        }

        /// <summary>
        /// Passes a non-null array through unchanged. A null array is turned into an empty one,
        /// with a warning in the log, so callers can loop over the result without checking it.
        /// </summary>
        static T[] Safe<T>(T[] a, string what)
        {
            if (a != null) return a;
            MelonLogger.Warning("[SlideMod] LegsDiag: не удалось собрать " + what);
            return new T[0];
        }

        static Transform SafeTransform(Func<Transform> f)
        {
            try { return f(); }
            catch (Exception e)
            {
                MelonLogger.Warning("[SlideMod] LegsDiag: не удалось получить трансформ: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Splits the report on '\n' and trims each line, which also removes the '\r' that
        /// AppendLine can leave. It returns only the census lines written by AppendTypeCensus.
        /// </summary>
        static string[] Summary(StringBuilder sb)
        {
            var all = sb.ToString().Split('\n');
            var outLines = new List<string>();
            for (int i = 0; i < all.Length; i++)
            {
                string l = all[i].Trim();
                if (l.StartsWith("Animator=") && l.Contains("Rigidbody="))
                    outLines.Add(l);
            }
            return outLines.ToArray();
        }
    }
}
