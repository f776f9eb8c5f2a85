/*
 * Assembles the game's content for the host as a StandIn.Content. It registers SampleScene's
 * builder, fills the layer and navigation agent tables, and maps each Resources path to a factory
 * that builds a blank asset, a clip, a ScriptableObject or a prefab. Creatures.Register then adds
 * the creature entries to the same table.
 */
using System;
using System.Linq;
using Devolution.Effects;
using Devolution.Multiplayer;
using Devolution.Player;
using UnityEngine;

namespace Devolution.Content
{
    /// <summary>
    /// What the Unity project keeps as assets and settings, built in code: the scene, the Resources the scripts load
    /// by path (blank placeholders for art and sound) and the project settings the scripts read.
    /// </summary>
    public static class GameContent
    {
        public static StandIn.Content Create()
        {
            var content = new StandIn.Content();
            content.Scenes["SampleScene"] = SampleScene.Build;
            // Each name's index is its layer number, so "LocalPlayerBody" is layer 8. Empty
            // strings leave those layers unnamed, and content.Layers must hold at least these 12
            // entries for the copy to succeed.
            string[] layers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "LocalPlayerBody", "FirstPersonViewModel", "Cosmetic", "PlayerBoundary" };
            Array.Copy(layers, content.Layers, layers.Length);
            content.NavAgentTypes["Humanoid"] = 0;
            content.NavAgentTypes["Small dinosaurs"] = 1;
            content.NavAgentTypes["Large dinosaurs"] = 2;

            var resources = content.Resources;
            resources["Multiplayer/NetworkPlayer"] = () => PlayerRig.Build("NetworkPlayer", true);
            resources["Multiplayer/PlayerPortrait"] = () => Blank<Texture2D>("PlayerPortrait");
            resources["Multiplayer/LivePlayerPortrait"] = () => Blank<Shader>("LivePlayerPortrait");
            resources["Tutorial/DestinationMask"] = () => Blank<Shader>("DestinationMask");
            resources["Tutorial/DestinationOutline"] = () => Blank<Shader>("DestinationOutline");
            // Each pass of a foreach has its own loop variable, so every lambda keeps its own
            // sound name rather than the last one.
            foreach (var sound in new[] { "DayStart", "Gunshot", "Punch", "PunchMiss" })
                resources["Audio/" + sound] = () => Clip(sound);
            resources["Audio/WorldAudioClips"] = () =>
            {
                var clips = ScriptableObject.CreateInstance<WorldAudioClips>();
                clips.engine = Clip("Engine"); clips.horn = Clip("Horn"); clips.city = Clip("City"); clips.forest = Clip("Forest"); clips.doorbell = Clip("Doorbell");
                return clips;
            };
            resources["QuotaCollector/Assets"] = QuotaCollector.Assets;
            // As with the sounds, each icon factory keeps its own product, keyed by the enum name
            // of its Kind.
            foreach (var product in ProductEconomy.AllProducts.Concat(ProductEconomy.Weapons))
                resources["ProductIcons/" + product.Kind] = () => Blank<Texture2D>(product.Kind.ToString());
            Creatures.Register(content);
            return content;
        }

        static T Blank<T>(string name) where T : UnityEngine.Object
        {
            // A texture is a fresh 1x1, a shader is whatever Shader.Find returns for the name, and
            // any other type comes from its constructor, non-public ones included.
            var asset = typeof(T) == typeof(Texture2D) ? new Texture2D(1, 1) as T : typeof(T) == typeof(Shader) ? Shader.Find(name) as T : Activator.CreateInstance(typeof(T), true) as T;
            asset.name = name;
            return asset;
        }

        /// <summary>
        /// Mono PCM at 44.1 kHz, with the sample count truncated to an int; a 0.3 s footstep is
        /// 13230 samples.
        /// </summary>
        internal static AudioClip Clip(string name, float length = 1f) => AudioClip.Create(name, (int)(44100 * length), 1, 44100, false);
    }
}
