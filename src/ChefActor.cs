/*
 * Maps a skin component to the character body that owns it and reports whether that body has any
 * of three boosted buffs.
 */
using Eclipse.AdvancedSkins;
using RoR2;
using UnityEngine;
namespace Valnetix.ChefCollection
{
    internal static class ChefActor
    {
        internal static CharacterBody Resolve(Component member)
        {
            if (!member) return null;
            var direct = member.GetComponentInParent<CharacterModel>();
            // A parent model counts only when it is its own body's model transform. Otherwise the
            // advanced-skin model's associated body is returned, or null when neither is found.
            if (direct && direct.body && direct.body.modelLocator &&
                direct.body.modelLocator.modelTransform == direct.transform) return direct.body;
            var skin = member.GetComponentInParent<AdvancedSkinModel>();
            return skin ? skin.AssociatedBody : null;
        }
        /// <summary>
        /// Each buff definition is null-checked before HasBuff is called.
        /// </summary>
        internal static bool Boosted(CharacterBody body) => body && (
            DLC2Content.Buffs.Boosted && body.HasBuff(DLC2Content.Buffs.Boosted) ||
            DLC2Content.Buffs.boostedFireEffect && body.HasBuff(DLC2Content.Buffs.boostedFireEffect) ||
            DLC2Content.Buffs.boostedFrostEffect && body.HasBuff(DLC2Content.Buffs.boostedFrostEffect));
    }
}
