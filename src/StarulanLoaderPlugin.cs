/*
 * Adds an extra skin to the LoaderBody character, built from meshes, materials and an icon in an
 * asset bundle embedded in the assembly. Start loads that bundle into a static field, queues
 * BodyCatalogInit for when the body catalog becomes available, hooks Language.LoadStrings so the
 * skin's name token gets its text, and gives three bundled materials a shader loaded through
 * Addressables. BodyCatalogInit disables SkinDef.Awake while the new SkinDef is built, then the
 * skin is appended to the body's ModelSkinController and copied into BodyCatalog.skins. Errors
 * while filling a SkinDef field are tagged with that field's label and logged rather than
 * propagated.
 */
using BepInEx;
using BepInEx.Logging;
using RoR2;
using MonoMod.RuntimeDetour.HookGen;
using System.Collections.Generic;
using System.Reflection;
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.AddressableAssets;

namespace StarulanLoader
{
    [BepInPlugin("com.PelroZo.StarulanLoader", "Starulan Loader", "1.0.0")]
    public class StarulanLoaderPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set at the start of Start so the static methods can log through InstanceLogger; before
        /// that, InstanceLogger yields null.
        /// </summary>
        internal static StarulanLoaderPlugin Instance { get; private set; }
        internal static ManualLogSource InstanceLogger => Instance?.Logger;

        /// <summary>
        /// Loaded once in Start and read later by the shader replacement and the skin building, so
        /// both depend on Start having run.
        /// </summary>
        private static AssetBundle assetBundle;
        private static readonly List<Material> materialsWithRoRShader = new List<Material>();

        private void Start()
        {
            Instance = this;

            // Loading AssetBundle from the embedded resource
            using (var assetStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("StarulanLoader.pelrozostarulanloader")) // Getting an assembly this way revokes relative paths, so you need to specify folder if it's in subfolder of project
            {
                assetBundle = AssetBundle.LoadFromStream(assetStream);
            }
            
            // BodyCatalogInit needs the body prefabs and BodyCatalog.skins, so it is deferred
            // until the catalog reports it is available.
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);

            // Languages are apparently set in "SetStringByToken"
            HookEndpointManager.Add(typeof(Language).GetMethod("LoadStrings"), (Action<Action<Language>, Language>)LanguageLoadStrings);
            // ReplaceShaders runs after both registrations, so an exception from it, such as the
            // missing-material case below, leaves the catalog callback and the language hook in
            // place.
            ReplaceShaders();
        }

        // Handles shader replacements
        private static void ReplaceShaders()
        {
            // All three materials get the same shader, and they are the materials the skin's
            // renderer infos load from the bundle later.
            LoadMaterialsWithReplacedShader(
                "RoR2/Base/Shaders/HGStandard.shader",
                "Assets/TexMat/BodyMat.mat",
                "Assets/TexMat/ArmsMat.mat",
                "Assets/TexMat/OverallsMat.mat"
            );
        }

        // Sets shader of materials to one specified
        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
        {
            // WaitForCompletion blocks until the shader is loaded, so it is fetched once and
            // shared by every material in the list.
            var shader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();
            foreach (string materialPath in materialPaths)
            {
                Material material = assetBundle.LoadAsset<Material>(materialPath);
                // If a path is missing from the bundle, LoadAsset returns null and this line
                // throws, which ends Start.
                material.shader = shader;
                materialsWithRoRShader.Add(material);
            }
        }

        // Adds new skin for LoaderBody
        // This is done when BodyCatalog becomes available, while SkinDef.Awake is hooked to do nothing
        private static void AddLoaderBodyStarulanSkinDefSkin()
        {
            const string loaderBodyName = "LoaderBody";
            const string skinName = "StarulanSkinDef";

            // Every failure below either returns early with a warning or is caught and logged, so
            // control always comes back to BodyCatalogInit.
            try
            {
                var prefabBody = BodyCatalog.FindBodyPrefab(loaderBodyName);
                if (!prefabBody)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin because \"{loaderBodyName}\" doesn't exist");
                    return;
                }

                var modelLocator = prefabBody.GetComponent<ModelLocator>();
                if (!modelLocator)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{loaderBodyName}\" because it doesn't have \"ModelLocator\" component");
                    return;
                }

                // A null modelTransform throws here, and that exception reaches the general catch
                // at the end.
                var modelObject = modelLocator.modelTransform.gameObject;
                var modelSkinController = modelObject ? modelObject.GetComponent<ModelSkinController>() : null;
                if (!modelSkinController)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{loaderBodyName}\" because it doesn't have \"ModelSkinController\" component");
                    return;
                }

                // Get renderers of character model
                // Assume original loader skin GameObject's order of children is same for mine (Arms, Body, Face) 
                // and check for first 3 renderers in hierarchy
                var renderers = modelObject.GetComponentsInChildren<Renderer>(true);

                // CreateInstance runs SkinDef.Awake immediately, and BodyCatalogInit has replaced
                // it with Nothing, so the original Awake body does not run on this still-empty
                // SkinDef.
                var skin = ScriptableObject.CreateInstance<SkinDef>();

                // Skin icon is loaded from the AssetBundle
                TryCatchThrow("Icon", () => skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\StarulanLoader\\Icons\\StarulanSkinDefIcon.png"));
                skin.name = skinName;
                skin.nameToken = "PELROZO_SKIN_STARULANSKINDEF_NAME"; // Load skin name from Language for more flexibility
                skin.rootObject = modelObject;
                TryCatchThrow("Base Skins", () => skin.baseSkins = Array.Empty<SkinDef>());
                TryCatchThrow("Unlockable Name", () => skin.unlockableDef = null);
                TryCatchThrow("Game Object Activations", () => skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>());

                // Uses renderers 2, 0 and 1 for the body, arms and overalls materials. A model
                // with fewer than three renderers throws IndexOutOfRangeException here, which
                // TryCatchThrow turns into a FieldException labelled "Renderer Infos".
                TryCatchThrow("Renderer Infos", () => skin.rendererInfos = new CharacterModel.RendererInfo[]
                {
                    new CharacterModel.RendererInfo()
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/TexMat/BodyMat.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers[2],
                    },
                    new CharacterModel.RendererInfo()
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/TexMat/ArmsMat.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers[0],
                    },
                    new CharacterModel.RendererInfo()
                    {
                        defaultMaterial = assetBundle.LoadAsset<Material>("Assets/TexMat/OverallsMat.mat"),
                        defaultShadowCastingMode = ShadowCastingMode.On,
                        ignoreOverlays = false,
                        renderer = renderers[1],
                    }
                });
                // Face.mesh goes on renderers[2] and ArmsBody.mesh on renderers[0]. renderers[1]
                // gets no mesh replacement.
                TryCatchThrow("Mesh Replacements", () => skin.meshReplacements = new SkinDef.MeshReplacement[] 
                {
                    new SkinDef.MeshReplacement()
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\StarulanLoader\\Meshes\\Face.mesh"),
                        renderer = renderers[2],
                    },
                    new SkinDef.MeshReplacement()
                    {
                        mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\StarulanLoader\\Meshes\\ArmsBody.mesh"),
                        renderer = renderers[0],
                    },
                });
                TryCatchThrow("Minion Skin Replacements", () => skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>());
                TryCatchThrow("Projectile Ghost Replacements", () => skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>());

                // Adds new skin to skin list
                Array.Resize(ref modelSkinController.skins, modelSkinController.skins.Length + 1);
                // Array.Resize puts the skins into a new array one element longer. With three
                // existing skins, the array becomes length four and the new skin lands at index 3.
                modelSkinController.skins[modelSkinController.skins.Length - 1] = skin;

                // Updates the body's skin list in BodyCatalog
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(prefabBody)] = modelSkinController.skins;

                return;
            }
            catch (FieldException exception)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{loaderBodyName}\"");
                // The message is the label passed to TryCatchThrow, and the inner exception is the
                // error that the field assignment actually raised.
                InstanceLogger.LogWarning($"Field causing issue: {exception.Message}");
                InstanceLogger.LogError(exception.InnerException);
            }
            catch (Exception exception)
            {
                // Reached by errors raised outside any TryCatchThrow call, such as the
                // modelTransform lookup or the skin list update.
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{loaderBodyName}\"");
                InstanceLogger.LogError(exception);
            }
        }

        /// <summary>
        /// Runs action and rethrows any exception it raises as a FieldException, with message as
        /// the field label and the original exception as the inner one. A null action does nothing.
        /// </summary>
        private static void TryCatchThrow(string message, Action action)
        {
            try
            {
                action?.Invoke();
            }
            catch (Exception exception)
            {
                throw new FieldException(message, exception);
            }
        }

        private static void BodyCatalogInit()
        {
            // Awake is non-public on SkinDef, so the lookup needs the NonPublic and Instance
            // flags.
            var skinDefAwakeMethod = typeof(SkinDef).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic);
            // The hook is added only around the call below and removed right after it, so SkinDefs
            // created at other times run Awake normally.
            HookEndpointManager.Add(skinDefAwakeMethod, (Action<Action<SkinDef>, SkinDef>)Nothing);
            AddLoaderBodyStarulanSkinDefSkin();
            HookEndpointManager.Remove(skinDefAwakeMethod, (Action<Action<SkinDef>, SkinDef>)Nothing);
        }

        private static void LanguageLoadStrings(Action<Language> orig, Language self)
        {
            orig.Invoke(self); // This should load language files before the skin name should display it

            // Runs on every LoadStrings call, so each language that loads maps this token to
            // "Starulan".
            self.SetStringByToken("PELROZO_SKIN_STARULANSKINDEF_NAME", "Starulan");
        }

        /// <summary>
        /// Stands in for SkinDef.Awake and never calls orig, so the original body is skipped while
        /// the hook is installed.
        /// </summary>
        private static void Nothing(Action<SkinDef> orig, SkinDef self)
        {
        }

        /// <summary>
        /// Tags an exception as coming from a labelled SkinDef field, so the first catch in
        /// AddLoaderBodyStarulanSkinDefSkin can log that label separately from the underlying
        /// error.
        /// </summary>
        private class FieldException : Exception
        {
            public FieldException(string message, Exception innerException) : base(message, innerException)
            {
            }
        }
    }
}
