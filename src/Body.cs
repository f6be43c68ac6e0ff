using System;
using System.Collections.Generic;
using UnityEngine;

namespace OnFoot
{
    /// <summary>
    /// The walker's own kerbal, copied from one of the crew on the space centre's
    /// ground: his model, his skin and his walk, with every other part of him taken
    /// off the copy.
    ///
    /// He is shown while the walker has a body to show, and hidden while he is on a
    /// ladder.
    ///
    /// He is a child of the walker. He is turned and scaled by where he is going and
    /// how high his eyes are to be, and after his animation he is moved so that his
    /// head stays over where the walker is, and the head itself is shrunk out of sight.
    /// </summary>
    internal sealed class Body
    {
        private const string Walking = "wkC_forward01";
        private const string Running = "wkC_run01";
        private const string Standing = "idle";
        private const float MostTurn = 70f;

        private readonly GameObject copy;
        private readonly Transform head;
        private readonly Animation moves;
        private readonly AnimationState walking;
        private readonly AnimationState running;
        private readonly AnimationState standing;

        /// <summary>How high his eyes are above his root, at his own size.</summary>
        private readonly float eyeAt;
        /// <summary>His eyes, as x sideways and y forward, in his own space.</summary>
        private readonly Vector2 eyeAhead;
        /// <summary>The joint the head turns on, in his own space.</summary>
        private readonly Vector3 headAt;
        /// <summary>How far he has come round, from his heading.</summary>
        private float turned;
        /// <summary>What he is, in words, for the log.</summary>
        public readonly string About;
        private bool pendingHead;
        private Vector3 upNow = Vector3.up;
        private float scaleNow = 1f;

        private Body(GameObject copy, Transform head, Animation moves,
                     float eyeAt, Vector2 eyeAhead, Vector3 headAt, string about)
        {
            this.copy = copy;
            this.head = head;
            this.moves = moves;
            this.eyeAt = eyeAt;
            this.eyeAhead = eyeAhead;
            this.headAt = headAt;
            About = about;
            walking = moves[Walking];
            running = moves[Running];
            standing = moves[Standing];
            foreach (AnimationState state in new AnimationState[]
                     { walking, running, standing })
            {
                if (state == null) continue;
                state.wrapMode = WrapMode.Loop;
                state.layer = 0;
                state.enabled = true;
                state.weight = 0f;
            }
            // Both walks have their time put in by hand, from his stride, and not by
            // playing their own time forward.
            if (walking != null) walking.speed = 0f;
            if (running != null) running.speed = 0f;
            if (standing != null) { standing.speed = 1f; standing.weight = 1f; }
        }

        /// <summary>
        /// A body, copied from one of the crew on the walker's own ground. Null and
        /// why, when there is no such kerbal in the scene, or his body could not be
        /// taken apart.
        /// </summary>
        public static Body Make(Transform walker)
        {
            // Why is emptied first, so that a body made now leaves nothing of an earlier failure
            // behind.
            Why = "";
            SpaceCenterCrew pattern = Pick();
            if (pattern == null)
            {
                Why = "no ground crew here to take a body from";
                return null;
            }
            // The copy is made inside a parent that is switched off, so that nothing of
            // it switches on before it has been taken apart and put on the walker.
            GameObject holder = new GameObject("On Foot: body (being made)");
            holder.SetActive(false);
            GameObject copy = null;
            try
            {
                // The copy keeps its own transforms under the switched-off holder, so none of its
                // behaviours wake while the parts are being stripped.
                copy = UnityEngine.Object.Instantiate(pattern.gameObject, holder.transform, false);
                copy.name = "On Foot: the walker's body";
                // Whatever is not his body or his walk is taken off: his behaviours first,
                // then all but his rigidbody, then whatever is left of the rest.
                for (int pass = 0; pass < 3; pass++)
                {
                    foreach (Component part in copy.GetComponentsInChildren<Component>(true))
                    {
                        // Transforms, renderers, mesh filters and the animation are never taken
                        // off: they are all the body needs to be drawn and to walk.
                        if (part == null || part is Transform || part is Renderer
                            || part is MeshFilter || part is Animation)
                            continue;
                        if ((pass == 0 && part is MonoBehaviour)
                            || (pass == 1 && !(part is Rigidbody))
                            || pass == 2)
                            UnityEngine.Object.DestroyImmediate(part);
                    }
                }
                Animation moves = copy.GetComponent<Animation>();
                if (moves == null || moves[Walking] == null)
                {
                    Why = "the crew's model has no walk of its own";
                    // Destroying the holder also takes the copy with it, since the copy is still
                    // its child here.
                    UnityEngine.Object.Destroy(holder);
                    return null;
                }
                Transform head = Find(copy.transform, "bn_headPivot_a01");
                // The eyes, for the height he is at, found by their names among his bones,
                // or his head's second pivot where there are none.
                Transform eyeL = Find(copy.transform, "jntDrv_l_eye01") ?? Find(copy.transform, "bn_headPivot_b01");
                Transform eyeR = Find(copy.transform, "jntDrv_r_eye01") ?? eyeL;
                if (head == null || eyeL == null)
                {
                    Why = "the crew's model has no head where a kerbal's is";
                    UnityEngine.Object.Destroy(holder);
                    return null;
                }
                // His hands, and everything hung from his head, are not drawn.
                int covered = 0;
                foreach (SkinnedMeshRenderer cloth in copy.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    Transform root = cloth.rootBone;
                    // A skinned mesh bound to one bone or none, whose root bone has "wrist" in its
                    // name, is taken for a hand.
                    bool isHands = root != null && cloth.bones != null && cloth.bones.Length <= 1 && root.name.Contains("wrist");
                    bool underHead = root != null && root.IsChildOf(head);
                    if (!isHands && !underHead) continue;
                    cloth.enabled = false;
                    covered++;
                }
                // Every piece of him takes shadows and draws its own motion.
                foreach (Renderer drawn in copy.GetComponentsInChildren<Renderer>(true))
                {
                    drawn.receiveShadows = true;
                    drawn.motionVectorGenerationMode = MotionVectorGenerationMode.Object;
                }
                // He is put under the walker, at its own origin, and his idle is sampled
                // there to measure where his eyes and head are.
                copy.transform.SetParent(walker, false);
                copy.transform.localPosition = Vector3.zero;
                copy.transform.localRotation = Quaternion.identity;
                copy.transform.localScale = Vector3.one;
                // The holder is empty now that the copy has been moved to the walker, so it can go
                // before the copy is switched on.
                UnityEngine.Object.Destroy(holder);
                copy.SetActive(true);
                moves.Play(Standing);
                // Sampling puts the bones in the idle pose at once, so the eyes and head are
                // measured where they stand, not where the prefab left them.
                moves.Sample();
                Vector3 eyes = 0.5f * (copy.transform.InverseTransformPoint(eyeL.position)
                                     + copy.transform.InverseTransformPoint(eyeR.position));
                // The eye height is kept at 0.2 m or more, because Pose divides by it; with eyes
                // at 0.6 m and 1.2 m asked for, he is scaled by 2.
                float eyeAt = Math.Max(0.2f, eyes.y);
                // Only the sideways and forward offsets are kept, since Pose puts them back under
                // the feet; the height is handled by the scale.
                Vector2 eyeAhead = new Vector2(eyes.x, eyes.z);
                Vector3 headAt = copy.transform.InverseTransformPoint(head.position);
                List<string> seen = new List<string>();
                foreach (Renderer drawn in copy.GetComponentsInChildren<Renderer>(true))
                    if (drawn.enabled) seen.Add(drawn.name);
                string about = "a body copied from " + pattern.name + " (eyes " + eyeAt.ToString("F2")
                             + " m up at its own size, " + covered + " pieces not drawn; drawn: "
                             + string.Join(", ", seen.ToArray()) + ")";
                Keystone.Kit.Log(Foot.Name, about);
                return new Body(copy, head, moves, eyeAt, eyeAhead, headAt, about);
            }
            catch (Exception e)
            {
                Why = "the body could not be made: " + e.Message;
                Keystone.Kit.Log(Foot.Name, Why);
                // The copy may already be under the walker, out of the holder, so it is destroyed
                // on its own as well.
                if (copy != null) UnityEngine.Object.Destroy(copy);
                UnityEngine.Object.Destroy(holder);
                return null;
            }
        }

        /// <summary>
        /// One of the crew on the ground who has a walk, for his body, preferring one
        /// who is not a Scientist.
        /// </summary>
        private static SpaceCenterCrew Pick()
        {
            SpaceCenterCrew chosen = null;
            // Rank 2 is a kerbal whose name or parent's name does not mention a Scientist, rank 1
            // is one whose does; the first one found at the best rank is kept.
            int rank = -1;
            foreach (SpaceCenterCrew kerbal in UnityEngine.Object.FindObjectsOfType<SpaceCenterCrew>())
            {
                if (kerbal == null) continue;
                Animation moves = kerbal.GetComponent<Animation>();
                if (moves == null || moves[Walking] == null) continue;
                string where = kerbal.transform.parent != null ? kerbal.transform.parent.name + "/" + kerbal.name : kerbal.name;
                int hisRank = where.IndexOf("Scientist", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 2;
                // A later kerbal replaces the chosen one only when his rank is strictly higher, so
                // ties keep the earliest.
                if (hisRank <= rank) continue;
                chosen = kerbal;
                rank = hisRank;
            }
            return chosen;
        }

        /// <summary>
        /// The bone with this name, or nothing.
        /// </summary>
        private static Transform Find(Transform t, string name)
        {
            // The search is depth first and returns the first bone with a matching name, looking
            // at this transform before its children.
            if (t.name == name) return t;
            foreach (Transform child in t)
            {
                Transform found = Find(child, name);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Where he is put down, how he is turned and sized, and how much he walks,
        /// runs and stands.
        /// </summary>
        /// <param name="feet">Where his feet are.</param>
        /// <param name="up">The way that is up at his place.</param>
        /// <param name="heading">How far round, about that, the walker is facing.</param>
        /// <param name="going">Which way he is going, in this frame.</param>
        /// <param name="stride">How far his legs have gone round, in radians: one stride is a full turn of them.</param>
        /// <param name="walkingNow">How much he is walking, from nothing to one.</param>
        /// <param name="runningNow">How much of that walking is running, from nothing to one.</param>
        /// <param name="grounded">Whether he is on the ground.</param>
        /// <param name="climbing">Whether he is on a ladder, where he is hidden.</param>
        /// <param name="eyes">How high his eyes are to be.</param>
        /// <param name="dt">The time since the last pose.</param>
        public void Pose(Vector3 feet, Vector3 up, float heading,
                         Vector3 going, float stride, float walkingNow, float runningNow, bool grounded, bool climbing, float eyes, float dt)
        {
            if (copy == null) return;
            // When the body option has never been set, he is shown.
            bool wanted = !climbing && (Foot.body == null || Foot.body.Value);
            if (copy.activeSelf != wanted) copy.SetActive(wanted);
            if (!wanted) return;

            Quaternion facing = Quaternion.AngleAxis(heading, up);
            Vector3 ahead = facing * Vector3.forward;
            // How far round from his heading he is going, held to MostTurn either way,
            // and eased towards at a fixed pace.
            float would = 0f;
            bool backwards = false;
            // Under 0.15 in length the way he goes counts as nothing, and he eases back to his
            // heading.
            if (going.magnitude > 0.15f)
            {
                float round = Vector3.SignedAngle(ahead, going, up);
                // Going near backwards, he turns the other way and walks backwards.
                if (Math.Abs(round) > 110f)
                {
                    backwards = true;
                    // A 150° turn becomes -30°: he faces away from the way he goes and walks
                    // backwards along it.
                    round = Mathf.DeltaAngle(180f, round);
                }
                would = Mathf.Clamp(round, -MostTurn, MostTurn);
            }
            // This eases by a fraction of 1 - e^(-8·dt) each frame: about 12.5% of the gap at 60
            // frames a second, whatever the frame rate.
            turned = Mathf.LerpAngle(turned, would, 1f - Mathf.Exp(-8f * dt));
            // He is brought to the size that puts his eyes at the height asked for.
            float k = Mathf.Clamp(eyes / eyeAt, 0.5f, 4.0f);
            scaleNow = k;
            upNow = up;
            Transform tr = copy.transform;
            tr.localScale = Vector3.one * k;
            // The turn is put on top of the heading about the same up, so he leans into the way he
            // goes while the walker keeps its heading.
            tr.rotation = Quaternion.AngleAxis(turned, up) * facing;
            // His eyes over the feet.
            tr.position = feet - tr.rotation * new Vector3(eyeAhead.x * k, 0f, eyeAhead.y * k);
            // The head is put right in Late, once the animation has moved it this frame.
            pendingHead = true;

            // The walks are played at the point of his stride, and weighed by how much
            // he walks, runs and stands.
            float phase = stride / (2 * Mathf.PI);
            // Only the fraction of the turn is kept: a stride of 3π gives a phase of 0.5.
            phase -= Mathf.Floor(phase);
            // Walked backwards it is played backwards.
            if (backwards) phase = 1f - phase;
            // Off the ground he is kept at least partly walking.
            float walked   = grounded ? Mathf.Clamp01(walkingNow) : Mathf.Max(Mathf.Clamp01(walkingNow), 0.6f);
            float hurried  = Mathf.Clamp01(runningNow);
            float strolling = walked * (1f - hurried);
            float jogging = running != null ? walked * hurried : 0f;
            float standingNow = 1f - walked;
            // With no run of his own, his walk takes all of the walking.
            if (running == null) strolling = walked;
            // The weights are always divided by their sum, and the floor keeps that from being
            // zero; the three weights together come to one.
            float total = Mathf.Max(0.0001f, strolling + jogging + standingNow);
            if (walking != null) { walking.weight = strolling / total; walking.normalizedTime = phase; }
            if (running != null) { running.weight = jogging / total; running.normalizedTime = phase; }
            if (standing != null) standing.weight = standingNow / total;
        }

        /// <summary>
        /// His head, after his animation has been sampled: he is moved, across the up,
        /// so that his head is where its joint was put, and the head is shrunk out of sight.
        /// </summary>
        public void Late()
        {
            // This runs once after each Pose; with no Pose since the last call, he is left where
            // he is.
            if (!pendingHead || head == null) return;
            pendingHead = false;
            Transform tr = copy.transform;
            Vector3 joint = tr.position + tr.rotation * (headAt * scaleNow);
            Vector3 move = head.position - joint;
            // Only the part of the move across the up is taken away, so his height stays the one
            // Pose gave him.
            move -= upNow * Vector3.Dot(move, upNow);
            tr.position -= move;
            // The head is shrunk, not switched off, so the bones and anything that follows them
            // stay where they are.
            head.localScale = Vector3.one * 0.001f;
        }

        /// <summary>
        /// The body, gone.
        /// </summary>
        public void Off()
        {
            if (copy != null) UnityEngine.Object.Destroy(copy);
        }

        public bool Shown
        {
            get { return copy != null && copy.activeSelf; }
        }

        /// <summary>Why no body was made, the last time one was not: nothing when one was.</summary>
        public static string Why = "";
    }
}
