/*
 * Starts the plugin once through the example's Host and checks what it leaves on the shared
 * DekuBody: two appended skins with the game shader, their catalog entry, their name strings, the
 * tail and wing parts hung per skin, and the logged failures.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using RoR2;
using UnityEngine;
using Xunit;

namespace SmolCebela_Deku.Tests
{
	// The plugin keeps its state in static fields and adds its hooks at every Start, so it is started
	// once, as the example starts it, with SmolDekuSkinny switched on in a config folder of its own.
	public class PluginFixture
	{
		public readonly GameObject Body;

		public PluginFixture()
		{
			// This must be set before Host.Start, because the BaseUnityPlugin constructor reads
			// Paths.ConfigPath when the plugin component is added.
			Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
			// BaseUnityPlugin names the file from the plugin's GUID plus ".cfg". ConfigFile.Bind
			// finds "Enabled = true" under the section, so the default is never written.
			File.WriteAllText(Path.Combine(Paths.ConfigPath, "com.SydeLin.SmolCebela_Deku.cfg"), "[SmolDekuSkinny]\nEnabled = true\n");
			Body = Host.Start("DekuBody");
		}
	}

	public class PluginTests : IClassFixture<PluginFixture>
	{
		private readonly PluginFixture fixture;

		private readonly ModelSkinController controller;

		public PluginTests(PluginFixture fixture)
		{
			this.fixture = fixture;
			// All tests share this one controller, so a skin applied in one test is still on the
			// model in the next.
			controller = ControllerOf(fixture.Body);
		}

		private static ModelSkinController ControllerOf(GameObject body)
		{
			return body.GetComponent<ModelLocator>().modelTransform.gameObject.GetComponent<ModelSkinController>();
		}

		[Fact]
		public void StartGivesBothSkinMaterialsTheGameShader()
		{
			// Index 0 is BuildBody's default skin, and 1 and 2 are the plugin's. The stub
			// Addressables names an asset by its key, so the shader name is the key the plugin
			// loaded.
			Assert.Equal("RoR2/Base/Shaders/HGStandard.shader", controller.skins[1].rendererInfos[0].defaultMaterial.shader.name);
			Assert.Equal("RoR2/Base/Shaders/HGStandard.shader", controller.skins[2].rendererInfos[0].defaultMaterial.shader.name);
		}

		[Fact]
		public void SmolDekuIsAppendedToDekuBodyAndItsCatalogEntry()
		{
			SkinDef skin = controller.skins[1];
			Assert.Equal("SmolDeku", skin.name);
			Assert.Equal("SYDELIN_SKIN_SMOLDEKU_NAME", skin.nameToken);
			Assert.Equal("SmolDekuIcon", skin.icon.name);
			Assert.Equal("SmolMat", skin.rendererInfos[0].defaultMaterial.name);
			Assert.Equal("Body", skin.rendererInfos[0].renderer.name);
			Assert.Equal("DekuSmolBody", skin.meshReplacements[0].mesh.name);
			// The catalog captured the controller's original array at SetBodyPrefabs, so this
			// passes only if the plugin stored its grown array in both places.
			Assert.Same(controller.skins, BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(fixture.Body)]);
		}

		[Fact]
		public void SmolDekuSkinnyFollowsWhenTheConfigSwitchesItOn()
		{
			// Three means the default, SmolDeku, and SmolDekuSkinny, which is present only because
			// the fixture's config switched it on.
			Assert.Equal(3, controller.skins.Length);
			SkinDef skin = controller.skins[2];
			Assert.Equal("SmolDekuSkinny", skin.name);
			Assert.Equal("SmolDekuSkinnyIcon", skin.icon.name);
			Assert.Equal("SmolSkinnyMat", skin.rendererInfos[0].defaultMaterial.name);
			Assert.Equal("DekuSmolAltBody", skin.meshReplacements[0].mesh.name);
		}

		[Fact]
		public void BothSkinNamesReadSmolCebelaOnceTheGameLoadsItsStrings()
		{
			// The stub LoadStrings sets nothing, and an unknown token comes back as itself, so
			// these values can only come from a hook run on LoadStrings.
			Language language = new Language();
			language.LoadStrings();
			Assert.Equal("SmolCebela", language.GetLocalizedStringByToken("SYDELIN_SKIN_SMOLDEKU_NAME"));
			Assert.Equal("SmolCebela", language.GetLocalizedStringByToken("SYDELIN_SKIN_SMOLDEKUSKINNY_NAME"));
		}

		[Fact]
		public void SmolDekuHangsTailAndWingsUntilAnotherSkinIsApplied()
		{
			ChildLocator childLocator = controller.gameObject.GetComponent<ChildLocator>();
			controller.ApplySkin(1);
			// Applying twice checks that the first apply's parts are removed, leaving one child
			// per attachment point rather than two.
			controller.ApplySkin(1);
			AssertPart(childLocator.FindChild("Hips"), "BoneStingerBase", "BoneStinger1");
			AssertPart(childLocator.FindChild("Chest"), "BoneWingBase", "BoneWing1");

			// The default skin is not registered, so it hangs nothing, but the SmolDeku parts are
			// still taken off first.
			controller.ApplySkin(0);
			Assert.Equal(0, childLocator.FindChild("Hips").childCount);
			Assert.Equal(0, childLocator.FindChild("Chest").childCount);
		}

		private static void AssertPart(Transform attachment, string partName, string rootName)
		{
			Assert.Equal(1, attachment.childCount);
			Assert.Equal(partName, attachment.GetChild(0).name);
			DynamicBone dynamicBone = attachment.GetChild(0).gameObject.GetComponent<DynamicBone>();
			Assert.Equal(rootName, dynamicBone.m_Root.name);
			Assert.Equal(0.3f, dynamicBone.m_Damping);
			Assert.Equal(0.5f, dynamicBone.m_Elasticity);
			Assert.Equal(0.2f, dynamicBone.m_Stiffness);
			Assert.Equal(new Vector3(0f, 0f, 0f), dynamicBone.m_Gravity);
			Assert.Equal(new Vector3(0f, 0f, 0f), dynamicBone.m_Force);
		}

		[Fact]
		public void FailuresAreLoggedAndAddOrHangNothing()
		{
			MethodInfo addSmolDekuSkin = typeof(SmolCebela_DekuPlugin).GetMethod("AddDekuBodySmolDekuSkin", BindingFlags.Static | BindingFlags.NonPublic);
			GameObject bodyWithoutBodyRenderer = Host.BuildBody("DekuBody");
			bodyWithoutBodyRenderer.GetComponent<ModelLocator>().modelTransform.gameObject.GetComponentsInChildren<Renderer>(true)[0].name = "Armor";
			GameObject modelWithoutChildLocator = new GameObject("mdlOther");
			TextWriter console = Console.Out;
			StringWriter log = new StringWriter();
			// ManualLogSource writes to Console, so capturing the console captures the log.
			Console.SetOut(log);
			try
			{
				// An empty catalog makes FindBodyPrefab return null, which gives the "doesn't
				// exist" message.
				BodyCatalog.SetBodyPrefabs(Array.Empty<GameObject>());
				addSmolDekuSkin.Invoke(null, null);
				BodyCatalog.SetBodyPrefabs(new[] { bodyWithoutBodyRenderer });
				// The renderer was renamed to "Armor", so no "Body" renderer exists and the skin's
				// Renderer Infos cannot be filled. The failed add leaves only the default skin.
				addSmolDekuSkin.Invoke(null, null);
				// This model has no ChildLocator, so hanging the first part throws and
				// SkinDefApply logs it.
				controller.skins[1].Apply(modelWithoutChildLocator);
			}
			finally
			{
				Console.SetOut(console);
				// The catalog is restored to the fixture's body so that later tests see the shared
				// catalog entry again.
				BodyCatalog.SetBodyPrefabs(new[] { fixture.Body });
			}

			Assert.Contains("Failed to add \"SmolDeku\" skin because \"DekuBody\" doesn't exist", log.ToString());
			Assert.Contains("Field causing issue: Renderer Infos", log.ToString());
			Assert.Single(ControllerOf(bodyWithoutBodyRenderer).skins);
			Assert.Contains("Failed to apply the modifications of \"SmolDeku\" skin", log.ToString());
		}
	}
}
