// Stand-in for the game (RoR2 and EntityStates): the types and members that the plugin calls, the CHEF body,
// its display and base skin, the CHEF states that run their hooks, and the start-up that loads them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EntityStates;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Object = UnityEngine.Object;

namespace RoR2
{
    public sealed class BuffDef : ScriptableObject { }

    public sealed class UnlockableDef : ScriptableObject { }

    public static class DLC2Content
    {
        public static class Buffs
        {
            public static readonly BuffDef Boosted = new BuffDef { name = "bdBoosted" },
                boostedFireEffect = new BuffDef { name = "bdBoostedFireEffect" }, boostedFrostEffect = new BuffDef { name = "bdBoostedFrostEffect" };
        }
    }

    public sealed class CharacterBody : MonoBehaviour
    {
        readonly List<BuffDef> buffs = new List<BuffDef>();
        public bool isSprinting;
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public bool HasBuff(BuffDef buff) => buffs.Contains(buff);
        public void AddBuff(BuffDef buff) => buffs.Add(buff);
    }

    public sealed class ModelLocator : MonoBehaviour { public Transform modelTransform; }

    public sealed class HealthComponent : MonoBehaviour
    {
        public float health = 100;
        public bool alive => health > 0;
    }

    public sealed class CharacterMotor : MonoBehaviour
    {
        public bool isGrounded = true;
        public Vector3 velocity;
    }

    public sealed class ChefController : MonoBehaviour { public bool cleaversAway; }

    public sealed class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public EntityState state;
        /// <summary>
        /// The old state exits, then the new one is given this machine and enters.
        /// </summary>
        public void SetState(EntityState next)
        {
            state?.OnExit();
            next.outer = this; state = next;
            next.OnEnter();
        }
        /// <summary>
        /// The state's fixed step runs once a frame here.
        /// </summary>
        void Update() => state?.FixedUpdate();
    }

    public sealed class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo
        {
            public SkinnedMeshRenderer renderer;
            public Material defaultMaterial;
            public AssetReferenceT<Material> defaultMaterialAddress;
        }
        public CharacterBody body;
    }

    public sealed class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins;
        /// <summary>
        /// Puts the skin's meshes and materials on this model's renderers of the same names; its
        /// parameters are loaded by address when the skin does not hold them.
        /// </summary>
        public void ApplySkin(int skinIndex)
        {
            var skin = skins[skinIndex];
            var parameters = skin.skinDefParams ? skin.skinDefParams : Addressables.LoadAssetAsync<SkinDefParams>(skin.skinDefParamsAddress.RuntimeKey).Result;
            foreach (var replacement in parameters.meshReplacements) Part(replacement.renderer).sharedMesh = replacement.mesh;
            foreach (var info in parameters.rendererInfos) Part(info.renderer).sharedMaterial = info.defaultMaterial;
        }
        SkinnedMeshRenderer Part(SkinnedMeshRenderer renderer) => transform.Find(renderer.name).GetComponent<SkinnedMeshRenderer>();
    }

    public sealed class SkinDef : ScriptableObject
    {
        public string nameToken;
        public SkinDefParams skinDefParams;
        public AssetReferenceT<SkinDefParams> skinDefParamsAddress;
        public UnlockableDef unlockableDef;
        public GameObject rootObject;
        public SkinDef[] baseSkins;
        public Sprite icon;
    }

    public sealed class SkinDefParams : ScriptableObject
    {
        public struct MeshReplacement
        {
            public SkinnedMeshRenderer renderer;
            public Mesh mesh;
            public AssetReferenceT<Mesh> meshAddress;
        }
        public MeshReplacement[] meshReplacements;
        public CharacterModel.RendererInfo[] rendererInfos;
    }

    public sealed class SurvivorDef : ScriptableObject { public GameObject bodyPrefab, displayPrefab; }

    /// <summary>
    /// Marks a static method that the start-up runs once the initializers of its dependency types
    /// have run.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class SystemInitializerAttribute : Attribute
    {
        /// <summary>
        /// Dependencies added to a type's initializers from outside.
        /// </summary>
        internal static readonly Dictionary<Type, List<Type>> injected = new Dictionary<Type, List<Type>>();
        public readonly Type[] dependencies;
        public SystemInitializerAttribute(params Type[] dependencies) { this.dependencies = dependencies; }
    }

    public static class BodyCatalog
    {
        static GameObject[] bodies = new GameObject[0];
        [SystemInitializer]
        static void Init() => bodies = ContentManager.bodyPrefabs;
        public static GameObject FindBodyPrefab(string name) => bodies.FirstOrDefault(b => b.name == name);
    }

    public static class SurvivorCatalog
    {
        static SurvivorDef[] survivors = new SurvivorDef[0];
        [SystemInitializer(typeof(BodyCatalog))]
        static void Init() => survivors = ContentManager.survivorDefs;
        public static SurvivorDef FindSurvivorDefFromBody(GameObject body) => survivors.FirstOrDefault(s => s.bodyPrefab == body);
    }

    public static class SkinCatalog
    {
        /// <summary>
        /// Every skin of every body's model, as it stood when the catalog was built.
        /// </summary>
        public static SkinDef[] allSkinDefs = new SkinDef[0];
        [SystemInitializer(typeof(BodyCatalog))]
        static void Init() => allSkinDefs = ContentManager.bodyPrefabs.SelectMany(b => b.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>().skins).ToArray();
    }

    public static class Language
    {
        internal static readonly Dictionary<string, string> strings = new Dictionary<string, string>();
        public static string GetString(string token) => strings.TryGetValue(token, out var text) ? text : token;
    }

    public static class RoR2Application
    {
        public static event Action onLoad;
        /// <summary>
        /// The game's start-up: loads the content, runs every [SystemInitializer] method of the
        /// game, then of the plugins that reference it, once all initializers of its dependency
        /// types have run, stepping coroutines to their end, then fires onLoad.
        /// </summary>
        public static void Start()
        {
            ContentManager.Load();
            var game = typeof(RoR2Application).Assembly;
            var pending = AppDomain.CurrentDomain.GetAssemblies().Where(a => a == game || a.GetReferencedAssemblies().Any(r => r.Name == game.GetName().Name))
                .OrderBy(a => a != game).SelectMany(a => a.GetTypes()).SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(m => m.IsDefined(typeof(SystemInitializerAttribute))).ToList();
            while (pending.Count > 0)
            {
                // First throws when what is left waits on itself.
                var next = pending.First(m => Dependencies(m).All(d => pending.All(p => p.DeclaringType != d)));
                pending.Remove(next);
                if (next.Invoke(null, null) is IEnumerator steps) while (steps.MoveNext()) { }
            }
            onLoad?.Invoke();
        }
        static IEnumerable<Type> Dependencies(MethodInfo initializer) => initializer.GetCustomAttribute<SystemInitializerAttribute>().dependencies
            .Concat(SystemInitializerAttribute.injected.TryGetValue(initializer.DeclaringType, out var more) ? more : new List<Type>());
    }

    /// <summary>
    /// Builds the game's content afresh at each start-up: the CHEF body, its display, survivor,
    /// base skin and strings.
    /// </summary>
    static class ContentManager
    {
        internal static GameObject[] bodyPrefabs = new GameObject[0];
        internal static SurvivorDef[] survivorDefs = new SurvivorDef[0];
        static readonly string[] RendererNames = { "meshChef", "meshChefPizzaCutter", "meshlChefCleaver", "meshChefOven", "meshChefIceBox" };
        const string BoneNames = "ROOT base pelvis stomach chest neck head jaw hat hat.end oven ovenDoor iceBox iceBoxLid " +
            "clavicle.l upperArm.l lowerArm.l hand.l finger1.1.l finger1.2.l finger2.1.l finger2.2.l thumb.1.l thumb.2.l thigh.l calf.l foot.l toe.l " +
            "clavicle.r upperArm.r lowerArm.r hand.r finger1.1.r finger1.2.r finger2.1.r finger2.2.r thumb.1.r thumb.2.r thigh.r calf.r foot.r toe.r " +
            "pizzaCutter pizzaCutter.end cleaver cleaver.end skirt.1 skirt.2 skirt.3 skirt.4 skirt.5 skirt.6 apron.1 apron.2 apron.3 apron.4 " +
            "eye.l eye.r muzzleFlame muzzleGlaze muzzleIce";

        internal static void Load()
        {
            foreach (var old in bodyPrefabs.Concat(survivorDefs.Select(s => s.displayPrefab))) Object.Destroy(old);
            Language.strings.Clear();
            var material = new Material(new Shader { name = "Standard" }) { name = "matChef" };
            material.SetColor("_Color", new Color(.9f, .9f, .9f)); material.SetInt("_Cull", 2);
            // Unlike the game's CHEF meshes, these have no vertices. Each carries only a name and
            // 61 identity bind poses, one for each of the 61 names in BoneNames.
            var meshes = RendererNames.Select(n => new Mesh { name = n, bindposes = Enumerable.Repeat(System.Numerics.Matrix4x4.Identity, 61).ToArray() }).ToArray();
            var body = new GameObject("ChefBody");
            var characterBody = body.AddComponent<CharacterBody>();
            body.AddComponent<HealthComponent>(); body.AddComponent<CharacterMotor>(); body.AddComponent<ChefController>();
            body.AddComponent<EntityStateMachine>().customName = "Body"; body.AddComponent<EntityStateMachine>().customName = "Weapon";
            var model = Model(characterBody, meshes, material);
            model.transform.parent = body.transform;
            body.AddComponent<ModelLocator>().modelTransform = model.transform;
            var display = new GameObject("ChefDisplay");
            Model(null, meshes, material).transform.parent = display.transform;
            var renderers = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            Addressables.catalog["skinChefDefault_params"] = new SkinDefParams
            {
                name = "skinChefDefault_params",
                meshReplacements = renderers.Select(r => new SkinDefParams.MeshReplacement { renderer = r, mesh = r.sharedMesh }).ToArray(),
                rendererInfos = new[] { new CharacterModel.RendererInfo { renderer = renderers[0], defaultMaterial = material } }
            };
            var skin = new SkinDef { name = "skinChefDefault", nameToken = "SKIN_CHEF_DEFAULT_NAME", rootObject = model, skinDefParamsAddress = new AssetReferenceT<SkinDefParams>("skinChefDefault_params") };
            foreach (var controller in new[] { body, display }.Select(g => g.GetComponentInChildren<ModelSkinController>(true))) controller.skins = new[] { skin };
            Language.strings[skin.nameToken] = "Default";
            bodyPrefabs = new[] { body };
            survivorDefs = new[] { new SurvivorDef { name = "Chef", bodyPrefab = body, displayPrefab = display } };
        }

        /// <summary>
        /// A CHEF model: animator, character model, skin controller, the 61-bone skeleton and the
        /// five renderers, meshChef at scale 100 turned -90 degrees about x.
        /// </summary>
        static GameObject Model(CharacterBody body, Mesh[] meshes, Material material)
        {
            var model = new GameObject("mdlChef");
            var animator = model.AddComponent<Animator>();
            foreach (var layer in new[] { "Base Layer", "Gesture, Additive", "Gesture, Override", "AimYaw", "AimPitch" }) animator.layers.Add(new Animator.Layer { name = layer });
            animator.layers[3].current = new Animator.State("YawControl"); animator.layers[4].current = new Animator.State("PitchControl");
            animator.SetFloat("aimYawCycle", .5f); animator.SetFloat("aimPitchCycle", .5f);
            model.AddComponent<CharacterModel>().body = body;
            model.AddComponent<ModelSkinController>();
            var bones = BoneNames.Split(' ').Select(n => Child(model, n)).ToArray();
            for (var i = 0; i < RendererNames.Length; i++)
            {
                var renderer = Child(model, RendererNames[i]).gameObject.AddComponent<SkinnedMeshRenderer>();
                renderer.sharedMesh = meshes[i]; renderer.bones = bones;
            }
            var meshChef = model.transform.Find("meshChef");
            meshChef.localScale = Vector3.one * 100; meshChef.localRotation = Quaternion.Euler(-90, 0, 0);
            meshChef.GetComponent<SkinnedMeshRenderer>().sharedMaterial = material;
            return model;
        }

        static Transform Child(GameObject parent, string name)
        {
            var child = new GameObject(name).transform;
            child.parent = parent.transform;
            return child;
        }
    }
}

namespace RoR2.UI.MainMenu
{
    public sealed class MainMenuController : MonoBehaviour
    {
        public static event Action OnMainMenuInitialised;
        void Awake() => OnMainMenuInitialised?.Invoke();
    }
}

namespace RoR2.Audio
{
    /// <summary>
    /// Holds the namespace; nothing of it is called.
    /// </summary>
    internal static class Namespace { }
}

namespace EntityStates
{
    public class EntityState
    {
        public RoR2.EntityStateMachine outer;
        public float fixedAge;
        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        /// <summary>
        /// The game's EntityState adds Time.fixedDeltaTime here. This stub adds Time.deltaTime and
        /// is stepped once a frame.
        /// </summary>
        public virtual void FixedUpdate() => fixedAge += Time.deltaTime;
    }
}

namespace EntityStates.Chef
{
    using Hooks = On.EntityStates.Chef;

    public class Dice : EntityState
    {
        public bool hasBoost;
        public float duration = .45f;
        /// <summary>
        /// Entering only runs the PlayThrowAnims hook chain around an empty body and skips
        /// base.OnEnter. The game's Dice also throws its cleaver.
        /// </summary>
        public override void OnEnter() => PlayThrowAnims(duration);
        public void PlayThrowAnims(float duration) => Hooks.Dice.WrapPlayThrowAnims((self, d) => { })(this, duration);
    }

    /// <summary>
    /// The flamethrower starts after the entry time and ends after its own duration.
    /// </summary>
    public class Sear : EntityState
    {
        public bool hasBoost, flamethrowerStarted, flamethrowerEnded, allBoostProjectilesFired;
        public float entryDuration = .25f, flamethrowerDuration = 2f, exitDuration = .4f, stopwatch;
        public override void OnEnter() => Hooks.Sear.WrapOnEnter(self => base.OnEnter())(this);
        public override void OnExit() => Hooks.Sear.WrapOnExit(self => base.OnExit())(this);
        /// <summary>
        /// The inner body is empty, so a hook that calls orig gets no fireball. The game's method
        /// fires a boosted fireball.
        /// </summary>
        public void FireBoostedFireball(string muzzle) => Hooks.Sear.WrapFireBoostedFireball((self, m) => { })(this, muzzle);
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            stopwatch += Time.deltaTime;
            flamethrowerStarted = stopwatch >= entryDuration;
            flamethrowerEnded = stopwatch >= entryDuration + flamethrowerDuration;
        }
    }

    public class IceBox : EntityState
    {
        public bool hasBoost;
        public float entryDuration = .35f, exitDuration = .5f;
        public override void OnEnter() => Hooks.IceBox.WrapOnEnter(self => base.OnEnter())(this);
        public override void OnExit() => Hooks.IceBox.WrapOnExit(self => base.OnExit())(this);
        public void FireBoostedIceCube() => Hooks.IceBox.WrapFireBoostedIceCube(self => { })(this);
    }

    public class Glaze : EntityState
    {
        public float duration = .8f;
        public override void OnEnter() => Hooks.Glaze.WrapOnEnter(self => base.OnEnter())(this);
        public void FireGrenade(string muzzle) => Hooks.Glaze.WrapFireGrenade((self, m) => { })(this, muzzle);
    }

    public class YesChef : EntityState
    {
        public float duration = 1.2f;
        public override void OnEnter() => Hooks.YesChef.WrapOnEnter(self => base.OnEnter())(this);
    }
}
