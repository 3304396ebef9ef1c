/*
 * Drives the look of a Chef skin. A per-renderer driver tints its own copy of the body material
 * toward a warm or frost colour while boosted, and shrinks the tool bone to zero while cleavers
 * are away. A component puts companion renderers back on their original meshes once the target
 * stops using the custom mesh. Static hooks call each original Chef skill method and then raise a
 * Signal naming the action, with a duration and boost flag read from the state by cached
 * reflection. A timeline turns keyed triggers into phase and weight samples that fade out before
 * they expire.
 */
namespace Valnetix.ChefCollection
{
    using R2API;
    using Eclipse.AdvancedSkins;
    using RoR2;
    using RoR2.Audio;
    using System;
    using System.Collections;
    using System.Linq;
    using EntityStates.Chef;
    using System.Reflection;
    using On.EntityStates.Chef;
    using UnityEngine;
    using UnityEngine.Rendering;
    /// <summary>
    /// Owns a private copy of the renderer's material for its whole life. Update is meant to run
    /// every frame, and Dispose puts the original material and tool scale back and destroys the
    /// copy.
    /// </summary>
    public sealed class ChefEffects : ISkinEffectDriver, IDisposable{
    readonly SkinnedMeshRenderer renderer;
    Transform tool;
    Vector3 visibleScale;
    bool masked;
    bool disposed;
    readonly Material original;
    readonly Material accent;
    readonly Color originalColor;
    /// <summary>
    /// Runs from 0 to 1 and follows the boost state at 5 per second, so a full fade in or out takes
    /// 0.2 s.
    /// </summary>
    float boostBlend;
    /// <summary>
    /// Copies the material so the tint only touches this renderer and not every user of the shared
    /// one. A renderer with no material throws here, so no driver is created.
    /// </summary>
    public ChefEffects(SkinnedMeshRenderer renderer)
    {
        this.renderer = renderer;
        original = renderer.sharedMaterial;
        if(!original) throw new InvalidOperationException("Chef material unavailable");
        accent = new Material(original) { name = "ChefActorAccent" };
        originalColor = original.HasProperty("_Color") ? original.GetColor("_Color") : Color.white;
        renderer.sharedMaterial = accent;
    }
    public void Update()
    {
        if(disposed || !renderer) return;
        // The bone search repeats on each frame until a bone named Tool_R is found.
        if(!tool) tool = renderer.bones.FirstOrDefault(b => b && b.name == "Tool_R");
        var body = ChefActor.Resolve(renderer);
        var chef = body ? body.GetComponent<ChefController>() : null;
        if(tool)
        {
            // A scale zeroed on the last frame is restored before the check. The stored scale is
            // only taken from an unmasked frame, so it never records the zero it set itself.
            if(masked) tool.localScale = visibleScale; else visibleScale = tool.localScale;
            masked = false;
            if(chef && chef.cleaversAway)
            {
                tool.localScale = Vector3.zero;
                masked = true;
            }
        }
        // A body that has a health component but is dead counts as not boosted, so the tint fades
        // out on death.
        var targetBoost = ChefActor.Boosted(body) && (!body.healthComponent || body.healthComponent.alive);
        boostBlend = Mathf.MoveTowards(boostBlend, targetBoost ? 1f : 0f, Time.deltaTime * 5f);
        if(accent && renderer.sharedMaterial == accent)
        {
            var frost = body && DLC2Content.Buffs.boostedFrostEffect && body.HasBuff(DLC2Content.Buffs.boostedFrostEffect);
            // The tint reaches at most 65% of the target colour. For example, with boostBlend at
            // 0.5 it sits 32.5% of the way from the original colour to the frost or warm colour.
            accent.SetColor("_Color", Color.Lerp(originalColor, frost ? new Color(0.70f, 0.92f, 1f) : new Color(1f, 0.83f, 0.6f), boostBlend * 0.65f));
        }
    }
    /// <summary>
    /// Can be called more than once. Later calls return at once, and the tool scale and material
    /// are only put back if this driver still holds them.
    /// </summary>
    public void Dispose()
    {
        if(disposed) return;
        disposed = true;
        if(masked && tool) tool.localScale = visibleScale;
        if(renderer && renderer.sharedMaterial == accent) renderer.sharedMaterial = original;
        if(accent) UnityEngine.Object.Destroy(accent);
        masked = false;
    }
    }
    /// <summary>
    /// The high execution order makes LateUpdate run after components with the default order, so a
    /// mesh swap made earlier in the frame is seen.
    /// </summary>
    [DefaultExecutionOrder(32001)]
    public sealed class ChefNativeVisuals : MonoBehaviour{
        [SerializeField] SkinnedMeshRenderer target;
        [SerializeField] Mesh custom, empty;
        [SerializeField] SkinnedMeshRenderer[] companions;
        [SerializeField] Mesh[] originals;
        public void Configure(SkinnedMeshRenderer target, Mesh custom, Mesh empty, SkinnedMeshRenderer[] companions, Mesh[] originals)
        {
            this.target = target; this.custom = custom; this.empty = empty; this.companions = companions; this.originals = originals;
        }
        /// <summary>
        /// Does nothing while the target still shows the custom mesh, and restores the companions
        /// as soon as it shows anything else.
        /// </summary>
        void LateUpdate() { if(!target || companions==null) return; if(target.sharedMesh==custom) return; Restore(); }
        void Restore()
        {
            if(companions==null) return;
            // Only companions that still show the empty mesh are changed. The originals array is
            // read by the same index, so it must be at least as long as companions and in the same
            // order.
            for(int i=0;i<companions.Length;i++) if(companions[i] && companions[i].sharedMesh==empty) companions[i].sharedMesh=originals[i];
        }
        void OnDestroy()=>Restore();
    }
    static class ChefNativeEvents{
    static bool installed;
    /// <summary>
    /// Keyed by the state's full type name and the member name. A missing field is cached as null,
    /// so a later lookup goes straight to the property search.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, System.Reflection.FieldInfo> fields = new System.Collections.Generic.Dictionary<string, System.Reflection.FieldInfo>();
    internal sealed class Signal{
    public EntityStates.EntityState State;
    public string Kind;
    public float Duration;
    public bool Boosted;
    }
    internal static event Action<Signal> Observed;
    /// <summary>
    /// A member that is missing, not a float, NaN or infinite gives the fallback. Flag gives false
    /// unless the member is a bool set to true.
    /// </summary>
    internal static float Number(EntityStates.EntityState s,string n,float fallback) => Read(s,n) is float f&&!float.IsNaN(f)&&!float.IsInfinity(f)?f:fallback;
    internal static bool Flag(EntityStates.EntityState s,string n) => Read(s,n) is bool b&&b;
    static bool warned;
    static object Read(EntityStates.EntityState s,string n)
    {
    try{
    if(s==null) return null;
    // Fields are looked up first and properties second, both public or non-public instance
    // members. Any exception logs one warning for the whole run and returns null, so the callers
    // fall back to their defaults.
    var k=s.GetType().FullName+":"+n; System.Reflection.FieldInfo f; if(!fields.TryGetValue(k,out f)){f=s.GetType().GetField(n,System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic);fields[k]=f;} return f!=null?f.GetValue(s):s.GetType().GetProperty(n,System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic)?.GetValue(s);
    }catch(Exception){if(!warned){warned=true;UnityEngine.Debug.LogWarning("CHEF CHEF presentation observation unavailable; native gameplay preserved.");}return null;}
    }
    static void Emit(EntityStates.EntityState s,string kind,float duration=0f,bool boost=false)
    {
        var h=Observed; if(h==null) return;
        var signal=new Signal{State=s,Kind=kind,Duration=duration,Boosted=boost};
        // Each subscriber is called inside its own try block, so one that throws is logged and the
        // rest still get the signal.
        foreach(Action<Signal> d in h.GetInvocationList()) try{d(signal);}catch(Exception e){UnityEngine.Debug.LogException(e);}
    }
    internal static void Install()
    {
     // The flag stops a second Install from adding every hook twice, which would raise each signal
     // twice.
     if(installed) return;
     installed=true;
     On.EntityStates.Chef.Dice.PlayThrowAnims += Throw;
     On.EntityStates.Chef.Sear.OnEnter+=FireEnter; On.EntityStates.Chef.Sear.OnExit+=FireExit; On.EntityStates.Chef.Sear.FireBoostedFireball+=FireBurst;
     On.EntityStates.Chef.IceBox.OnEnter+=IceEnter; On.EntityStates.Chef.IceBox.OnExit+=IceExit; On.EntityStates.Chef.IceBox.FireBoostedIceCube+=IceBurst;
     On.EntityStates.Chef.Glaze.OnEnter+=Glaze; On.EntityStates.Chef.Glaze.FireGrenade+=GlazeShot; On.EntityStates.Chef.YesChef.OnEnter+=YesChef;
    }
    internal static void Uninstall()
    {
     if(!installed) return;
     installed=false;
     On.EntityStates.Chef.Dice.PlayThrowAnims -= Throw;
     On.EntityStates.Chef.Sear.OnEnter-=FireEnter; On.EntityStates.Chef.Sear.OnExit-=FireExit; On.EntityStates.Chef.Sear.FireBoostedFireball-=FireBurst;
     On.EntityStates.Chef.IceBox.OnEnter-=IceEnter; On.EntityStates.Chef.IceBox.OnExit-=IceExit; On.EntityStates.Chef.IceBox.FireBoostedIceCube-=IceBurst;
     On.EntityStates.Chef.Glaze.OnEnter-=Glaze; On.EntityStates.Chef.Glaze.FireGrenade-=GlazeShot; On.EntityStates.Chef.YesChef.OnEnter-=YesChef;
     // Removes every subscriber as well as the hooks, so observers must subscribe again after a
     // later Install.
     Observed=null;
     fields.Clear();
    }
    static void Throw(On.EntityStates.Chef.Dice.orig_PlayThrowAnims orig, EntityStates.Chef.Dice self,float duration){orig(self,duration);Emit(self,"throw",duration,Flag(self,"hasBoost"));}
    static void FireEnter(On.EntityStates.Chef.Sear.orig_OnEnter orig,EntityStates.Chef.Sear self){orig(self);Emit(self,"fire-start");}
    /// <summary>
    /// flamethrowerEnded is read before the original OnExit runs, so the value is the one the state
    /// held on leaving. An ended flame reports a zero duration, otherwise exitDuration with a
    /// default of 0.3 s.
    /// </summary>
    static void FireExit(On.EntityStates.Chef.Sear.orig_OnExit orig,EntityStates.Chef.Sear self){var ended=Flag(self,"flamethrowerEnded");orig(self);Emit(self,"fire-end",ended?0f:Number(self,"exitDuration",.3f));}
    static void FireBurst(On.EntityStates.Chef.Sear.orig_FireBoostedFireball orig,EntityStates.Chef.Sear self,string muzzle){orig(self,muzzle);Emit(self,"fire-burst",.32f);}
    static void IceEnter(On.EntityStates.Chef.IceBox.orig_OnEnter orig,EntityStates.Chef.IceBox self){orig(self);Emit(self,"ice-start");}
    /// <summary>
    /// The boost flag is also read before the original exit, and is passed on so PlayExit can skip
    /// the exit motion after a boosted ice cube.
    /// </summary>
    static void IceExit(On.EntityStates.Chef.IceBox.orig_OnExit orig,EntityStates.Chef.IceBox self){var boost=Flag(self,"hasBoost");orig(self);Emit(self,"ice-end",Number(self,"exitDuration",.3f),boost);}
    static void IceBurst(On.EntityStates.Chef.IceBox.orig_FireBoostedIceCube orig,EntityStates.Chef.IceBox self){orig(self);Emit(self,"ice-burst",.65f,true);}
    static void Glaze(On.EntityStates.Chef.Glaze.orig_OnEnter orig,EntityStates.Chef.Glaze self){orig(self);Emit(self,"glaze",Number(self,"duration",1f));}
    static void GlazeShot(On.EntityStates.Chef.Glaze.orig_FireGrenade orig,EntityStates.Chef.Glaze self,string muzzle){orig(self,muzzle);Emit(self,"glaze-shot",.30f);}
    static void YesChef(On.EntityStates.Chef.YesChef.orig_OnEnter orig,EntityStates.Chef.YesChef self){orig(self);Emit(self,"yes-chef",Number(self,"duration",1f));}
    }
    /// <summary>
    /// Holds at most one pulse for each group. A new trigger on the same group replaces the old
    /// one, and its serial gives it a new token.
    /// </summary>
    sealed class ChefActionTimeline
    {
        sealed class Pulse
        {
            public string Clip;
            public double Start,Duration,StartPhase;
            public long Serial;
        }
        readonly System.Collections.Generic.Dictionary<string,Pulse> pulses=new System.Collections.Generic.Dictionary<string,Pulse>();
        long serial;
        internal void Trigger(string group,string clip,double now,double duration,double startPhase=0)
        {
            if(double.IsNaN(now)||double.IsInfinity(now)||double.IsNaN(duration)||double.IsInfinity(duration)||duration<=0)return;
            // Bad times and durations of zero or less are ignored. Durations are raised to at
            // least 0.06 s, and startPhase is clamped to the range 0 to 1.
            pulses[group]=new Pulse{Clip=clip,Start=now,Duration=Math.Max(.06,duration),StartPhase=Math.Max(0,Math.Min(1,startPhase)),Serial=++serial};
        }
        internal sealed class Sample{public string Group,Clip,Token;public double Phase;public float Weight;}
        internal System.Collections.Generic.IEnumerable<Sample> Samples(double now)
        {
            var expired=new System.Collections.Generic.List<string>();
            var samples=new System.Collections.Generic.List<Sample>();
            foreach(var p in pulses)
            {
                var e=now-p.Value.Start;
                if(e<0||e>=p.Value.Duration){expired.Add(p.Key);continue;}
                // Phase runs from StartPhase up to 1. For example, startPhase 0.5, duration 1 and
                // elapsed 0.5 give 0.75. Weight fades out over the last min(0.08, 20% of duration)
                // seconds, so at duration 1 and elapsed 0.96 it is 0.04/0.08 = 0.5.
                samples.Add(new Sample{Group=p.Key,Clip=p.Value.Clip,Phase=p.Value.StartPhase+(1-p.Value.StartPhase)*e/p.Value.Duration,Weight=(float)Math.Min(1,(p.Value.Duration-e)/Math.Min(.08,p.Value.Duration*.2)),Token=p.Key+":"+p.Value.Serial});
            }
            // Expired keys are removed after the loop, because a dictionary can't be changed while
            // it is being enumerated. A pulse whose start lies in the future is also dropped.
            foreach(var k in expired)pulses.Remove(k);
            return samples;
        }
        /// <summary>
        /// An exit motion plays only when there is a positive duration, and never for a boosted
        /// ice-end.
        /// </summary>
        internal static bool PlayExit(string kind,bool boosted,double duration)=>duration>0&&!(kind=="ice-end"&&boosted);
        /// <summary>
        /// The sear_end phase is not capped at 1. For example, entry 0.2, flame 1, exit 0.3 and
        /// elapsed 1.35 give (1.35-0.2-1)/0.3 = 0.5. The sear_loop result is seconds past entry
        /// rather than a fraction.
        /// </summary>
        internal static double FirePhase(double elapsed,double entry,double flame,double exit,bool started,bool ended,bool boostWaiting,out string id)
        {
            entry=Math.Max(.01,entry);exit=Math.Max(.01,exit);
            if(ended){id="sear_end";return Math.Max(0,(elapsed-entry-flame)/exit);}
            if((elapsed<entry||!started)||boostWaiting){id="sear_start";return Math.Max(0,Math.Min(1,elapsed/entry));}
            id="sear_loop";return Math.Max(0,elapsed-entry);
        }
        internal static void FilterCanceled(System.Collections.Generic.List<NativeMotionCandidate> observed,System.Collections.Generic.HashSet<string> canceled)
        {
            // Removes every candidate whose motion group is in the canceled set, changing the list
            // in place.
            observed.RemoveAll(c=>canceled.Contains(c.Motion.Group));
        }
        internal void Remove(string group){pulses.Remove(group);}
        internal void Clear(){pulses.Clear();}
    }
}
