// The host's part: loads ChefPack as BepInEx would, starts the game, opens the main menu and lists the
// CHEF's skins, then wears the new skin through a short scripted session and puts the base skin back.
using System;
using System.Linq;
using EntityStates;
using EntityStates.Chef;
using RoR2;
using RoR2.UI.MainMenu;
using UnityEngine;
using Valnetix.ChefCollection;
using Object = UnityEngine.Object;

// The plugin component exists before the game's start-up, so anything it attaches to that start-up
// is already in place when the start-up runs.
var plugin = new GameObject("BepInEx_Manager").AddComponent<ChefPack>();
// Builds the CHEF content, runs the initializers in dependency order and then fires onLoad. Before
// this call the body and survivor lookups below find nothing and return null.
RoR2Application.Start();
new GameObject("MainMenu").AddComponent<MainMenuController>();

var body = BodyCatalog.FindBodyPrefab("ChefBody");
var model = body.GetComponent<ModelLocator>().modelTransform;
var skins = model.GetComponent<ModelSkinController>();
var display = SurvivorCatalog.FindSurvivorDefFromBody(body).displayPrefab.GetComponentInChildren<ModelSkinController>(true);
// A token with no registered string prints as the token itself, because Language.GetString falls
// back to the token.
foreach (var (what, controller) in new[] { ("body", skins), ("display", display) })
    Console.WriteLine(what + " skins: " + string.Join(", ", controller.skins.Select(s => s.name + " \"" + Language.GetString(s.nameToken) + "\"")));

var renderer = model.Find("meshChef").GetComponent<SkinnedMeshRenderer>();
var animator = model.GetComponent<Animator>();
// First throws if no machine is named Weapon. The body also carries a second machine, named Body.
var weapon = body.GetComponent<CharacterBody>().GetComponents<EntityStateMachine>().First(m => m.customName == "Weapon");
void Play(string step, int frames)
{
    Console.WriteLine("-- " + step);
    for (var i = 0; i < frames; i++) Time.RunFrame(.1f);
}

// Applies the last skin in the array. The base content holds only skinChefDefault, at index 0, so
// any higher index is a skin added after it.
skins.ApplySkin(skins.skins.Length - 1);
Play("standing", 2);
body.GetComponent<CharacterMotor>().velocity = new Vector3(0, 0, 3);
Play("walking", 3);
body.GetComponent<CharacterMotor>().velocity = Vector3.zero;
weapon.SetState(new Dice());
Play("Dice throw", 6);
// The machine's Update runs Sear's FixedUpdate once a frame. Sear reports the flamethrower started
// at a stopwatch of 0.25 and ended at 2.25, which is the 0.25 entry plus the 2 second duration.
weapon.SetState(new Sear());
Play("Sear held", 6);
// Replacing Sear with a plain state runs Sear's OnExit and its hooks. The plain state's own enter
// does nothing.
weapon.SetState(new EntityState());
Play("Sear released", 2);
animator.layers[0].current = new Animator.State("RolyPoly", "Chef_RolyPoly");
Play("roll", 2);
// Sets up a half-finished transition to Idle. Two steps further on, the transition is completed by
// making next the current state and clearing next.
animator.layers[0].next = new Animator.State("Idle");
animator.layers[0].transition = .5f;
Play("roll ending", 1);
animator.layers[0].current = animator.layers[0].next;
animator.layers[0].next = null;
body.GetComponent<CharacterBody>().AddBuff(DLC2Content.Buffs.Boosted);
Play("boosted", 3);
Console.WriteLine("tint " + renderer.sharedMaterial.GetColor("_Color"));
body.GetComponent<ChefController>().cleaversAway = true;
Play("cleavers away", 2);
// Tool_R is not one of the base skeleton's 61 bones. First finds it only while another skin's
// bones are on the renderer, and throws otherwise.
Console.WriteLine("Tool_R scale " + renderer.bones.First(b => b.name == "Tool_R").localScale);
body.GetComponent<ChefController>().cleaversAway = false;
Play("cleavers back", 1);
Console.WriteLine("Tool_R scale " + renderer.bones.First(b => b.name == "Tool_R").localScale);
// Zero health makes HealthComponent.alive false.
body.GetComponent<HealthComponent>().health = 0;
Play("dead", 3);
Console.WriteLine("tint " + renderer.sharedMaterial.GetColor("_Color"));
// Index 0 is skinChefDefault. Its params load by the skinChefDefault_params address and put back
// the original meshes and matChef.
skins.ApplySkin(0);
Play("base skin", 1);
Console.WriteLine("material " + renderer.sharedMaterial.name + " " + renderer.sharedMaterial.GetColor("_Color"));
Object.Destroy(plugin.gameObject);
