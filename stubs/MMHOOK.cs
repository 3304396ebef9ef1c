// Stand-in for MMHOOK's hooks on the game's CHEF states (On.EntityStates.Chef): each hooked method of the
// game's stand-in runs the attached hooks around its own body.
using System;
using System.Linq;

namespace On.EntityStates.Chef
{
    using Game = global::EntityStates.Chef;

    static class Hook
    {
        /// <summary>
        /// Wraps the method's own body in each attached hook, the last attached outermost, each
        /// given the rest of the chain as its orig.
        /// </summary>
        internal static TOrig Wrap<THook, TOrig>(THook hooks, TOrig orig, Func<THook, TOrig, TOrig> link) where THook : Delegate =>
            hooks == null ? orig : hooks.GetInvocationList().Cast<THook>().Aggregate(orig, (inner, hook) => link(hook, inner));
    }

    public static class Dice
    {
        public delegate void orig_PlayThrowAnims(Game.Dice self, float duration);
        public delegate void hook_PlayThrowAnims(orig_PlayThrowAnims orig, Game.Dice self, float duration);
        public static event hook_PlayThrowAnims PlayThrowAnims;
        internal static orig_PlayThrowAnims WrapPlayThrowAnims(orig_PlayThrowAnims orig) => Hook.Wrap(PlayThrowAnims, orig, (h, o) => (s, d) => h(o, s, d));
    }

    public static class Sear
    {
        public delegate void orig_OnEnter(Game.Sear self);
        public delegate void hook_OnEnter(orig_OnEnter orig, Game.Sear self);
        public delegate void orig_OnExit(Game.Sear self);
        public delegate void hook_OnExit(orig_OnExit orig, Game.Sear self);
        public delegate void orig_FireBoostedFireball(Game.Sear self, string muzzle);
        public delegate void hook_FireBoostedFireball(orig_FireBoostedFireball orig, Game.Sear self, string muzzle);
        public static event hook_OnEnter OnEnter;
        public static event hook_OnExit OnExit;
        public static event hook_FireBoostedFireball FireBoostedFireball;
        internal static orig_OnEnter WrapOnEnter(orig_OnEnter orig) => Hook.Wrap(OnEnter, orig, (h, o) => s => h(o, s));
        internal static orig_OnExit WrapOnExit(orig_OnExit orig) => Hook.Wrap(OnExit, orig, (h, o) => s => h(o, s));
        internal static orig_FireBoostedFireball WrapFireBoostedFireball(orig_FireBoostedFireball orig) => Hook.Wrap(FireBoostedFireball, orig, (h, o) => (s, m) => h(o, s, m));
    }

    public static class IceBox
    {
        public delegate void orig_OnEnter(Game.IceBox self);
        public delegate void hook_OnEnter(orig_OnEnter orig, Game.IceBox self);
        public delegate void orig_OnExit(Game.IceBox self);
        public delegate void hook_OnExit(orig_OnExit orig, Game.IceBox self);
        public delegate void orig_FireBoostedIceCube(Game.IceBox self);
        public delegate void hook_FireBoostedIceCube(orig_FireBoostedIceCube orig, Game.IceBox self);
        public static event hook_OnEnter OnEnter;
        public static event hook_OnExit OnExit;
        public static event hook_FireBoostedIceCube FireBoostedIceCube;
        internal static orig_OnEnter WrapOnEnter(orig_OnEnter orig) => Hook.Wrap(OnEnter, orig, (h, o) => s => h(o, s));
        internal static orig_OnExit WrapOnExit(orig_OnExit orig) => Hook.Wrap(OnExit, orig, (h, o) => s => h(o, s));
        internal static orig_FireBoostedIceCube WrapFireBoostedIceCube(orig_FireBoostedIceCube orig) => Hook.Wrap(FireBoostedIceCube, orig, (h, o) => s => h(o, s));
    }

    public static class Glaze
    {
        public delegate void orig_OnEnter(Game.Glaze self);
        public delegate void hook_OnEnter(orig_OnEnter orig, Game.Glaze self);
        public delegate void orig_FireGrenade(Game.Glaze self, string muzzle);
        public delegate void hook_FireGrenade(orig_FireGrenade orig, Game.Glaze self, string muzzle);
        public static event hook_OnEnter OnEnter;
        public static event hook_FireGrenade FireGrenade;
        internal static orig_OnEnter WrapOnEnter(orig_OnEnter orig) => Hook.Wrap(OnEnter, orig, (h, o) => s => h(o, s));
        internal static orig_FireGrenade WrapFireGrenade(orig_FireGrenade orig) => Hook.Wrap(FireGrenade, orig, (h, o) => (s, m) => h(o, s, m));
    }

    public static class YesChef
    {
        public delegate void orig_OnEnter(Game.YesChef self);
        public delegate void hook_OnEnter(orig_OnEnter orig, Game.YesChef self);
        public static event hook_OnEnter OnEnter;
        internal static orig_OnEnter WrapOnEnter(orig_OnEnter orig) => Hook.Wrap(OnEnter, orig, (h, o) => s => h(o, s));
    }
}
