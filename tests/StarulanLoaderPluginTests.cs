using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using RoR2;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace StarulanLoader.Tests
{
    // The plug-in's state is static: the tests run in the order of their names
    public class ByName : ITestCaseOrderer
    {
        /// <summary>
        /// The Job1 to Job4 prefixes of the method names set the run order.
        /// </summary>
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase =>
            testCases.OrderBy(testCase => testCase.TestMethod.Method.Name);
    }

    [TestCaseOrderer("StarulanLoader.Tests.ByName", "tests")]
    public class StarulanLoaderPluginTests
    {
        private readonly StringWriter log = new StringWriter();

        /// <summary>
        /// xUnit builds a new instance for each test, so each log holds only that test's console
        /// output, including the plug-in's Logger lines.
        /// </summary>
        public StarulanLoaderPluginTests() => Console.SetOut(log);

        // As the mod loader and the engine do
        private static void StartPlugin() =>
            typeof(StarulanLoaderPlugin).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(new GameObject().AddComponent<StarulanLoaderPlugin>(), null);

        // The body stands second; its model has the first renderers of Arms, Body and Face
        private static GameObject FillCatalog(string bodyName = "LoaderBody", bool modelLocator = true, bool modelTransform = true, bool skinController = true, int renderers = 3)
        {
            var body = new GameObject(bodyName);
            var model = new GameObject("mdlLoader");
            if (modelLocator)
            {
                // With modelTransform false, the ModelLocator is present but points at no model.
                body.AddComponent<ModelLocator>().modelTransform = modelTransform ? model.transform : null;
            }
            if (skinController)
            {
                model.AddComponent<ModelSkinController>();
            }
            foreach (var part in new[] { "Arms", "Body", "Face" }.Take(renderers))
            {
                var child = new GameObject(part);
                child.AddComponent<Renderer>();
                child.transform.SetParent(model.transform);
            }
            // The body sits at index 1, so BodyCatalog.skins[1] holds its skins. SetBodyPrefabs
            // also makes the catalog available and runs any callback still waiting for it.
            BodyCatalog.SetBodyPrefabs(new[] { new GameObject("CommandoBody"), body });
            return model;
        }

        [Fact]
        public void Job1_StartThenCatalogAddsSkinToLoaderBody()
        {
            StartPlugin();
            var model = FillCatalog();

            var skins = model.GetComponent<ModelSkinController>().skins;
            // SetBodyPrefabs stored the controller's then-empty array. Being the same object here
            // means the plug-in put one new array both on the controller and into the catalog.
            Assert.Same(skins, BodyCatalog.skins[1]);
            var skin = Assert.Single(skins);
            Assert.Equal("StarulanSkinDef", skin.name);
            Assert.Equal("PELROZO_SKIN_STARULANSKINDEF_NAME", skin.nameToken);
            Assert.Same(model, skin.rootObject);
            Assert.Equal("StarulanSkinDefIcon", skin.icon.name);
            var renderers = model.GetComponentsInChildren<Renderer>(true);
            // Renderers come in hierarchy order, 0 Arms, 1 Body, 2 Face. So Face gets BodyMat,
            // Arms gets ArmsMat and Body gets OverallsMat.
            Assert.Equal(new[] { (renderers[2], "BodyMat"), (renderers[0], "ArmsMat"), (renderers[1], "OverallsMat") },
                skin.rendererInfos.Select(info => (info.renderer, info.defaultMaterial.name)));
            Assert.All(skin.rendererInfos, info => Assert.Equal("RoR2/Base/Shaders/HGStandard.shader", info.defaultMaterial.shader.name));
            Assert.Equal(new[] { (renderers[2], "Face"), (renderers[0], "ArmsBody") },
                skin.meshReplacements.Select(replacement => (replacement.renderer, replacement.mesh.name)));
            Assert.DoesNotContain("[Warning", log.ToString());
        }

        [Fact]
        public void Job2_SkinDefAwakeIsHookedOnlyWhileTheSkinIsBuilt()
        {
            var model = FillCatalog();
            StartPlugin();

            Assert.Single(model.GetComponent<ModelSkinController>().skins);
            var exception = Assert.Throws<TargetInvocationException>(() => ScriptableObject.CreateInstance<SkinDef>());
            Assert.IsType<InvalidOperationException>(exception.InnerException);
        }

        [Fact]
        public void Job3_LoadStringsNamesTheSkinAfterTheLanguageFiles()
        {
            StartPlugin();
            var language = new Language(new Dictionary<string, string> { ["PELROZO_SKIN_STARULANSKINDEF_NAME"] = "Own", ["OTHER"] = "Other" });

            language.LoadStrings();

            // Getting Starulan rather than Own shows the plug-in sets its string after the
            // language files are read. The other tokens are left as loaded.
            Assert.Equal("Starulan", language.GetLocalizedStringByToken("PELROZO_SKIN_STARULANSKINDEF_NAME"));
            Assert.Equal("Other", language.GetLocalizedStringByToken("OTHER"));
        }

        [Theory]
        [InlineData("skin because \"LoaderBody\" doesn't exist", "MageBody")]
        [InlineData("because it doesn't have \"ModelLocator\" component", "LoaderBody", false)]
        [InlineData("because it doesn't have \"ModelSkinController\" component", "LoaderBody", true, true, false)]
        [InlineData("[Error:Starulan Loader] System.NullReferenceException", "LoaderBody", true, false)]
        [InlineData("[Warning:Starulan Loader] Field causing issue: Renderer Infos", "LoaderBody", true, true, true, 2)]
        public void Job4_MissingPartIsReportedAndNoSkinAdded(string expected, string bodyName, bool modelLocator = true, bool modelTransform = true, bool skinController = true, int renderers = 3)
        {
            FillCatalog(bodyName, modelLocator, modelTransform, skinController, renderers);
            StartPlugin();

            Assert.Contains("[Warning:Starulan Loader] Failed to add \"StarulanSkinDef\" skin", log.ToString());
            Assert.Contains(expected, log.ToString());
            // FillCatalog gave every body a fresh, empty skin list, so any skin here would come
            // from this Start.
            Assert.All(BodyCatalog.skins, Assert.Empty);
        }
    }
}
