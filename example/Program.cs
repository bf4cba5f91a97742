// The start: does the host's part (the mod loader, the engine and the game) through the stand-ins
// of stubs/, then prints LoaderBody's skins.
using System;
using System.Collections.Generic;
using System.Reflection;
using RoR2;
using StarulanLoader;
using UnityEngine;
using UnityEngine.AddressableAssets;

// The mod loader creates the plug-in on a GameObject, and the engine sends it Start
var plugin = new GameObject().AddComponent<StarulanLoaderPlugin>();
typeof(StarulanLoaderPlugin).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);

// The game fills its body catalog: LoaderBody's model has Arms, Body and Face and a skin of its own
var model = new GameObject("mdlLoader");
foreach (var part in new[] { "Arms", "Body", "Face" })
{
    var child = new GameObject(part);
    child.AddComponent<Renderer>();
    child.transform.SetParent(model.transform);
}
var defaultSkin = Addressables.LoadAssetAsync<SkinDef>("skinLoaderDefault").WaitForCompletion();
defaultSkin.nameToken = "LOADER_SKIN_DEFAULT_NAME";
model.AddComponent<ModelSkinController>().skins = new[] { defaultSkin };
var loaderBody = new GameObject("LoaderBody");
loaderBody.AddComponent<ModelLocator>().modelTransform = model.transform;
BodyCatalog.SetBodyPrefabs(new[] { new GameObject("CommandoBody"), loaderBody, new GameObject("HuntressBody") });

// The game loads a language
var language = new Language(new Dictionary<string, string> { ["LOADER_SKIN_DEFAULT_NAME"] = "Default" });
language.LoadStrings();

foreach (var skin in BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(loaderBody)])
{
    Console.WriteLine($"{skin.name} \"{language.GetLocalizedStringByToken(skin.nameToken)}\", icon: {skin.icon?.name}");
    foreach (var info in skin.rendererInfos)
    {
        Console.WriteLine($"  {info.renderer.name} <- {info.defaultMaterial.name} ({info.defaultMaterial.shader.name})");
    }
    foreach (var replacement in skin.meshReplacements)
    {
        Console.WriteLine($"  {replacement.renderer.name} <- mesh {replacement.mesh.name}");
    }
}
