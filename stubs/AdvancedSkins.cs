// Stand-in for the skin runtime Eclipse.AdvancedSkins, written from the plugin's calls: the motion bank and
// skin mesh readers, the registries, the motion helpers, and the runtime that wears a registered skin.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;

namespace Eclipse.AdvancedSkins
{
    public sealed class MotionBone { public string Name, Parent; }

    public sealed class MotionClip { public string Id; public float Duration; }

    public sealed class MotionBinding { public string Clip; }

    /// <summary>
    /// A skin's bones, clips and the native clips it replaces.
    /// </summary>
    public sealed class MotionBank
    {
        public string SkinId;
        public MotionBone[] Bones;
        public MotionClip[] Clips;
        public MotionBinding[] Bindings;
        public MotionClip Find(string id) => Clips.FirstOrDefault(c => c.Id == id) ?? throw new KeyNotFoundException("Motion bank has no clip " + id);
        /// <summary>
        /// Reads the text form: one "skin id" line, then "bone name parent" ("-" for the root,
        /// parents first), "clip id seconds" and "bind nativeClip" lines.
        /// </summary>
        public static MotionBank Read(Stream stream)
        {
            var bank = new MotionBank();
            var bones = new List<MotionBone>(); var clips = new List<MotionClip>(); var bindings = new List<MotionBinding>();
            foreach (var f in Text.Records(stream))
            {
                if (f[0] == "skin" && f.Length == 2 && bank.SkinId == null) bank.SkinId = f[1];
                else if (f[0] == "bone" && f.Length == 3 && (f[2] == "-" || bones.Any(b => b.Name == f[2]))) bones.Add(new MotionBone { Name = f[1], Parent = f[2] == "-" ? null : f[2] });
                else if (f[0] == "clip" && f.Length == 3 && Text.Number(f[2]) > 0) clips.Add(new MotionClip { Id = f[1], Duration = Text.Number(f[2]) });
                else if (f[0] == "bind" && f.Length == 2) bindings.Add(new MotionBinding { Clip = f[1] });
                else throw new InvalidDataException("Unreadable motion bank line: " + string.Join(" ", f));
            }
            if (bank.SkinId == null || bones.Count == 0) throw new InvalidDataException("Motion bank without skin id or bones");
            bank.Bones = bones.ToArray(); bank.Clips = clips.ToArray(); bank.Bindings = bindings.ToArray();
            return bank;
        }
    }

    public static class SkinMesh
    {
        /// <summary>
        /// Reads the text form: one "mesh name" line, "v x y z bone" vertices, each on a bone of the
        /// bank, and "t a b c" triangles of vertex indexes.
        /// </summary>
        public static Mesh Read(Stream stream, MotionBank bank)
        {
            var mesh = new Mesh(); var vertices = new List<Vector3>(); var triangles = new List<int>();
            foreach (var f in Text.Records(stream))
            {
                if (f[0] == "mesh" && f.Length == 2) mesh.name = f[1];
                else if (f[0] == "v" && f.Length == 5 && bank.Bones.Any(b => b.Name == f[4]))
                    vertices.Add(new Vector3(Text.Number(f[1]), Text.Number(f[2]), Text.Number(f[3])));
                else if (f[0] == "t" && f.Length == 4) triangles.AddRange(f.Skip(1).Select(i => (int)Text.Number(i)));
                else throw new InvalidDataException("Unreadable skin mesh line: " + string.Join(" ", f));
            }
            if (triangles.Count == 0 || triangles.Any(i => i < 0 || i >= vertices.Count)) throw new InvalidDataException("Skin mesh without valid triangles");
            mesh.vertices = vertices.ToArray(); mesh.triangles = triangles.ToArray();
            return mesh;
        }
    }

    static class Text
    {
        internal static IEnumerable<string[]> Records(Stream stream)
        {
            using var reader = new StreamReader(stream);
            for (var line = reader.ReadLine(); line != null; line = reader.ReadLine())
            {
                var fields = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length > 0 && !fields[0].StartsWith("#")) yield return fields;
            }
        }
        internal static float Number(string text) => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && float.IsFinite(value)
            ? value : throw new InvalidDataException("Not a number: " + text);
    }

    public interface ISkinEffectDriver { void Update(); }

    public interface ISkinMotionSource { void Observe(List<NativeMotionCandidate> candidates, HashSet<string> replaced); }

    public sealed class AdvancedSkinDefinition
    {
        public Mesh Mesh;
        public MotionBank Motion;
        public string FallbackClip;
        public float AirTransitionSeconds;
        public Func<SkinnedMeshRenderer, ISkinEffectDriver> CreateEffects;
        public Func<Animator, MotionBank, ISkinMotionSource> CreateMotionSource;
    }

    public static class AdvancedSkinRegistry
    {
        static readonly List<AdvancedSkinDefinition> definitions = new List<AdvancedSkinDefinition>();
        public static void Register(AdvancedSkinDefinition definition) => definitions.Add(definition);
        internal static AdvancedSkinDefinition Find(Mesh mesh) => definitions.LastOrDefault(d => d.Mesh == mesh);
    }

    public static class AdvancedSkinApplications
    {
        static readonly List<Application> applied = new List<Application>();
        /// <summary>
        /// The skin's mesh counts as applied until the returned registration is disposed.
        /// </summary>
        public static IDisposable Register(SkinDef skin, Mesh mesh)
        {
            var application = new Application { Mesh = mesh };
            applied.Add(application);
            return application;
        }
        internal static bool Applies(Mesh mesh) => applied.Any(a => a.Mesh == mesh);
        sealed class Application : IDisposable
        {
            internal Mesh Mesh;
            public void Dispose() => applied.Remove(this);
        }
    }

    public enum MotionBlend { Override, Additive }

    public sealed class WeightedMotion
    {
        public MotionClip Clip;
        public double Time;
        public float Weight;
        public string Token;
    }

    public sealed class MotionLayer
    {
        public string Group;
        public int Priority;
        public MotionBlend Blend;
        public int[] BoneMask;
        public WeightedMotion[] Samples;
    }

    public sealed class NativeMotionCandidate
    {
        public int SourceLayer, SourceRank;
        public MotionLayer Motion;
    }

    public static class NativeMotionComposition
    {
        /// <summary>
        /// For each group, the candidates of the highest SourceRank win; a tie goes to the lowest
        /// SourceLayer, and all candidates of that source stay.
        /// </summary>
        public static List<NativeMotionCandidate> ResolveSources(List<NativeMotionCandidate> candidates) => candidates.GroupBy(c => c.Motion.Group).SelectMany(g =>
        {
            var best = g.OrderByDescending(c => c.SourceRank).ThenBy(c => c.SourceLayer).First();
            return g.Where(c => c.SourceRank == best.SourceRank && c.SourceLayer == best.SourceLayer);
        }).ToList();
    }

    /// <summary>
    /// Samples one clip under a key; when the key changes, the last sample fades out while the new
    /// one fades in.
    /// </summary>
    public sealed class ObservedMotionChannel
    {
        WeightedMotion last, leaving;
        double changedAt;
        public WeightedMotion[] Sample(MotionClip clip, string key, double phase, double now, float fade)
        {
            if (last != null && last.Token != key) { leaving = last; changedAt = now; }
            var t = leaving == null || fade <= 0 ? 1 : (float)Math.Min(1, (now - changedAt) / fade);
            if (t >= 1) leaving = null;
            last = new WeightedMotion { Clip = clip, Time = phase, Weight = t, Token = key };
            return leaving == null ? new[] { last }
                : new[] { new WeightedMotion { Clip = leaving.Clip, Time = leaving.Time, Weight = 1 - t, Token = leaving.Token }, last };
        }
    }

    public sealed class MotionOccurrence
    {
        public long Serial;
        internal int State;
        internal float Time;
    }

    /// <summary>
    /// Tells the occurrences of one layer's states apart.
    /// </summary>
    public sealed class LayerMotionClock
    {
        long serial;
        public MotionOccurrence Current { get; private set; }
        public MotionOccurrence Next { get; private set; }
        /// <summary>
        /// A state that starts, or replays with its normalized time going back, is a new
        /// occurrence; when a transition ends, the next state's occurrence carries on as Current.
        /// </summary>
        public void Observe(int current, float currentTime, bool transition, int next, float nextTime, double now)
        {
            if (Next != null && Next.State == current && Current?.State != current) Current = Next;
            Current = Track(Current, current, currentTime);
            Next = transition ? Track(Next, next, nextTime) : null;
        }
        MotionOccurrence Track(MotionOccurrence occurrence, int state, float time)
        {
            if (occurrence == null || occurrence.State != state || time < occurrence.Time) occurrence = new MotionOccurrence { Serial = ++serial, State = state };
            occurrence.Time = time;
            return occurrence;
        }
    }

    /// <summary>
    /// Wears a registered skin on one model. While its renderer shows a registered and applied
    /// mesh, the bank's bones stand under the model in the renderer's place, and each frame the
    /// motion source is observed, its candidates composed, the bones posed and the effects
    /// updated. The composed pose is logged whenever it changes: this stand-in draws nothing.
    /// </summary>
    public sealed class AdvancedSkinModel : MonoBehaviour
    {
        SkinnedMeshRenderer skinned;
        Animator animator;
        Transform[] nativeBones, bones;
        bool prepared;
        AdvancedSkinDefinition worn;
        ISkinEffectDriver effects;
        ISkinMotionSource source;
        string pose;
        readonly List<NativeMotionCandidate> candidates = new List<NativeMotionCandidate>();
        readonly HashSet<string> replaced = new HashSet<string>();
        public bool HasNativeSnapshot => skinned;
        public CharacterBody AssociatedBody => GetComponentInParent<CharacterBody>();
        public void CaptureNativeTemplate(SkinnedMeshRenderer renderer, Animator animator, Mesh mesh, Material[] materials)
        {
            skinned = renderer; this.animator = animator; nativeBones = renderer.bones;
        }
        public void Prepare() => prepared = true;

        void LateUpdate()
        {
            if (!prepared || !skinned) return;
            var mesh = skinned.sharedMesh;
            var definition = AdvancedSkinApplications.Applies(mesh) ? AdvancedSkinRegistry.Find(mesh) : null;
            if (definition != worn) { TakeOff(); if (definition != null) PutOn(definition); }
            if (worn == null) return;
            candidates.Clear(); replaced.Clear();
            source.Observe(candidates, replaced);
            var layers = candidates.Select(c => c.Motion).OrderBy(m => m.Priority).SelectMany(m => m.Samples.Where(s => s.Weight > 0)
                .Select(s => m.Group + " " + s.Clip.Id + " " + s.Weight.ToString("0.##", CultureInfo.InvariantCulture))).ToList();
            foreach (var bone in bones) { bone.localPosition = Vector3.zero; bone.localRotation = Quaternion.identity; }
            effects.Update();
            Show(layers.Count > 0 ? string.Join(", ", layers) : "fallback " + worn.FallbackClip + " 1");
        }

        void PutOn(AdvancedSkinDefinition definition)
        {
            worn = definition;
            var built = new List<Transform>();
            foreach (var bone in definition.Motion.Bones)
            {
                var t = new GameObject(bone.Name).transform;
                t.parent = bone.Parent == null ? transform : built.First(b => b.name == bone.Parent);
                built.Add(t);
            }
            skinned.bones = bones = built.ToArray();
            effects = definition.CreateEffects(skinned);
            source = definition.CreateMotionSource(animator, definition.Motion);
        }

        void TakeOff()
        {
            if (worn == null) return;
            (effects as IDisposable)?.Dispose(); (source as IDisposable)?.Dispose();
            foreach (var bone in bones) Destroy(bone.gameObject);
            if (skinned) skinned.bones = nativeBones;
            worn = null; effects = null; source = null;
            Show("native");
        }

        void Show(string next)
        {
            if (next != pose) Debug.Log("ADVANCED_SKIN_POSE " + name + ": " + (pose = next));
        }

        void OnDestroy() => TakeOff();
    }
}
