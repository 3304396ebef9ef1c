/*
 * Turns the skin's animator and a motion bank into weighted motion candidates on each Observe
 * call. Observe blends idle and gait from grounded velocity. It then walks every animator layer,
 * mapping playing native clips through a route table to bank clips with groups, priorities and
 * bone masks. Skill events from ChefNativeEvents and live Sear or IceBox states feed an action
 * timeline and a sustained secondary clip. A roll cancels the action groups until an event, or a
 * newly adopted secondary state, lifts the block. Aim layers add additive yaw and pitch, and
 * boosted bodies add an eye clip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Eclipse.AdvancedSkins;
using EntityStates;
using R2API;
using RoR2;
using UnityEngine;

namespace Valnetix.ChefCollection
{
    public sealed class ChefMotion : ISkinMotionSource, IDisposable
    {
        private readonly Animator animator;
        private readonly MotionBank bank;
        private readonly Dictionary<string, MotionClip> clips;
        /// <summary>
        /// Bone index masks built from bank bone names. upper covers torso, head, jaw, arms, tools,
        /// wings and tail; right and left keep one arm side plus body, head and tail; eyes is head
        /// and wings.
        /// </summary>
        private readonly int[] upper, right, left, eyes;
        /// <summary>
        /// Names of the animator's float parameters, checked before any aim parameter is read.
        /// </summary>
        private readonly HashSet<string> floatParameters;
        /// <summary>
        /// One clock per animator layer index, created on first use; it supplies the occurrence
        /// serials that go into candidate tokens.
        /// </summary>
        private readonly Dictionary<int, LayerMotionClock> clocks = new Dictionary<int, LayerMotionClock>();
        /// <summary>
        /// Reused buffer for GetCurrentAnimatorClipInfo and GetNextAnimatorClipInfo. Collect reads
        /// it, so it must hold the clips of the layer being collected.
        /// </summary>
        private readonly List<AnimatorClipInfo> infos = new List<AnimatorClipInfo>();
        private readonly ObservedMotionChannel gaitChannel = new ObservedMotionChannel();
        /// <summary>
        /// idlePhase and walkPhase accumulate over calls. deathAt is -1 while alive; otherwise it
        /// holds the time death was first seen.
        /// </summary>
        private double idlePhase, walkPhase, deathAt = -1;
        /// <summary>
        /// Gait blend weight in 0..1, ramped by Observe.
        /// </summary>
        private float movement;
        private bool disposed;
        private readonly ChefActionTimeline actionTimeline = new ChefActionTimeline();
        /// <summary>
        /// sustained is the Sear or IceBox state drawn as a held secondary clip. suppressedState is
        /// the state that was active when a roll canceled it, so that state is not adopted again.
        /// </summary>
        private EntityState sustained, suppressedState;
        private string sustainedKind;
        /// <summary>
        /// Time.time at which the sustained state is taken to have begun; it is backdated when a
        /// state is adopted part way through.
        /// </summary>
        private float sustainedStart;
        private CharacterBody trackedBody;
        private EntityStateMachine[] machines = Array.Empty<EntityStateMachine>();
        /// <summary>
        /// Action groups blocked by a roll.
        /// </summary>
        private readonly HashSet<string> canceledGroups = new HashSet<string>();
        /// <summary>
        /// Re-resolves the owning body on each call. When the body changes, including to or from
        /// null, the state machines are refetched and all action state is dropped, so nothing
        /// carries over between bodies.
        /// </summary>
        private CharacterBody BindBody()
        {
            var body = ChefActor.Resolve(animator);
            if (body != trackedBody)
            {
                trackedBody = body;
                machines = body ? body.GetComponents<EntityStateMachine>() : Array.Empty<EntityStateMachine>();
                actionTimeline.Clear();
                sustained = null;
                suppressedState = null;
                canceledGroups.Clear();
            }
            return body;
        }
        /// <summary>
        /// Returns the first Sear or IceBox state found on any of the body's state machines, or
        /// null.
        /// </summary>
        private EntityState ActiveSecondary() => machines.Where(m => m && m.state != null)
            .Select(m => m.state).FirstOrDefault(s => s is EntityStates.Chef.Sear || s is EntityStates.Chef.IceBox);
        /// <summary>
        /// Handles skill events. An event is ignored unless its state's machine belongs to the
        /// tracked body.
        /// </summary>
        private void OnNativeAction(ChefNativeEvents.Signal signal)
        {
            if (disposed || !animator || signal.State == null) return;
            var body = BindBody();
            if (!body || !signal.State.outer || signal.State.outer.GetComponent<CharacterBody>() != body) return;
            // The group comes from the kind prefix. For example, fire-burst or ice-end give
            // secondary, glaze-shot gives glaze, throw gives primary, and anything else, such as
            // yes-chef, gives transformation.
            string kind = signal.Kind, group = kind.StartsWith("fire") || kind.StartsWith("ice") ? "secondary"
                : kind.StartsWith("glaze") ? "glaze" : kind == "throw" ? "primary" : "transformation";
            double now = Time.time;
            // Any event lifts a roll cancellation for its group.
            canceledGroups.Remove(group);
            // A start replaces any timed secondary clip with a sustained clip for this state and
            // clears roll suppression.
            if (kind == "fire-start" || kind == "ice-start")
            {
                actionTimeline.Remove("secondary");
                suppressedState = null;
                sustained = signal.State;
                sustainedKind = kind == "fire-start" ? "sear" : "icebox";
                sustainedStart = Time.time;
            }
            else if (kind == "fire-end" || kind == "ice-end")
            {
                // Only the state that began the sustain may end it, so a late end from an older
                // state leaves a newer one playing.
                if (sustained == signal.State) { sustained = null; sustainedKind = null; }
                // The exit clip is queued only when PlayExit allows it for this kind, boost flag
                // and duration.
                if (ChefActionTimeline.PlayExit(kind, signal.Boosted, signal.Duration))
                    actionTimeline.Trigger("secondary", kind == "fire-end" ? "sear_end" : "icebox_end", now, signal.Duration);
            }
            else if (kind == "throw")
                actionTimeline.Trigger("primary", signal.Boosted ? "throw_boost" : "throw", now, signal.Duration);
            else if (kind == "fire-burst") actionTimeline.Trigger("secondary", "sear_burst", now, signal.Duration);
            else if (kind == "ice-burst") actionTimeline.Trigger("secondary", "icebox_burst", now, signal.Duration);
            else if (kind == "glaze") actionTimeline.Trigger("glaze", "glaze_prep", now, signal.Duration);
            else if (kind == "glaze-shot") actionTimeline.Trigger("glaze", "glaze", now, signal.Duration, .18);
            else if (kind == "yes-chef") actionTimeline.Trigger("transformation", "yes_chef", now, signal.Duration);
        }
        /// <summary>
        /// Adds the sustained secondary clip and the timeline samples to the observed candidates.
        /// It runs after the animator layers are collected, because it looks among them for roll
        /// motion.
        /// </summary>
        private void CollectNativeActions(List<NativeMotionCandidate> observed)
        {
            EntityState state = ActiveSecondary();
            // A roll counts only if some roll candidate has a sample with positive weight.
            bool roll = observed.Any(c => c.Motion.Group == "roll" && c.Motion.Samples.Any(x => x.Weight > 0));
            if (roll)
            {
                // A roll clears queued actions, remembers the current secondary state so it is not
                // resumed, and cancels every action group. Returning here skips the timeline
                // samples for this call.
                actionTimeline.Clear();
                suppressedState = state;
                sustained = null;
                foreach (var group in new[] { "primary", "secondary", "glaze", "transformation" }) canceledGroups.Add(group);
                return;
            }
            else
            {
                // A Sear or IceBox state seen without a start event is adopted. Its start is
                // backdated by the state's fixedAge for IceBox or its stopwatch for Sear, read
                // through ChefNativeEvents.Number with 0 as the fallback.
                if (state != null && state != suppressedState && state != sustained)
                {
                    actionTimeline.Remove("secondary");
                    sustained = state;
                    sustainedKind = state is EntityStates.Chef.IceBox ? "icebox" : "sear";
                    sustainedStart = Time.time - ChefNativeEvents.Number(state, state is EntityStates.Chef.IceBox ? "fixedAge" : "stopwatch", 0f);
                    canceledGroups.Remove("secondary");
                }
                else if (state == null) sustained = null;
                if (sustained != null)
                {
                    // Entry duration is floored at .01 so the icebox start phase never divides by
                    // zero; .3 is the fallback passed to Number.
                    float entry = Mathf.Max(.01f, ChefNativeEvents.Number(sustained, "entryDuration", .3f));
                    // Sear age prefers the state's own stopwatch, while IceBox age is the time
                    // since sustainedStart.
                    float age = sustainedKind == "sear" ? ChefNativeEvents.Number(sustained, "stopwatch", Time.time - sustainedStart) : Time.time - sustainedStart;
                    double phase; string clip;
                    if (sustainedKind == "sear")
                    {
                        // FirePhase picks the sear clip and its phase from age, the entry, flame
                        // and exit durations, the started and ended flags, and whether boost
                        // projectiles are still pending.
                        phase = ChefActionTimeline.FirePhase(age, entry, ChefNativeEvents.Number(sustained, "flamethrowerDuration", 1f),
                            ChefNativeEvents.Number(sustained, "exitDuration", .3f), ChefNativeEvents.Flag(sustained, "flamethrowerStarted"),
                            ChefNativeEvents.Flag(sustained, "flamethrowerEnded"), ChefNativeEvents.Flag(sustained, "hasBoost") && !ChefNativeEvents.Flag(sustained, "allBoostProjectilesFired"), out clip);
                        // Only for sear_loop is the phase divided by the clip duration; other
                        // returned phases are used unchanged.
                        if (clip == "sear_loop") phase /= clips[clip].Duration;
                    }
                    else
                    {
                        // IceBox plays icebox_start as a fraction of entry, then icebox_loop in
                        // loop lengths. With entry .3 and a 1.2 s loop, age .15 gives start phase
                        // .5, and age .9 gives loop phase (.9 - .3) / 1.2 = .5.
                        bool start = age < entry;
                        clip = start ? "icebox_start" : "icebox_loop";
                        phase = start ? age / entry : (age - entry) / clips[clip].Duration;
                    }
                    // The token embeds sustainedStart, so a newly adopted state is a distinct
                    // occurrence. Source layer -60000 and rank 1500 keep it apart from
                    // animator-layer candidates.
                    observed.Add(Candidate(clip, "secondary", 30, -60000, Math.Max(0, phase), 1, upper, "sustained:" + sustainedStart, 1500));
                }
            }
            // Timeline samples get group priorities of 20 for primary, 25 for glaze, 60 for
            // transformation and 30 otherwise. A boosted throw uses the upper mask, other primary
            // clips use the right arm, glaze uses the left arm, and source layers run as -61000
            // minus priority.
            foreach (var sample in actionTimeline.Samples(Time.time))
            {
                int priority = sample.Group == "primary" ? 20 : sample.Group == "glaze" ? 25 : sample.Group == "transformation" ? 60 : 30;
                int[] actionMask = sample.Group == "primary" ? sample.Clip == "throw_boost" ? upper : right : sample.Group == "glaze" ? left : upper;
                observed.Add(Candidate(sample.Clip, sample.Group, priority, -61000 - priority, sample.Phase, sample.Weight, actionMask, sample.Token, 2000));
            }
        }
        /// <summary>
        /// Returns the indexes of bank bones whose names match, in bank order. An empty result for
        /// a routed mask makes construction fail.
        /// </summary>
        private int[] Mask(Func<string, bool> predicate) => bank.Bones
            .Select((b, i) => new { Name = b.Name, i }).Where(x => predicate(x.Name)).Select(x => x.i).ToArray();

        /// <summary>
        /// Holds the target bank clip, action group, priority and optional bone mask for one native
        /// clip name.
        /// </summary>
        private sealed class Route { public string Clip, Group; public int Priority; public int[] Mask; public Route(string c, string g, int p, int[] m = null) { Clip = c; Group = g; Priority = p; Mask = m; } }

        private readonly Dictionary<string, Route> routes = new Dictionary<string, Route>();
        /// <summary>
        /// Dictionary.Add throws on a repeated native name, so each native clip maps to exactly one
        /// route.
        /// </summary>
        private void Map(string native, string clip, string group, int priority, int[] mask = null)
        {
            routes.Add(native, new Route(clip, group, priority, mask));
        }

        public ChefMotion(Animator animator, MotionBank bank)
        {
            this.animator = animator;
            this.bank = bank;
            // ToDictionary throws if the bank holds two clips with the same id.
            clips = bank.Clips.ToDictionary(c => c.Id, c => c);
            floatParameters = new HashSet<string>(animator.parameters.Where(p => p.type == AnimatorControllerParameterType.Float).Select(p => p.name));
            upper = Mask(n => n == "Body" || n == "Head" || n == "Jaw" || n.StartsWith("Arm_") || n.StartsWith("Forearm_") ||
                n.StartsWith("Tool_") || n.StartsWith("Wing_") || n.StartsWith("Tail_"));
            right = Mask(n => n == "Body" || n == "Head" || n == "Arm_R" || n == "Forearm_R" || n == "Tool_R" || n.StartsWith("Tail_"));
            left = Mask(n => n == "Body" || n == "Head" || n == "Arm_L" || n == "Forearm_L" || n == "Tool_L" || n.StartsWith("Tail_"));
            eyes = Mask(n => n == "Head" || n.StartsWith("Wing_"));
            Map("Chef_SliceAndDice", "throw", "primary", 20, right);
            Map("PrimaryDice1_Return_Start", "recall", "primary", 20, right);
            Map("PrimaryDice1_Return_Hold", "cleaver_hold", "primary", 20, right);
            Map("PrimaryDice1_Return_Catch", "catch", "primary", 20, right);
            Map("PrimaryDice1_Return_All", "catch", "primary", 20, right);
            Map("root|PrimaryDice1_Oops", "flinch", "primary", 20, right);
            Map("ChefGlazeStart", "glaze_prep", "glaze", 25, left);
            Map("Chef_Glaze3Shots", "glaze_boost", "glaze", 25, left);
            Map("Glaze_Glaze3Shot_Exit", "glaze_end", "glaze", 25, left);
            Map("SearBlaze_Prep", "sear_start", "secondary", 30, upper);
            Map("SearBlaze_Loop", "sear_loop", "secondary", 30, upper);
            Map("SearBlaze_Exit", "sear_end", "secondary", 30, upper);
            Map("YesChef", "yes_chef", "transformation", 60, upper);
            // These and the later non-action routes pass no bone mask, unlike the skill routes
            // above.
            foreach (var kv in new[] { new[] { "Chef_JumpStartTweaked", "jump_start" }, new[] { "Chef_JumpUp", "jump_up" }, new[] { "Chef_JumpDown", "fall" } })
                Map(kv[0], kv[1], "airborne", 10);
            foreach (var kv in new[] { new[] { "Rolypoly_Enter", "roll_enter" }, new[] { "Rolypoly_ChargeLoop", "roll_charge" }, new[] { "Chef_RolyPolyStart", "roll_enter" },
                new[] { "Chef_RolyPoly", "roll_loop" }, new[] { "ExitRolyPoly", "roll_exit" }, new[] { "Boosted_Rolypoly_Start", "roll_enter" }, new[] { "Boosted_Rolypoly_Loop", "roll_boost" },
                new[] { "Chef_RolyPoly_JumpStart", "roll_enter" }, new[] { "Chef_RolyPoly_JumpUp", "roll_charge" }, new[] { "Chef_RolyPoly_JumpDown", "roll_charge" } })
                Map(kv[0], kv[1], "roll", 40);
            Map("Chef_JumpLand", "land", "landing", 11);
            Map("Chef_RolyPoly_JumpLand", "roll_exit", "roll-landing", 41);
            // Oil routes are registered for both the Additive and the Override variant of each
            // native name.
            foreach (var suffix in new[] { ",Additive", ",Override" }) { Map("OilSpillJump" + suffix, "oil_jump", "oil", 45); Map("OilSpillLoop" + suffix, "oil_loop", "oil", 45); Map("OilSpillLand" + suffix, "oil_land", "oil", 45); }
            Map("Chef_Flinch1", "flinch", "flinch", 70, upper); Map("Chef_Flinch2", "flinch", "flinch", 70, upper);
            Map("LobbyIntro", "lobby_intro", "display", 10); foreach (var n in new[] { "Chef_LobbyIdle", "Chef_LobbyIdleAlternate", "Chef_LobbyIdleAlternate2" }) Map(n, "lobby_idle", "display", 10);
            // Construction fails with InvalidOperationException when a routed or listed clip is
            // missing or a route mask is empty.
            foreach (var r in routes.Values) { if (!clips.ContainsKey(r.Clip)) throw new InvalidOperationException("Missing CHEF action " + r.Clip); if (r.Mask != null && r.Mask.Length == 0) throw new InvalidOperationException("Empty CHEF action mask"); }
            foreach (var id in new[] { "idle", "scuttle", "sprint", "backpedal", "strafe_left", "strafe_right", "death", "throw_boost", "empowered", "aim_yaw", "aim_pitch",
                "icebox_start", "icebox_loop", "icebox_end", "sear_burst", "icebox_burst" })
                if (!clips.ContainsKey(id)) throw new InvalidOperationException("Missing CHEF motion " + id);
            // Subscribing last means a constructor that throws never leaves a handler attached.
            ChefNativeEvents.Observed += OnNativeAction;
        }
        /// <summary>
        /// Wraps one bank clip as a single-sample override layer. Time is floored at 0, weight is
        /// clamped to 0..1, and the token defaults to the group.
        /// </summary>
        private NativeMotionCandidate Candidate(string id, string group, int priority, int layer, double time, float weight, int[] mask = null, string token = null, int rank = 1000) => new NativeMotionCandidate
        {
            SourceLayer = layer,
            SourceRank = rank,
            Motion = new MotionLayer { Group = group, Priority = priority, Blend = MotionBlend.Override, BoneMask = mask, Samples = new[] { new WeightedMotion {
                Clip = clips[id], Time = Math.Max(0, time), Weight = Mathf.Clamp01(weight), Token = token ?? group } } }
        };
        /// <summary>
        /// Turns one layer state into candidates from the clips in infos, scaled by the transition
        /// share and the layer weight. Layer 0 is always taken at full weight.
        /// </summary>
        private void Collect(int layer, AnimatorStateInfo state, MotionOccurrence occurrence, float transition, List<NativeMotionCandidate> result, bool boosted)
        {
            string layerName = animator.GetLayerName(layer);
            float layerWeight = layer == 0 ? 1 : Mathf.Clamp01(animator.GetLayerWeight(layer));
            float clipWeight = infos.Sum(x => Mathf.Max(0, x.weight));
            if (layerWeight <= 0) return;
            // FireDice and FireSliceAndDice are matched by full path hash and yield a single
            // primary candidate directly, whatever clips they hold, unless primary is canceled.
            string direct = state.fullPathHash == Animator.StringToHash(layerName + ".FireDice") ? "throw"
                : state.fullPathHash == Animator.StringToHash(layerName + ".FireSliceAndDice") ? "throw_boost" : null;
            if (direct != null)
            {
                if (canceledGroups.Contains("primary")) return;
                // Rank is 30 on a layer whose name contains Override and 20 otherwise. The token
                // joins layer, occurrence serial and clip, so each replay of the state is
                // separate.
                result.Add(Candidate(direct, "primary", 20, -1000 - layer, state.normalizedTime, transition * layerWeight,
                    direct == "throw_boost" ? upper : right, layer + ":" + occurrence.Serial + ":" + direct,
                    layerName.Contains("Override") ? 30 : 20));
                return;
            }
            // With no positive clip weight there is nothing to normalize by.
            if (clipWeight <= 1e-6f) return;
            foreach (AnimatorClipInfo info in infos)
            {
                // Clips without a route are skipped, and routed clips in a canceled group are
                // dropped.
                if (!info.clip || !routes.TryGetValue(info.clip.name, out Route route)) continue;
                if (canceledGroups.Contains(route.Group)) continue;
                string clip = route.Clip;
                if (state.fullPathHash == Animator.StringToHash(layerName + ".FireDice")) { clip = "throw"; route = new Route(clip, "primary", 20, right); }
                else if (state.fullPathHash == Animator.StringToHash(layerName + ".FireSliceAndDice")) { clip = "throw_boost"; route = new Route(clip, "primary", 20, right); }
                // Rank is 30 for Override layers, 20 for Additive layers and 10 otherwise.
                int rank = layerName.Contains("Override") ? 30 : layerName.Contains("Additive") ? 20 : 10;
                int sourceLayer = -1000 - layer;
                // The weight is the clip's share of the layer's clip weight times the transition
                // share and the layer weight. Two clips at .75 and .25, with the current state
                // holding .6 of a transition on a layer of weight 1, give .45 and .15.
                result.Add(Candidate(clip, route.Group, route.Priority, sourceLayer, state.normalizedTime,
                    info.weight / clipWeight * transition * layerWeight, route.Mask, layer + ":" + occurrence.Serial + ":" + clip, rank));
            }
        }
        /// <summary>
        /// Fills candidates for this call and adds every bank binding clip name to replaced.
        /// </summary>
        public void Observe(List<NativeMotionCandidate> candidates, HashSet<string> replaced)
        {
            if (disposed || !animator) return;
            foreach (var b in bank.Bindings) replaced.Add(b.Clip);
            CharacterBody body = BindBody();
            bool dead = body && body.healthComponent && !body.healthComponent.alive;
            bool boosted = ChefActor.Boosted(body);
            // Delta is capped at .1 s so a long frame does not make the phases jump far.
            float delta = Mathf.Min(Time.deltaTime, .1f);
            // idlePhase advances in idle-clip cycles.
            idlePhase += delta / clips["idle"].Duration;
            if (dead)
            {
                actionTimeline.Clear(); sustained = null;
                // deathAt is set on the first dead call, so the death clip runs from phase 0 in
                // units of its duration. Being alive resets it to -1 for any later death.
                if (deathAt < 0) deathAt = Time.time;
                // Returning here leaves only the death candidate.
                candidates.Add(Candidate("death", "death", 1000, -90000, (Time.time - deathAt) / clips["death"].Duration, 1, null, null, 1000));
                return;
            }
            deathAt = -1;
            Vector3 velocity = Vector3.zero;
            // Only grounded motion counts. Vertical speed is dropped and the rest is turned into
            // the animator's local space, so airborne bodies blend to idle.
            if (body && body.characterMotor && body.characterMotor.isGrounded)
            {
                velocity = body.characterMotor.velocity; velocity.y = 0; velocity = animator.transform.InverseTransformDirection(velocity);
            }
            float speed = velocity.magnitude;
            // movement heads toward 1 above .15 speed and toward 0 below it at 6 per second, so a
            // full blend takes about a sixth of a second.
            movement = Mathf.MoveTowards(movement, speed > .15f ? 1 : 0, delta * 6);
            // walkPhase grows by speed / .65 per second, capped at 3.5; a speed of 1.3 adds 2 per
            // second.
            walkPhase += delta * Mathf.Min(speed / .65f, 3.5f);
            // A stronger sideways than forward component picks a strafe. Otherwise z below -.1
            // backpedals, sprinting sprints, and anything else scuttles; velocity (-1, 0, .5)
            // gives strafe_left.
            string locomotion = Mathf.Abs(velocity.x) > Mathf.Abs(velocity.z) ? velocity.x < 0 ? "strafe_left" : "strafe_right"
                : velocity.z < -.1f ? "backpedal" : body && body.isSprinting ? "sprint" : "scuttle";
            // Idle and gait split the base weight as 1 - movement and movement.
            candidates.Add(Candidate("idle", "base-idle", 1, -1, idlePhase, 1 - movement));
            var gait = gaitChannel.Sample(clips[locomotion], locomotion, walkPhase, Time.time, .12f);
            foreach (var sample in gait) sample.Weight *= movement;
            candidates.Add(new NativeMotionCandidate { SourceLayer = -1, SourceRank = 1000, Motion = new MotionLayer { Group = "base-gait", Priority = 1, Blend = MotionBlend.Override, Samples = gait } });
            var observed = new List<NativeMotionCandidate>();
            // For each layer the clock is updated before Collect, because Collect tags candidates
            // with the clock's occurrence serials. The current state gets 1 - t of the weight and
            // the next state gets t.
            for (int i = 0; i < animator.layerCount; i++)
            {
                bool transition = animator.IsInTransition(i);
                float t = transition ? Mathf.Clamp01(animator.GetAnimatorTransitionInfo(i).normalizedTime) : 0;
                AnimatorStateInfo current = animator.GetCurrentAnimatorStateInfo(i);
                AnimatorStateInfo next = transition ? animator.GetNextAnimatorStateInfo(i) : default;
                if (!clocks.TryGetValue(i, out LayerMotionClock clock)) clocks[i] = clock = new LayerMotionClock();
                clock.Observe(current.fullPathHash, current.normalizedTime, transition, next.fullPathHash, next.normalizedTime, Time.time);
                // infos is cleared and refilled before each Collect, because Collect reads this
                // shared buffer.
                infos.Clear(); animator.GetCurrentAnimatorClipInfo(i, infos); Collect(i, current, clock.Current, 1 - t, observed, boosted);
                if (transition)
                {
                    infos.Clear(); animator.GetNextAnimatorClipInfo(i, infos); Collect(i, next, clock.Next, t, observed, boosted);
                }
            }
            // Native actions follow layer collection so an animator roll can cancel them. Canceled
            // groups are then filtered out before the sources are resolved.
            CollectNativeActions(observed);
            ChefActionTimeline.FilterCanceled(observed, canceledGroups);
            candidates.AddRange(NativeMotionComposition.ResolveSources(observed));
            foreach (var aim in new[] { new[] { "AimYaw", "aimYawCycle", "aim_yaw" }, new[] { "AimPitch", "aimPitchCycle", "aim_pitch" } })
            {
                string layerName = aim[0], parameter = aim[1], id = aim[2];
                int layer = animator.GetLayerIndex(layerName);
                // Layers or float parameters the controller lacks are skipped.
                if (layer < 0 || !floatParameters.Contains(parameter)) continue;
                bool transition = animator.IsInTransition(layer);
                float blend = transition ? Mathf.Clamp01(animator.GetAnimatorTransitionInfo(layer).normalizedTime) : 0;
                int state = Animator.StringToHash(layerName + (layerName == "AimYaw" ? ".YawControl" : ".PitchControl"));
                // Influence is the control state's share across a transition: a matching current
                // state gives 1 - blend and a matching next state gives blend. With blend .25 and
                // only the next state matching, it is .25.
                float influence = (animator.GetCurrentAnimatorStateInfo(layer).fullPathHash == state ? 1 - blend : 0)
                    + (transition && animator.GetNextAnimatorStateInfo(layer).fullPathHash == state ? blend : 0);
                float layerWeight = Mathf.Clamp01(animator.GetLayerWeight(layer)) * influence;
                if (layerWeight > 0)
                {
                    // The aim parameter, clamped to 0..1, is the clip phase, and aim is applied
                    // additively over the upper mask.
                    var candidate = Candidate(id, layerName, 80, -70000 - layer, Mathf.Clamp01(animator.GetFloat(parameter)), layerWeight, upper);
                    candidate.Motion.Blend = MotionBlend.Additive; candidates.Add(candidate);
                }
            }
            // Boosted bodies loop the empowered clip on head and wings, timed by absolute time.
            if (boosted) candidates.Add(Candidate("empowered", "boost-eyes", 5, -80000, Time.time / clips["empowered"].Duration, 1, eyes));
        }

        /// <summary>
        /// Marks the source disposed so Observe and event handling stop, unsubscribes from
        /// ChefNativeEvents, and drops all cached state.
        /// </summary>
        public void Dispose()
        {
            disposed = true;
            ChefNativeEvents.Observed -= OnNativeAction;
            actionTimeline.Clear();
            sustained = null; trackedBody = null; machines = Array.Empty<EntityStateMachine>(); canceledGroups.Clear();
            clocks.Clear();
            infos.Clear();
        }
    }
}
