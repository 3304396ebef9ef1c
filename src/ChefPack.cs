/*
 * Registers one extra CHEF skin whose mesh, motion, textures and identity come from hash-checked
 * files listed in assets.json beside the plugin. Awake stores the static instance and makes the
 * skin catalog wait on this class's SystemInitializer, so InitializeSkin runs and steps the
 * RegisterOne coroutine under a 45 second deadline, logging any exception rather than letting it
 * escape. RegisterOne fills the shared fields (manifest, nativeMesh, nativeMaterial,
 * fallbackMeshes) before PrepareTemplate reads them, then builds a material, SkinDefParams and
 * SkinDef and appends the skin to both the body and display controllers. SyncDisplaySkins
 * reapplies the display side on later load events, and OnDestroy removes the hooks and
 * registrations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using R2API;
using R2API.Utils;
using RoR2;
using RoR2.UI.MainMenu;
using Eclipse.AdvancedSkins;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using BepInEx;

namespace Valnetix.ChefCollection
{
    [BepInPlugin(Guid, "CHEF Skin Pack - Collection", Version)]
    [BepInDependency("com.bepis.r2api", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    public sealed partial class ChefPack : BaseUnityPlugin
    {
        /// <summary>
        /// One manifest entry: a bare file name next to the plugin and the lowercase hex SHA-256
        /// its bytes must match in ReadAsset.
        /// </summary>
        [Serializable]
        public sealed class AssetFile { public string file, sha256; }
        /// <summary>
        /// Deserialized by JsonUtility through its public fields; RegisterOne accepts it only with
        /// schema 1, the expected skinId, a revision and exactly 61 bone names.
        /// </summary>
        [Serializable]
        public sealed class AssetManifest { public int schema; public string skinId, revision, displayName; public AssetFile mesh, motion, albedo, normal, icon; public string[] nativeBoneNames; }

        public const string Guid = "valnetix.chef.collection";
        public const string Version = "0.2.0";
        /// <summary>
        /// Must equal both manifest.skinId and the motion bank's SkinId, and also names the SkinDef
        /// and the generated assets.
        /// </summary>
        private string SkinId = "ChefScuttler";
        private static ChefPack instance;
        private string folder;
        /// <summary>
        /// Absolute realtimeSinceStartup value after which CheckDeadline throws, which aborts
        /// registration.
        /// </summary>
        private float deadline;
        /// <summary>
        /// Set only at the very end of RegisterOne, so SyncDisplaySkins does nothing after a failed
        /// or skipped registration.
        /// </summary>
        private bool registered;
        private GameObject modelPrefab;
        private GameObject displayModelPrefab;
        private readonly List<IDisposable> registrations = new List<IDisposable>();
        /// <summary>
        /// Keyed by renderer name; every RendererNames entry gets one during RegisterOne, and the
        /// four accessory entries are later passed to ChefNativeVisuals.
        /// </summary>
        private readonly Dictionary<string, Mesh> fallbackMeshes = new Dictionary<string, Mesh>();
        /// <summary>
        /// Addressables handles are kept here so the loaded native assets stay referenced.
        /// </summary>
        private readonly List<AsyncOperationHandle> retainedAssets = new List<AsyncOperationHandle>();
        /// <summary>
        /// The first entry is the body renderer that gets the custom mesh; the rest are emptied,
        /// and code relies on this order through Skip(1).
        /// </summary>
        private static readonly string[] RendererNames = { "meshChef", "meshChefPizzaCutter", "meshlChefCleaver", "meshChefOven", "meshChefIceBox" };
        private Mesh nativeMesh;
        private Material nativeMaterial;
        private AssetManifest manifest;

        private void Awake()
        {
            instance = this; ChefNativeEvents.Install(); folder = Path.GetDirectoryName(Info.Location);
            // Makes the skin catalog's initializer depend on this class, so the new SkinDef is in
            // the controllers before the catalog is built.
            SystemInitializerInjector.InjectDependency(typeof(RoR2.SkinCatalog), typeof(ChefPack));
            // Both events re-sync the display model, since it is used again after load and on each
            // main menu.
            RoR2Application.onLoad += SyncDisplaySkins;
            MainMenuController.OnMainMenuInitialised += SyncDisplaySkins;
        }

        [SystemInitializer(dependencies: new[] { typeof(BodyCatalog), typeof(SurvivorCatalog) })]
        private static System.Collections.IEnumerator InitializeSkin()
        {
            // Without a plugin instance, Awake never ran and there are no folder or fields to use.
            if (!instance)
            {
                yield break;
            }
            instance.deadline = Time.realtimeSinceStartup + 45.0f;
            var registration = instance.RegisterOne();
            // A yield return may not appear inside a try with a catch, so only MoveNext is guarded
            // and the yield stays outside; an exception ends registration while other startup work
            // continues.
            try
            {
                while (true)
                {
                    try { if (!registration.MoveNext()) break; }
                    catch (Exception error) { instance.Logger.LogError("CHEF_PACK_REGISTRATION_FAILED " + error); break; }
                    yield return registration.Current;
                }
            }
            finally { (registration as IDisposable)?.Dispose(); }
        }

        private void CheckDeadline()
        {
            if (Time.realtimeSinceStartup > deadline)
            {
                throw new TimeoutException("Chef asset loading timed out; other startup work continues.");
            }
        }

        private byte[] ReadAsset(AssetFile entry)
        {
            // Rejects any path part, so "sub/a.png" fails because GetFileName gives "a.png", and
            // requires a 64-character hash, the hex length of SHA-256.
            if (entry == null || string.IsNullOrWhiteSpace(entry.file) ||
                Path.GetFileName(entry.file) != entry.file || entry.file.Contains("..") ||
                entry.sha256 == null || entry.sha256.Length != 64)
            {
                throw new InvalidDataException("Invalid character asset manifest entry");
            }
            var path = Path.Combine(folder, entry.file);
            // 64 << 20 is 67,108,864 bytes, so files above 64 MiB are refused before being read.
            if (new FileInfo(path).Length > 64 << 20) { throw new InvalidDataException("Chef asset too large"); }
            var bytes = File.ReadAllBytes(path);
            using (var sha = SHA256.Create())
            {
                // BitConverter gives "AB-CD-…"; removing dashes and lowering makes 64 lowercase
                // hex characters, compared case-sensitively, so the manifest hash must also be
                // lowercase.
                if (BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant() != entry.sha256)
                {
                    throw new InvalidDataException("Chef asset hash mismatch: " + entry.file);
                }
            }
            return bytes;
        }

        /// <summary>
        /// Looks only at direct children of the model, and throws instead of returning null when
        /// the child or its SkinnedMeshRenderer is missing.
        /// </summary>
        private static SkinnedMeshRenderer ExactRenderer(GameObject model, string name)
        {
            var tr = model.transform.Find(name);
            if (!tr || !tr.GetComponent<SkinnedMeshRenderer>()) { throw new InvalidOperationException("Missing scoped CHEF renderer " + name); }
            return tr.GetComponent<SkinnedMeshRenderer>();
        }

        private void PrepareTemplate(GameObject model)
        {
            var platformTemplate = model.GetComponent<AdvancedSkinModel>();
            // A model that already holds a native snapshot is only prepared again, so repeat calls
            // from SyncDisplaySkins do not recapture from an already modified renderer.
            if (platformTemplate && platformTemplate.HasNativeSnapshot) { platformTemplate.Prepare(); return; }
            var renderer = ExactRenderer(model, "meshChef");
            var anim = model.GetComponent<Animator>();
            // The renderer must sit at the origin (within 0.01 units), scaled 100 on each axis
            // (squared error at most 0.01) and rotated within 0.1 degrees of -90 on X.
            if ((renderer.transform.localScale - Vector3.one * 100f).sqrMagnitude > 0.01f ||
                Quaternion.Angle(renderer.transform.localRotation, Quaternion.Euler(-90f, 0f, 0f)) > 0.1f ||
                renderer.transform.localPosition.sqrMagnitude > 0.0001f)
            {
                throw new InvalidOperationException("CHEF renderer conversion contract changed");
            }
            // Bones are checked slot by slot against the manifest names, so a reordered or renamed
            // skeleton is rejected even with the same count.
            if (!anim || renderer.bones.Length != manifest.nativeBoneNames.Length)
            {
                throw new InvalidOperationException("Chef requires the original CHEF skeleton");
            }
            for (var i = 0; i < renderer.bones.Length; i++)
                if (!renderer.bones[i] || renderer.bones[i].name != manifest.nativeBoneNames[i])
                    throw new InvalidOperationException("Native bone slot mismatch " + i);
            var binding = model.GetComponent<AdvancedSkinModel>();
            if (!binding) { binding = model.AddComponent<AdvancedSkinModel>(); }
            // Reads nativeMesh and nativeMaterial, so this must run after RegisterOne has resolved
            // them.
            binding.CaptureNativeTemplate(renderer, anim, nativeMesh, new[] { nativeMaterial });
            binding.Prepare();
        }

        private System.Collections.IEnumerator RegisterOne()
        {
            // A missing or malformed assets.json throws here and is logged by InitializeSkin.
            manifest = JsonUtility.FromJson<AssetManifest>(File.ReadAllText(Path.Combine(folder, "assets.json")));
            if (manifest == null || manifest.schema != 1 || manifest.skinId != SkinId ||
                string.IsNullOrWhiteSpace(manifest.revision) ||
                manifest.nativeBoneNames == null || manifest.nativeBoneNames.Length != 61)
            { throw new InvalidDataException("Invalid character asset identity"); }
            MotionBank motion;
            using (var stream = new MemoryStream(ReadAsset(manifest.motion), false)) { motion = MotionBank.Read(stream); }
            if (motion.SkinId != SkinId) { throw new InvalidDataException("Motion identity mismatch"); }
            motion.Find("idle"); motion.Find("scuttle");
            motion.Find("claw_grip_proof");
            Mesh skinMesh;
            using (var stream = new MemoryStream(ReadAsset(manifest.mesh), false))
            { skinMesh = SkinMesh.Read(stream, motion); }
            // The 2x2 size is replaced by LoadImage; albedo is sampled as sRGB (linear false),
            // while the normal map below is linear data.
            var albedo = new Texture2D(2, 2, TextureFormat.RGBA32, true, false)
            {
                name = "ChefPackAlbedo", filterMode = FilterMode.Bilinear, anisoLevel = 4
            };
            if (!albedo.LoadImage(ReadAsset(manifest.albedo), false))
            {
                throw new InvalidDataException("Invalid character albedo");
            }
            // Tangents are recomputed so the normal texture set on the material has a basis to
            // work in.
            skinMesh.RecalculateTangents();
            var normal = new Texture2D(2, 2, TextureFormat.RGBA32, true, true)
            {
                name = SkinId + "Normal", filterMode = FilterMode.Trilinear, anisoLevel = 4
            };
            if (!normal.LoadImage(ReadAsset(manifest.normal), false)) { throw new InvalidDataException("Invalid CHEF normal texture"); }
            var portrait = new Texture2D(2, 2, TextureFormat.RGBA32, false, false) { name = SkinId + "Portrait" };
            if (!portrait.LoadImage(ReadAsset(manifest.icon), false)) { throw new InvalidDataException("Invalid CHEF portrait"); }
            var body = BodyCatalog.FindBodyPrefab("ChefBody");
            if (!body || !body.GetComponent<ModelLocator>()) { throw new InvalidOperationException("CHEF body unavailable"); }
            modelPrefab = body.GetComponent<ModelLocator>().modelTransform.gameObject;
            var controller = modelPrefab.GetComponent<ModelSkinController>();
            if (!controller || controller.skins == null || controller.skins.Length == 0) { throw new InvalidOperationException("Native CHEF skins unavailable"); }
            // If a skin with this name already exists the coroutine ends quietly, leaving
            // registered false.
            if (controller.skins.Any(s => s && s.name == SkinId)) { yield break; }
            var baseSkin = controller.skins[0];
            var baseParams = baseSkin.skinDefParams;
            // The base skin's parameters may be reachable only by address; each such load is
            // polled once per frame with the deadline checked.
            if (!baseParams && baseSkin.skinDefParamsAddress != null && baseSkin.skinDefParamsAddress.RuntimeKeyIsValid())
            {
                var paramOperation = Addressables.LoadAssetAsync<SkinDefParams>(baseSkin.skinDefParamsAddress.RuntimeKey);
                retainedAssets.Add(paramOperation);
                while (!paramOperation.IsDone) { CheckDeadline(); yield return null; }
                baseParams = paramOperation.Result;
            }
            if (!baseParams) { throw new InvalidOperationException("Native skin parameters unavailable"); }
            var nativeRenderers = modelPrefab.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            // Single throws unless exactly one renderer in the model is named meshChef.
            var target = nativeRenderers.Single(r => r.name == "meshChef");
            var meshReplacement = baseParams.meshReplacements.FirstOrDefault(r => r.renderer == target);
            nativeMesh = meshReplacement.mesh;
            if (!nativeMesh && meshReplacement.meshAddress != null && meshReplacement.meshAddress.RuntimeKeyIsValid())
            {
                var operation = Addressables.LoadAssetAsync<Mesh>(meshReplacement.meshAddress.RuntimeKey);
                retainedAssets.Add(operation);
                while (!operation.IsDone) { CheckDeadline(); yield return null; }
                nativeMesh = operation.Result;
            }
            // Native mesh is resolved in order: direct replacement, addressed replacement, then
            // the renderer's own shared mesh.
            if (!nativeMesh) { nativeMesh = target.sharedMesh; }
            // 61 bind poses matches the 61 bone names the manifest must list.
            if (!nativeMesh || nativeMesh.bindposes.Length != 61) { throw new InvalidOperationException("Native fallback mesh invalid"); }
            var rendererInfo = baseParams.rendererInfos.First(r => r.renderer == target);
            nativeMaterial = rendererInfo.defaultMaterial;
            if (!nativeMaterial && rendererInfo.defaultMaterialAddress != null && rendererInfo.defaultMaterialAddress.RuntimeKeyIsValid())
            {
                var operation = Addressables.LoadAssetAsync<Material>(rendererInfo.defaultMaterialAddress.RuntimeKey);
                retainedAssets.Add(operation);
                while (!operation.IsDone) { CheckDeadline(); yield return null; }
                nativeMaterial = operation.Result;
            }
            if (!nativeMaterial || !nativeMaterial.shader) { throw new InvalidOperationException("Native fallback material invalid"); }
            // Each listed renderer gets a fallback mesh by the same three-step order; First throws
            // when the base parameters have no replacement entry for that renderer.
            foreach (var rendererName in RendererNames)
            {
                var nativeRenderer = ExactRenderer(modelPrefab, rendererName);
                var replacement = baseParams.meshReplacements.First(r => r.renderer == nativeRenderer);
                var fallback = replacement.mesh;
                if (!fallback && replacement.meshAddress != null && replacement.meshAddress.RuntimeKeyIsValid())
                {
                    var operation = Addressables.LoadAssetAsync<Mesh>(replacement.meshAddress.RuntimeKey);
                    retainedAssets.Add(operation);
                    while (!operation.IsDone) { CheckDeadline(); yield return null; }
                    fallback = operation.Result;
                }
                if (!fallback) { fallback = nativeRenderer.sharedMesh; }
                if (!fallback || fallback.bindposes.Length != 61)
                    throw new InvalidOperationException("Missing fallback mesh " + rendererName);
                fallbackMeshes.Add(rendererName, fallback);
            }
            SurvivorDef survivor = SurvivorCatalog.FindSurvivorDefFromBody(body);
            if (!survivor || !survivor.displayPrefab) { throw new InvalidOperationException("CHEF display unavailable"); }
            var display = survivor.displayPrefab.GetComponentInChildren<CharacterModel>(true);
            if (!display) { throw new InvalidOperationException("CHEF display model unavailable"); }
            displayModelPrefab = display.gameObject;
            // Both the in-game model and the character-select display get the native template
            // before any skin data is attached.
            PrepareTemplate(modelPrefab); PrepareTemplate(displayModelPrefab);
            // A display without a controller gets one, so the skin list can be copied to it below.
            var displaySkins = display.GetComponent<ModelSkinController>() ?? display.gameObject.AddComponent<ModelSkinController>();

            // Copying the native material keeps its shader and other settings; only the listed
            // properties are overridden.
            var material = new Material(nativeMaterial) { name = "mat" + SkinId };
            material.SetTexture("_MainTex", albedo); material.SetColor("_Color", Color.white);
            // Cull mode 0 turns culling off, so both faces of each triangle draw.
            if (material.HasProperty("_Cull")) { material.SetInt("_Cull", 0); }
            material.SetTexture("_NormalTex", normal); material.SetFloat("_NormalStrength", .7f);
            material.SetFloat("_Smoothness", .16f); material.SetFloat("_SpecularStrength", .15f); material.SetFloat("_SpecularExponent", 8f);
            // Emission, flowmap, forced specular and limb removal are switched off so only the new
            // textures shape the surface.
            material.SetFloat("_EmPower", 0); material.SetTexture("_EmTex", Texture2D.blackTexture);
            material.DisableKeyword("FLOWMAP"); material.SetFloat("_FlowmapOn", 0);
            material.SetFloat("_FlowEmissionStrength", 0); material.DisableKeyword("FORCE_SPEC"); material.SetFloat("_ForceSpecOn", 0);
            material.DisableKeyword("LIMBREMOVAL"); material.SetFloat("_LimbRemovalOn", 0);
            AdvancedSkinRegistry.Register(new AdvancedSkinDefinition {
                Mesh = skinMesh, Motion = motion, FallbackClip = "idle",
                AirTransitionSeconds = 0f,
                CreateEffects = renderer => new ChefEffects(renderer),
                CreateMotionSource = (animator, bank) => new ChefMotion(animator, bank)
            });
            // A mesh with no vertices or triangles, used to hide the four accessory renderers.
            var empty = new Mesh { name = SkinId + "EmptyNativeVisuals" }; empty.vertices = new Vector3[0]; empty.triangles = new int[0];
            foreach (var model in new[] { modelPrefab, displayModelPrefab })
            {
                var visuals = model.AddComponent<ChefNativeVisuals>();
                var skinned = ExactRenderer(model, "meshChef");
                // Skip(1) drops meshChef, leaving four renderers whose fallback meshes are listed
                // in the same order, so entries pair by index.
                var empties = RendererNames.Skip(1).Select(n => ExactRenderer(model, n)).ToArray();
                visuals.Configure(skinned, skinMesh, empty, empties, RendererNames.Skip(1).Select(n => fallbackMeshes[n]).ToArray());
            }
            rendererInfo.defaultMaterial = material;
            // The address is replaced by an empty reference, leaving the material set directly
            // above.
            rendererInfo.defaultMaterialAddress = new AssetReferenceT<Material>("");
            var skinParams = ScriptableObject.CreateInstance<SkinDefParams>();
            skinParams.rendererInfos = new[] { rendererInfo };
            // meshChef receives the custom mesh and every other listed renderer receives the empty
            // mesh.
            skinParams.meshReplacements = RendererNames.Select(n =>
            {
                return new SkinDefParams.MeshReplacement {
                    renderer = ExactRenderer(modelPrefab, n),
                    mesh = n == "meshChef" ? skinMesh : empty,
                    meshAddress = new AssetReferenceT<Mesh>("")
                };
            }).ToArray();
            var skinDef = ScriptableObject.CreateInstance<SkinDef>();
            skinDef.name = SkinId;
            // With SkinId "ChefScuttler" the token is "CHEFSCUTTLER_NAME", mapped to the
            // manifest's display name.
            skinDef.nameToken = SkinId.ToUpperInvariant() + "_NAME";
            LanguageAPI.Add(skinDef.nameToken, manifest.displayName);
            // A null unlockable leaves the skin available without unlocking, built on top of the
            // first native skin.
            skinDef.unlockableDef = null; skinDef.rootObject = modelPrefab; skinDef.baseSkins = new[] { baseSkin }; skinDef.skinDefParams = skinParams;
            // The sprite spans the whole portrait with its pivot at the centre.
            skinDef.icon = Sprite.Create(portrait, new Rect(0, 0, portrait.width, portrait.height), new Vector2(.5f, .5f));
            registrations.Add(AdvancedSkinApplications.Register(skinDef, skinMesh));
            // The new skin is appended, so its index is one past every existing skin; the display
            // gets a copy of the array.
            var skins = controller.skins.Concat(new[] { skinDef }).ToArray();
            controller.skins = skins;
            displaySkins.skins = (SkinDef[])skins.Clone();
            registered = true;
            Logger.LogInfo("CHEF_PACK_REGISTERED skin=" + SkinId + " revision=" + manifest.revision +
                " customBones=" + motion.Bones.Length + " unlocked=true audio=not_integrated items=uncalibrated gameplay=untested skills=authored_motion_native_effects_playtest");
        }

        private void SyncDisplaySkins()
        {
            // Does nothing until RegisterOne has finished, because the template fields it needs
            // are set there.
            if (!registered) { return; }
            try
            {
                if (!displayModelPrefab) { throw new InvalidOperationException("Prepared character display was destroyed"); }
                PrepareTemplate(displayModelPrefab);
                var skins = displayModelPrefab.GetComponent<ModelSkinController>();
                if (!skins) { throw new InvalidOperationException("Prepared character display controller was removed"); }
                // The display's skin list is replaced with a copy of the body controller's list so
                // both offer the same skins.
                skins.skins = (SkinDef[])modelPrefab.GetComponent<ModelSkinController>().skins.Clone();
            }
            catch (Exception error) { Logger.LogError("CHEF_PACK_DISPLAY_FAILED " + error); }
        }

        private void OnDestroy()
        {
            ChefNativeEvents.Uninstall();
            RoR2Application.onLoad -= SyncDisplaySkins;
            MainMenuController.OnMainMenuInitialised -= SyncDisplaySkins;
            // Disposing each registration removes the skin application added in RegisterOne.
            foreach (var registration in registrations) { registration.Dispose(); }
            registrations.Clear();
            // Clears the static only if it still points here, so another live instance is left in
            // place.
            if (instance == this) { instance = null; }
        }
    }
}
