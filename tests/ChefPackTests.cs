using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using EntityStates;
using EntityStates.Chef;
using RoR2;
using RoR2.UI.MainMenu;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Valnetix.ChefCollection.Tests
{
    /// <summary>
    /// Loads ChefPack as the example does, starts the game, and keeps what is printed.
    /// </summary>
    sealed class Game : IDisposable
    {
        /// <summary>
        /// Kept so Dispose can put back whatever writer was active before the test.
        /// </summary>
        readonly TextWriter console = Console.Out;
        readonly StringWriter output = new StringWriter();
        internal readonly ChefPack Plugin;
        internal readonly GameObject Body;
        internal readonly Transform Model;
        /// <summary>
        /// With no folder the plugin location is left unset; with one, ChefPack is made to look
        /// like it loads from that folder, so its assets come from there.
        /// </summary>
        internal Game(string folder = null)
        {
            Console.SetOut(output);
            // Removed first so an entry left by an earlier test does not point at a deleted temp
            // folder.
            PluginInfo.Locations.Remove(typeof(ChefPack));
            if (folder != null) PluginInfo.Locations[typeof(ChefPack)] = Path.Combine(folder, "ChefPack.dll");
            // Output is redirected before this, because the plugin's Awake runs inside
            // AddComponent and may already log.
            Plugin = new GameObject("plugin").AddComponent<ChefPack>();
            RoR2Application.Start();
            Body = BodyCatalog.FindBodyPrefab("ChefBody");
            Model = Body.GetComponent<ModelLocator>().modelTransform;
        }
        internal string Log => output.ToString();
        internal ModelSkinController Skins => Model.GetComponent<ModelSkinController>();
        internal ModelSkinController DisplaySkins => SurvivorCatalog.FindSurvivorDefFromBody(Body).displayPrefab.GetComponentInChildren<ModelSkinController>(true);
        internal SkinnedMeshRenderer Renderer(string name) => Model.Find(name).GetComponent<SkinnedMeshRenderer>();
        /// <summary>
        /// Index 1 is the second EntityStateMachine on the body; all ability states in these tests
        /// are set on it.
        /// </summary>
        internal EntityStateMachine Weapon => Body.GetComponent<CharacterBody>().GetComponents<EntityStateMachine>()[1];
        internal T Part<T>() => Body.GetComponent<T>();
        /// <summary>
        /// Runs frames and returns the poses that the runtime logged meanwhile.
        /// </summary>
        internal string[] Frames(int count)
        {
            // The current length of the captured text marks where this call's output starts, so
            // poses logged earlier are not returned.
            var start = output.GetStringBuilder().Length;
            for (var i = 0; i < count; i++) Time.RunFrame(.1f);
            // Only ADVANCED_SKIN_POSE lines are kept, each cut to the text after the first ": "
            // and trimmed of a trailing carriage return. For example, "ADVANCED_SKIN_POSE x: death
            // death 1" becomes "death death 1".
            return output.ToString().Substring(start).Split('\n').Where(l => l.StartsWith("ADVANCED_SKIN_POSE")).Select(l => l.Substring(l.IndexOf(": ") + 2).Trim()).ToArray();
        }
        public void Dispose()
        {
            // Destroy sends OnDestroy to the plugin; if a test already destroyed it, this returns
            // at once because a destroyed object tests false.
            Object.Destroy(Plugin.gameObject);
            Console.SetOut(console);
        }
    }

    public class RegistrationTests
    {
        [Fact]
        public void StartUpRegistersTheSkinOnBodyAndDisplay()
        {
            using var game = new Game();
            var skin = game.Skins.skins.Last();
            // The added skin follows the body's existing default skin, and the display model is
            // expected to hold the same array contents.
            Assert.Equal(new[] { "skinChefDefault", "ChefScuttler" }, game.Skins.skins.Select(s => s.name));
            Assert.Equal(game.Skins.skins, game.DisplaySkins.skins);
            Assert.Equal("Scuttler", Language.GetString(skin.nameToken));
            Assert.Contains(skin, SkinCatalog.allSkinDefs);
            // The log line reports the skin, a revision and a count of 14 custom bones.
            Assert.Contains("CHEF_PACK_REGISTERED skin=ChefScuttler revision=1 customBones=14", game.Log);
        }

        [Fact]
        public void MainMenuCopiesTheBodySkinsToTheDisplay()
        {
            using var game = new Game();
            // The display is not updated here; the next line checks that the main menu's Awake
            // copies the changed list across.
            game.Skins.skins = game.Skins.skins.Append(ScriptableObject.CreateInstance<SkinDef>()).ToArray();
            new GameObject("menu").AddComponent<MainMenuController>();
            Assert.Equal(game.Skins.skins, game.DisplaySkins.skins);
        }

        [Fact]
        public void DestroyDetachesHooksRegistrationsAndEvents()
        {
            using var game = new Game();
            // After the plugin is gone, every later step checks that nothing it hooked still
            // reacts: no signals, no poses, no menu copy.
            Object.Destroy(game.Plugin.gameObject);
            var signals = new List<string>();
            ChefNativeEvents.Observed += s => signals.Add(s.Kind);
            game.Weapon.SetState(new Sear());
            game.Skins.ApplySkin(1);
            Assert.Empty(game.Frames(1));
            game.Skins.skins = game.Skins.skins.Take(1).ToArray();
            new GameObject("menu").AddComponent<MainMenuController>();
            // The display keeps both skins, so the menu no longer mirrors the body's one remaining
            // skin.
            Assert.Equal(2, game.DisplaySkins.skins.Length);
            Assert.Empty(signals);
        }

        [Theory]
        [InlineData("ChefScuttler.mesh", "t 0 5 3", "t 0 5 4", "Chef asset hash mismatch")]
        [InlineData("assets.json", "\"ChefScuttlerIcon.png\"", "\"../ChefScuttlerIcon.png\"", "Invalid character asset manifest entry")]
        public void BadAssetsAreRefusedAndAddNoSkin(string file, string from, string to, string error)
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            // Every built file with ChefScuttler in its name, plus the manifest, is copied so the
            // temp folder works as a complete asset folder before one file is changed.
            foreach (var asset in Directory.GetFiles(AppContext.BaseDirectory, "*ChefScuttler*").Append(Path.Combine(AppContext.BaseDirectory, "assets.json")))
                File.Copy(asset, Path.Combine(folder, Path.GetFileName(asset)));
            var path = Path.Combine(folder, file);
            // A plain text replace corrupts just one entry, so the failure comes from the hash
            // check or the manifest check alone.
            File.WriteAllText(path, File.ReadAllText(path).Replace(from, to));
            using var game = new Game(folder);
            Assert.Contains("CHEF_PACK_REGISTRATION_FAILED System.IO.InvalidDataException: " + error, game.Log);
            // Registration failing leaves only the default skin, on both the body and the display.
            Assert.Single(game.Skins.skins);
            Assert.Single(game.DisplaySkins.skins);
            Directory.Delete(folder, true);
        }
    }

    public class PlayTests
    {
        [Fact]
        public void AbilityStatesEmitTheirSignals()
        {
            using var game = new Game();
            var signals = new List<(string, float, bool)>();
            ChefNativeEvents.Observed += s => signals.Add((s.Kind, s.Duration, s.Boosted));
            game.Weapon.SetState(new Dice { hasBoost = true });
            var sear = new Sear();
            game.Weapon.SetState(sear); sear.FireBoostedFireball("MuzzleFlame");
            var ice = new IceBox { hasBoost = true };
            game.Weapon.SetState(ice); ice.FireBoostedIceCube();
            var glaze = new Glaze();
            game.Weapon.SetState(glaze); glaze.FireGrenade("MuzzleGlaze");
            game.Weapon.SetState(new YesChef());
            game.Weapon.SetState(new Sear { flamethrowerEnded = true });
            game.Weapon.SetState(new EntityState());
            // The signals follow the order of entering, firing and leaving states. fire-end comes
            // before ice-start, so leaving Sear sends it when IceBox replaces it. The last Sear,
            // already marked as ended, gives a zero-length fire-end when a plain EntityState
            // replaces it.
            Assert.Equal(new[] { ("throw", .45f, true), ("fire-start", 0f, false), ("fire-burst", .32f, false), ("fire-end", .4f, false),
                ("ice-start", 0f, false), ("ice-burst", .65f, true), ("ice-end", .5f, true), ("glaze", .8f, false), ("glaze-shot", .3f, false),
                ("yes-chef", 1.2f, false), ("fire-start", 0f, false), ("fire-end", 0f, false) }, signals);
        }

        [Fact]
        public void MotionFollowsTheBodyAndItsAbilities()
        {
            using var game = new Game();
            game.Skins.ApplySkin(1);
            // Each frame is 0.1 s, and the aim layers come with every pose.
            Assert.Equal(new[] { "base-idle idle 1, AimYaw aim_yaw 1, AimPitch aim_pitch 1" }, game.Frames(1));
            game.Part<CharacterMotor>().velocity = new Vector3(-3, 0, 0);
            // Moving along negative x gives a left strafe within three frames.
            Assert.Equal("base-gait strafe_left 1, AimYaw aim_yaw 1, AimPitch aim_pitch 1", game.Frames(3).Last());
            game.Part<CharacterMotor>().velocity = Vector3.zero;
            game.Frames(2);
            game.Weapon.SetState(new Dice { hasBoost = true });
            Assert.Contains("primary throw_boost 1", game.Frames(1).Single());
            game.Frames(5);
            game.Weapon.SetState(new Sear());
            // Over four frames Sear moves from its start clip to its loop, and only those two
            // secondary clips appear.
            Assert.Equal(new[] { "secondary sear_start 1", "secondary sear_loop 1" }, game.Frames(4).SelectMany(p => p.Split(", ")).Where(l => l.StartsWith("secondary")).Distinct());
            game.Weapon.SetState(new IceBox());
            Assert.Equal(new[] { "secondary icebox_start 1", "secondary icebox_loop 1" }, game.Frames(5).SelectMany(p => p.Split(", ")).Where(l => l.StartsWith("secondary")).Distinct());
            game.Weapon.SetState(new EntityState());
            // Leaving IceBox for a plain state plays its end clip on the next frame.
            Assert.Contains("secondary icebox_end 1", game.Frames(1).Single());
            game.Part<HealthComponent>().health = 0;
            // At zero health the death pose replaces all other layers.
            Assert.Equal(new[] { "death death 1" }, game.Frames(1));
        }

        [Fact]
        public void BoostTintsAndCleaversHideTheToolUntilTheSkinComesOff()
        {
            using var game = new Game();
            var renderer = game.Renderer("meshChef");
            game.Skins.ApplySkin(1);
            game.Frames(1);
            var tool = renderer.bones.Single(b => b.name == "Tool_R");
            game.Part<CharacterBody>().AddBuff(DLC2Content.Buffs.Boosted);
            game.Frames(1);
            // The tint moves toward the boosted colour over several frames and does not jump
            // there: the green channel goes from 0.945 to 0.890 across two frames.
            Assert.Equal("RGBA(1.000, 0.945, 0.870, 1.000)", renderer.sharedMaterial.GetColor("_Color").ToString());
            game.Frames(1);
            Assert.Equal("RGBA(1.000, 0.890, 0.740, 1.000)", renderer.sharedMaterial.GetColor("_Color").ToString());
            game.Part<CharacterBody>().AddBuff(DLC2Content.Buffs.boostedFrostEffect);
            game.Part<ChefController>().cleaversAway = true;
            game.Frames(1);
            // With the frost buff added, the colour swings to a blue tint, and the Tool_R bone is
            // scaled to zero while the cleavers are away.
            Assert.Equal("RGBA(0.805, 0.948, 1.000, 1.000)", renderer.sharedMaterial.GetColor("_Color").ToString());
            Assert.Equal(Vector3.zero, tool.localScale);
            game.Frames(1);
            game.Part<ChefController>().cleaversAway = false;
            game.Frames(1);
            Assert.Equal(Vector3.one, tool.localScale);
            game.Part<ChefController>().cleaversAway = true;
            game.Frames(2);
            // Taking the skin off restores the native material and the tool's scale even though
            // the cleavers are still away.
            game.Skins.ApplySkin(0);
            game.Frames(1);
            Assert.Equal("matChef", renderer.sharedMaterial.name);
            Assert.Equal(Vector3.one, tool.localScale);
        }

        [Fact]
        public void CompanionsGetTheirMeshesBackWhenTheSkinMeshLeaves()
        {
            using var game = new Game();
            var cleaver = game.Renderer("meshlChefCleaver");
            var native = cleaver.sharedMesh;
            game.Skins.ApplySkin(1);
            game.Frames(1);
            // Under the skin the cleaver renderer is given a mesh with no vertices.
            Assert.Empty(cleaver.sharedMesh.vertices);
            // Replacing the main mesh means the skin's mesh is gone, and the companion renderer is
            // expected to get back the exact mesh object it had before.
            game.Renderer("meshChef").sharedMesh = new Mesh();
            game.Frames(1);
            Assert.Same(native, cleaver.sharedMesh);
        }

        [Fact]
        public void RollCancelsTheActionsUntilANewSignal()
        {
            using var game = new Game();
            var animator = game.Model.GetComponent<Animator>();
            game.Skins.ApplySkin(1);
            // Layer 2's state alone produces the primary throw pose, without any signal.
            animator.layers[2].current = new Animator.State("FireDice");
            Assert.Contains("primary throw 1", game.Frames(1).Single());
            // The roll state on layer 0 clears the primary action, and it stays cleared after the
            // roll ends until a new Dice state sends a fresh signal.
            animator.layers[0].current = new Animator.State("RolyPoly", "Chef_RolyPoly");
            Assert.DoesNotContain("primary", Assert.Single(game.Frames(1)));
            animator.layers[0].current = new Animator.State("Idle");
            Assert.DoesNotContain("primary", Assert.Single(game.Frames(1)));
            game.Weapon.SetState(new Dice());
            Assert.Contains("primary throw 1", game.Frames(1).Single());
        }
    }

    public class TimelineTests
    {
        [Fact]
        public void PulsesReplaceExpireFadeAndIgnoreBadTriggers()
        {
            var timeline = new ChefActionTimeline();
            timeline.Trigger("primary", "throw", 1, 1);
            // The second primary trigger replaces the first. The glaze triggers with 0 and NaN as
            // their last two arguments leave no sample.
            timeline.Trigger("primary", "throw_boost", 1, .3);
            timeline.Trigger("glaze", "glaze", 1, 0);
            timeline.Trigger("glaze", "glaze", double.NaN, 1);
            var sample = Assert.Single(timeline.Samples(1.27));
            Assert.Equal("throw_boost", sample.Clip);
            // The expected phase 0.9 equals (1.27 − 1) / 0.3, and the weight has fallen to half
            // near the end.
            Assert.Equal(.9, sample.Phase, 3);
            Assert.Equal(.5f, sample.Weight, 3);
            // At 1.3 the replacing pulse has expired, so no channel samples.
            Assert.Empty(timeline.Samples(1.3));
        }

        [Theory]
        [InlineData(.1, false, false, "sear_start", .4)]
        [InlineData(1, false, true, "sear_start", 1)]
        [InlineData(1, false, false, "sear_loop", .75)]
        [InlineData(2.85, true, false, "sear_end", 1.5)]
        public void FirePhaseFollowsTheSearStages(double elapsed, bool ended, bool boostWaiting, string clip, double phase)
        {
            // With stages 0.25, 2 and 0.4, elapsed 0.1 gives 0.1 / 0.25 = 0.4 in the start clip,
            // and elapsed 2.85 after ending gives (2.85 − 0.25 − 2) / 0.4 = 1.5 in the end clip. A
            // waiting boost holds the start clip at 1.
            Assert.Equal(phase, ChefActionTimeline.FirePhase(elapsed, .25, 2, .4, true, ended, boostWaiting, out var id), 3);
            Assert.Equal(clip, id);
        }

        [Theory]
        [InlineData("fire-end", true, .4, true)]
        [InlineData("fire-end", false, 0, false)]
        [InlineData("ice-end", true, .5, false)]
        public void PlayExitSkipsEmptyAndBoostedIceExits(string kind, bool boosted, double duration, bool plays)
        {
            // A fire exit with zero duration is skipped, and an ice exit is skipped when boosted
            // even with a duration.
            Assert.Equal(plays, ChefActionTimeline.PlayExit(kind, boosted, duration));
        }
    }
}
