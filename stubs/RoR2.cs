// Stand-in for the game's own types that the plug-in uses: its body catalog, skins and language.
// Its content (bodies, skins, strings) is handed in by the host (example/, tests/).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MonoMod.RuntimeDetour.HookGen;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    public enum BodyIndex
    {
    }

    public class ResourceAvailability
    {
        private bool available;
        private Action onAvailable;

        public void CallWhenAvailable(Action callback)
        {
            if (available)
            {
                callback();
            }
            else
            {
                onAvailable += callback;
            }
        }

        public void MakeAvailable()
        {
            available = true;
            var callbacks = onAvailable;
            onAvailable = null;
            callbacks?.Invoke();
        }
    }

    public static class BodyCatalog
    {
        private static GameObject[] bodyPrefabs = Array.Empty<GameObject>();

        public static readonly ResourceAvailability availability = new ResourceAvailability();

        public static SkinDef[][] skins = Array.Empty<SkinDef[]>();

        // The host's part: fills the catalog, each body's skins from its model's ModelSkinController
        public static void SetBodyPrefabs(GameObject[] prefabs)
        {
            bodyPrefabs = prefabs;
            skins = prefabs.Select(body => body.GetComponent<ModelLocator>()?.modelTransform?.gameObject.GetComponent<ModelSkinController>()?.skins ?? Array.Empty<SkinDef>()).ToArray();
            availability.MakeAvailable();
        }

        public static GameObject FindBodyPrefab(string bodyName) => bodyPrefabs.FirstOrDefault(body => body.name == bodyName);

        public static BodyIndex FindBodyIndex(GameObject bodyPrefab) => (BodyIndex)Array.IndexOf(bodyPrefabs, bodyPrefab);
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = Array.Empty<SkinDef>();
    }

    public class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo
        {
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
            public Renderer renderer;
        }
    }

    public class UnlockableDef : ScriptableObject
    {
    }

    public class SkinDef : ScriptableObject
    {
        public Sprite icon;
        public string nameToken;
        public GameObject rootObject;
        public SkinDef[] baseSkins;
        public UnlockableDef unlockableDef;
        public GameObjectActivation[] gameObjectActivations;
        public CharacterModel.RendererInfo[] rendererInfos = Array.Empty<CharacterModel.RendererInfo>();
        public MeshReplacement[] meshReplacements = Array.Empty<MeshReplacement>();
        public MinionSkinReplacement[] minionSkinReplacements;
        public ProjectileGhostReplacement[] projectileGhostReplacements;

        private void Awake() => HookEndpointManager.Run(MethodBase.GetCurrentMethod(), this, skin => skin.Bake());

        // The game bakes a skin from its rootObject's hierarchy
        private void Bake()
        {
            // Only the rootObject check is made here, while the game goes on to build the baked
            // skin from that hierarchy.
            if (!rootObject)
            {
                throw new InvalidOperationException($"Skin \"{name}\" can't be baked without a rootObject");
            }
        }

        public struct GameObjectActivation
        {
        }

        public struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
        }

        public struct MinionSkinReplacement
        {
        }

        public struct ProjectileGhostReplacement
        {
        }
    }

    public class Language
    {
        private readonly Dictionary<string, string> languageFiles;
        private readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        // The language files' own strings, by token
        public Language(Dictionary<string, string> languageFiles) => this.languageFiles = languageFiles;

        public void LoadStrings() => HookEndpointManager.Run(MethodBase.GetCurrentMethod(), this, language =>
        {
            foreach (var pair in language.languageFiles)
            {
                language.strings[pair.Key] = pair.Value;
            }
        });

        public void SetStringByToken(string token, string localizedString) => strings[token] = localizedString;

        public string GetLocalizedStringByToken(string token) => strings.TryGetValue(token, out var localizedString) ? localizedString : token;
    }
}
