// Stand-in for the Herobrine mod's Minecraft skins: no web request (a fetched skin's texture carries
// the name it was fetched for) and no game server (what is sent to it is recorded).
using System.Runtime.CompilerServices;
using Kittenji.HerobrineMod.Skins;
using UnityEngine;

namespace Kittenji.HerobrineMod.Skins
{
    public class MinecraftSkin
    {
        public Texture texture;
        public bool isLoaded;
    }

    public static class MCSkinAPI
    {
        /// <summary>Loads the skin of the first non-blank name, else the default skin.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Texture FetchSkins(string[] names) =>
            new() { name = names?.FirstOrDefault(name => !string.IsNullOrWhiteSpace(name)) ?? "default skin" };
    }
}

namespace Kittenji.HerobrineMod.Networking
{
    public class MinecraftPlayerNetworking : MonoBehaviour
    {
        public static readonly List<string> SentToServer = new();
        public MinecraftSkin skin = new();

        public void SyncWithServer() => SentToServer.Add(skin.texture.name);

        public void Apply(SkinnedMeshRenderer renderer) => renderer.material.mainTexture = skin.texture;
    }
}
