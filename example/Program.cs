// Plays the host's part: the survivor mod's DekuBody, BepInEx and Unity starting the plugin, the
// game filling its body catalog and loading its strings, and the player picking each skin.
using System;
using System.Reflection;
using RoR2;
using SmolCebela_Deku;
using UnityEngine;

GameObject body = Host.Start(args.Length > 0 ? args[0] : "DekuBody");
Language language = new Language();
language.LoadStrings();

ModelSkinController controller = body.GetComponent<ModelLocator>().modelTransform.gameObject.GetComponent<ModelSkinController>();
foreach (SkinDef skin in controller.skins)
{
	Material material = skin.rendererInfos[0].defaultMaterial;
	Console.WriteLine(String.Concat("Skin ", skin.name, " \"", language.GetLocalizedStringByToken(skin.nameToken), "\": icon ", skin.icon?.name, ", material ", material.name, " (shader ", material.shader?.name, "), mesh ", skin.meshReplacements[0].mesh.name));
}

// The skins the plugin added, then the default one again.
for (int i = 1; i <= controller.skins.Length; i++)
{
	controller.ApplySkin(i % controller.skins.Length);
	Console.WriteLine(String.Concat("Applied ", controller.skins[i % controller.skins.Length].name));
	foreach (string point in new[] { "Hips", "Chest" })
	{
		Transform attachment = controller.gameObject.GetComponent<ChildLocator>().FindChild(point);
		for (int c = 0; c < attachment.childCount; c++)
		{
			GameObject part = attachment.GetChild(c).gameObject;
			DynamicBone bone = part.GetComponent<DynamicBone>();
			Console.WriteLine(String.Concat("  ", point, ": ", part.name, ", DynamicBone root ", bone.m_Root.name, ", damping ", bone.m_Damping, ", elasticity ", bone.m_Elasticity, ", stiffness ", bone.m_Stiffness));
		}
	}
}

public static class Host
{
	// A body as the survivor mod makes it: a model with one default skin, a "Body" renderer, and
	// Hips and Chest for its ChildLocator.
	public static GameObject BuildBody(string bodyName)
	{
		GameObject model = new GameObject("mdlDeku");
		model.AddComponent<ChildLocator>();
		SkinnedMeshRenderer renderer = new GameObject("Body").AddComponent<SkinnedMeshRenderer>();
		renderer.transform.SetParent(model.transform);
		new GameObject("Hips").transform.SetParent(model.transform);
		new GameObject("Chest").transform.SetParent(model.transform);

		SkinDef defaultSkin = ScriptableObject.CreateInstance<SkinDef>();
		defaultSkin.name = "Default";
		defaultSkin.nameToken = "DEKU_SKIN_DEFAULT_NAME";
		defaultSkin.rendererInfos = new[] { new CharacterModel.RendererInfo { defaultMaterial = new Material { name = "matDeku" }, renderer = renderer } };
		defaultSkin.meshReplacements = new[] { new SkinDef.MeshReplacement { mesh = new Mesh { name = "DekuBody" }, renderer = renderer } };
		model.AddComponent<ModelSkinController>().skins = new[] { defaultSkin };

		GameObject body = new GameObject(bodyName);
		body.AddComponent<ModelLocator>().modelTransform = model.transform;
		return body;
	}

	// BepInEx adds the plugin and Unity calls its Start; the game then fills its body catalog.
	public static GameObject Start(string bodyName)
	{
		SmolCebela_DekuPlugin plugin = new GameObject("BepInEx_Manager").AddComponent<SmolCebela_DekuPlugin>();
		typeof(SmolCebela_DekuPlugin).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
		GameObject body = BuildBody(bodyName);
		BodyCatalog.SetBodyPrefabs(new[] { body });
		BodyCatalog.availability.MakeAvailable();
		return body;
	}
}
