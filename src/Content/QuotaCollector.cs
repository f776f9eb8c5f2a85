using Devolution.Multiplayer;
using UnityEngine;

namespace Devolution.Content
{
    // The resource "QuotaCollector/Assets" for the day's closing scene: the collector's limousine and pistol, the
    // collector himself on the player's humanoid rig (Idle and Walk, a float Speed), and the scene's sounds.
    internal static class QuotaCollector
    {
        internal static QuotaCollectorAssets Assets()
        {
            var assets = ScriptableObject.CreateInstance<QuotaCollectorAssets>();
            assets.limousine = new GameObject("Limousine");
            assets.pistol = new GameObject("Pistol");
            assets.collector = new GameObject("Quota collector");
            PlayerRig.Avatar(assets.collector.transform);
            assets.footsteps = new[] { GameContent.Clip("Footstep", .3f) };
            assets.door = GameContent.Clip("Limousine door");
            assets.payment = GameContent.Clip("Payment");
            assets.gunshot = GameContent.Clip("Collector gunshot");
            assets.tension = GameContent.Clip("Tension");
            return assets;
        }
    }
}
