/*
 * Adds one or two extra skins to the DekuBody character once the game's body catalog is ready,
 * building them from meshes, materials and icons in an asset bundle embedded in this assembly.
 * Start sets the shared Instance, loads the bundle, schedules the skin builders, hooks
 * Language.LoadStrings to supply the skins' display names, and gives the bundle materials the
 * game's HGStandard shader. The nested DynamicSkinExtension is attached to lifecycle delegates
 * that fire before and after Start and the catalog step. It hooks SkinDef.Apply into a
 * DynamicSkinManager, registers bone-physics prefabs per skin token, and receives each new SkinDef
 * through static events.
 */
using BepInEx;
using BepInEx.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine.AddressableAssets;
using RuneFoxMods.DynamicSkins;
using MonoMod.RuntimeDetour;
using MonoMod.RuntimeDetour.HookGen;
namespace SmolCebela_Deku
{
	[BepInPlugin(PluginGUID, PluginName, PluginVersion)]
	public class SmolCebela_DekuPlugin : BaseUnityPlugin
	{
		/// <summary>
		/// BepInEx identifies the plugin by this GUID and names its config file after it, so
		/// changing it separates the plugin from existing settings such as the SmolDekuSkinny
		/// toggle.
		/// </summary>
		private const string PluginGUID = "com.SydeLin.SmolCebela_Deku";
		private const string PluginName = "SmolCebela_Deku";
		private const string PluginVersion = "1.0.0";

		/// <summary>
		/// Null until Start loads it; the shader swap, the Modification objects and both skin
		/// builders all read assets from it, so they must run after that load.
		/// </summary>
		private static AssetBundle assetBundle;

		/// <summary>
		/// Holds every material whose shader was swapped in LoadMaterialsWithReplacedShader.
		/// </summary>
		private static readonly List<Material> materialsWithRoRShader = new List<Material>();

		/// <summary>
		/// Set as the first step of Start; InstanceLogger, the config lookup and the event raisers
		/// read it later.
		/// </summary>
		internal static SmolCebela_DekuPlugin Instance
		{
			get; private set;
		}

		/// <summary>
		/// Connects the skins to the DynamicSkinManager: its four methods run through the plugin's
		/// Before/After delegates for Start and the body-catalog step.
		/// </summary>
		public class DynamicSkinExtension
		{
			/// <summary>
			/// Each Modification attaches a bundle prefab to one child-locator bone for one skin;
			/// each skin token gets a stinger and a wing modification.
			/// </summary>
			private Modification SmolDekuBoneStingerBaseModification;
			private Modification SmolDekuBoneWingBaseModification;
			private Modification SmolDekuSkinnyBoneStingerBaseModification;
			private Modification SmolDekuSkinnyBoneWingBaseModification;

			internal void BeforeStart()
			{
				// Needs Instance, which Start assigns before calling BeforeStart.
				SmolCebela_DekuPlugin._DynamicSkinManager.InstanceLogger = SmolCebela_DekuPlugin.Instance.Logger;

				// Routes every SkinDef.Apply call through the manager, which receives the original
				// method along with the skin and model; the Hook object is not kept, so nothing
				// here undoes it.
				new Hook(
					typeof(SkinDef).GetMethod("Apply"),
					new Action<Action<SkinDef, GameObject>, SkinDef, GameObject>((orig, self, model) =>
					{
						SmolCebela_DekuPlugin._DynamicSkinManager.SkinDefApply(orig, self, model);
					})
				).Apply();
			}
			/// <summary>
			/// Order matters: InitializeDynamicBones writes into the fields created by
			/// InitializeModifications, and AddModificationsToList registers them only once bone
			/// data is set.
			/// </summary>
			internal void AfterStart()
			{
				InitializeModifications();
				InitializeDynamicBones();
				AddModificationsToList();
			}
			/// <summary>
			/// Runs before the skins are built in BodyCatalogInit; the raisers invoke these events
			/// without a null check, so the handlers must already be subscribed.
			/// </summary>
			internal void BeforeBodyCatalogInit()
			{
				DekuBodySmolDekuSkinAddedEvent += onSkinAdded;
				DekuBodySmolDekuSkinnySkinAddedEvent += onSkinAdded;
			}
			internal void AfterBodyCatalogInit()
			{

			}
			/// <summary>
			/// Both skins share the same two prefabs and bones and differ only by skin name token;
			/// the prefab for Hips uses index 134 and the one for Chest uses 124, matching the
			/// registrations in AddModificationsToList.
			/// </summary>
			private void InitializeModifications()
			{
				SmolDekuBoneStingerBaseModification = new Modification(
					bundlePath: "BoneStingerBase.prefab",
					childLocatorNameForAttachment: "Hips",
					bodyName: "DekuBody",
					skinNameToken: "SYDELIN_SKIN_SMOLDEKU_NAME",
					skinIndex: 134,
					isParent: true,
					assetBundle: assetBundle
				);
				SmolDekuBoneWingBaseModification = new Modification(
					bundlePath: "BoneWingBase.prefab",
					childLocatorNameForAttachment: "Chest",
					bodyName: "DekuBody",
					skinNameToken: "SYDELIN_SKIN_SMOLDEKU_NAME",
					skinIndex: 124,
					isParent: true,
					assetBundle: assetBundle
				);
				SmolDekuSkinnyBoneStingerBaseModification = new Modification(
					bundlePath: "BoneStingerBase.prefab",
					childLocatorNameForAttachment: "Hips",
					bodyName: "DekuBody",
					skinNameToken: "SYDELIN_SKIN_SMOLDEKUSKINNY_NAME",
					skinIndex: 134,
					isParent: true,
					assetBundle: assetBundle
				);
				SmolDekuSkinnyBoneWingBaseModification = new Modification(
					bundlePath: "BoneWingBase.prefab",
					childLocatorNameForAttachment: "Chest",
					bodyName: "DekuBody",
					skinNameToken: "SYDELIN_SKIN_SMOLDEKUSKINNY_NAME",
					skinIndex: 124,
					isParent: true,
					assetBundle: assetBundle
				);
			}
			/// <summary>
			/// Every chain uses the same damping 0.3, elasticity 0.5 and stiffness 0.2, with no
			/// gravity, force, colliders or exclusions; only the root bone name differs between
			/// stinger and wing.
			/// </summary>
			private void InitializeDynamicBones()
			{
				SmolDekuBoneStingerBaseModification.dynamicBoneData = new DynamicBoneData(
					root: "BoneStinger1",
					damping: 0.3f,
					dampingDistrib: null,
					elasticity: 0.5f,
					elasticityDistrib: null,
					stiffness: 0.2f,
					stiffnessDistrib: null,
					inert: 0f,
					inertDistrib: null,
					radius: 0f,
					radiusDistrib: null,
					endLength: 0f,
					endOffset: new Vector3(0f, 0f, 0f),
					gravity: new Vector3(0f, 0f, 0f),
					force: new Vector3(0f, 0f, 0f),
					colliders: new List<DynamicBoneColliderData>(),
					exclusions: new List<string>(),
					freezeAxis: DynamicBone.FreezeAxis.None
				);
				SmolDekuBoneWingBaseModification.dynamicBoneData = new DynamicBoneData(
					root: "BoneWing1",
					damping: 0.3f,
					dampingDistrib: null,
					elasticity: 0.5f,
					elasticityDistrib: null,
					stiffness: 0.2f,
					stiffnessDistrib: null,
					inert: 0f,
					inertDistrib: null,
					radius: 0f,
					radiusDistrib: null,
					endLength: 0f,
					endOffset: new Vector3(0f, 0f, 0f),
					gravity: new Vector3(0f, 0f, 0f),
					force: new Vector3(0f, 0f, 0f),
					colliders: new List<DynamicBoneColliderData>(),
					exclusions: new List<string>(),
					freezeAxis: DynamicBone.FreezeAxis.None
				);
				SmolDekuSkinnyBoneStingerBaseModification.dynamicBoneData = new DynamicBoneData(
					root: "BoneStinger1",
					damping: 0.3f,
					dampingDistrib: null,
					elasticity: 0.5f,
					elasticityDistrib: null,
					stiffness: 0.2f,
					stiffnessDistrib: null,
					inert: 0f,
					inertDistrib: null,
					radius: 0f,
					radiusDistrib: null,
					endLength: 0f,
					endOffset: new Vector3(0f, 0f, 0f),
					gravity: new Vector3(0f, 0f, 0f),
					force: new Vector3(0f, 0f, 0f),
					colliders: new List<DynamicBoneColliderData>(),
					exclusions: new List<string>(),
					freezeAxis: DynamicBone.FreezeAxis.None
				);
				SmolDekuSkinnyBoneWingBaseModification.dynamicBoneData = new DynamicBoneData(
					root: "BoneWing1",
					damping: 0.3f,
					dampingDistrib: null,
					elasticity: 0.5f,
					elasticityDistrib: null,
					stiffness: 0.2f,
					stiffnessDistrib: null,
					inert: 0f,
					inertDistrib: null,
					radius: 0f,
					radiusDistrib: null,
					endLength: 0f,
					endOffset: new Vector3(0f, 0f, 0f),
					gravity: new Vector3(0f, 0f, 0f),
					force: new Vector3(0f, 0f, 0f),
					colliders: new List<DynamicBoneColliderData>(),
					exclusions: new List<string>(),
					freezeAxis: DynamicBone.FreezeAxis.None
				);
			}
			/// <summary>
			/// Keys each registration by the same token and index given to its Modification, so a
			/// mismatch would file it under a different skin.
			/// </summary>
			private void AddModificationsToList()
			{
				SmolCebela_DekuPlugin._DynamicSkinManager.AddModification(
					skinNameToken: "SYDELIN_SKIN_SMOLDEKU_NAME",
					skinIndex: 134,
					modification: SmolDekuBoneStingerBaseModification
				);
				SmolCebela_DekuPlugin._DynamicSkinManager.AddModification(
					skinNameToken: "SYDELIN_SKIN_SMOLDEKU_NAME",
					skinIndex: 124,
					modification: SmolDekuBoneWingBaseModification
				);
				SmolCebela_DekuPlugin._DynamicSkinManager.AddModification(
					skinNameToken: "SYDELIN_SKIN_SMOLDEKUSKINNY_NAME",
					skinIndex: 134,
					modification: SmolDekuSkinnyBoneStingerBaseModification
				);
				SmolCebela_DekuPlugin._DynamicSkinManager.AddModification(
					skinNameToken: "SYDELIN_SKIN_SMOLDEKUSKINNY_NAME",
					skinIndex: 124,
					modification: SmolDekuSkinnyBoneWingBaseModification
				);
			}
			/// <summary>
			/// Shared handler for both skin-added events; it passes the freshly built SkinDef to
			/// the manager.
			/// </summary>
			private static void onSkinAdded(object sender, SkinAddedArgs e)
			{
				SmolCebela_DekuPlugin._DynamicSkinManager.AddSkinDef(e.skinDef);
			}
		}

		private static DynamicSkinExtension _DynamicSkinExtension = new DynamicSkinExtension();

		private static DynamicSkinManager _DynamicSkinManager = new DynamicSkinManager();

		/// <summary>
		/// Returns null rather than throwing when Instance has not been set yet.
		/// </summary>
		internal static BepInEx.Logging.ManualLogSource InstanceLogger
		{
			get { return Instance?.Logger; }
		}

		/// <summary>
		/// Steps run in dependency order: Instance first, the bundle before shader replacement and
		/// AfterStart, and the catalog callback is registered before the language hook.
		/// </summary>
		private void Start()
		{
			Instance = this;

			BeforeStart();

			using (Stream bundleStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SmolCebela_Deku.sydelinsmolcebela_deku"))
			{
				assetBundle = AssetBundle.LoadFromStream(bundleStream);
			}

			// BodyCatalogInit runs once the body catalog is available, which is when
			// BodyCatalog.FindBodyPrefab can resolve DekuBody.
			BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);

			// Installs LanguageLoadStrings as a detour around Language.LoadStrings so the skin
			// tokens get text on each language load.
			HookEndpointManager.Add(typeof(Language).GetMethod("LoadStrings"), new Action<Action<Language>, Language>(LanguageLoadStrings));

			ReplaceShaders();

			AfterStart();
		}

		/// <summary>
		/// Adds the handler on every call, so a second Start would subscribe and invoke it twice.
		/// </summary>
		private void BeforeStart()
		{
			BeforeStartDelegate += _DynamicSkinExtension.BeforeStart;

			BeforeStartDelegate?.Invoke();
		}

		private void AfterStart()
		{
			AfterStartDelegate += _DynamicSkinExtension.AfterStart;

			AfterStartDelegate?.Invoke();
		}

		/// <summary>
		/// Static multicast delegates; each gets one handler from DynamicSkinExtension and is
		/// invoked right after subscribing.
		/// </summary>
		private static VoidDelegate BeforeStartDelegate;

		private static VoidDelegate AfterStartDelegate;

		private static VoidDelegate BeforeBodyCatalogDelegate;

		private static VoidDelegate AfterBodyCatalogDelegate;

		/// <summary>
		/// Static because BodyCatalogInit, which calls it, is passed as a static callback.
		/// </summary>
		private static void BeforeBodyCatalogInit()
		{
			BeforeBodyCatalogDelegate += _DynamicSkinExtension.BeforeBodyCatalogInit;

			BeforeBodyCatalogDelegate?.Invoke();
		}

		private static void AfterBodyCatalogInit()
		{
			AfterBodyCatalogDelegate += _DynamicSkinExtension.AfterBodyCatalogInit;

			AfterBodyCatalogDelegate?.Invoke();
		}

		/// <summary>
		/// Gives both skin materials the game's HGStandard shader loaded through Addressables.
		/// </summary>
		private static void ReplaceShaders()
		{
			LoadMaterialsWithReplacedShader(
				shaderPath: "RoR2/Base/Shaders/HGStandard.shader",
				materialPaths: new[]
				{
					"Assets/Skins/Modded/Deku/Smol/SmolMat.mat",
					"Assets/Skins/Modded/Deku/Smol/SmolSkinnyMat.mat"
				}
			);
		}

		/// <summary>
		/// WaitForCompletion blocks until the shader is loaded; each material path must exist in
		/// the bundle, since a null Material would throw on the shader assignment.
		/// </summary>
		private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
		{
			Shader shader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();

			foreach (string materialPath in materialPaths)
			{
				Material material = assetBundle.LoadAsset<Material>(materialPath);
				material.shader = shader;
				materialsWithRoRShader.Add(material);
			}
		}

		/// <summary>
		/// Calls the original first so the base strings are loaded, then sets both skin tokens,
		/// which map to the same display name.
		/// </summary>
		private static void LanguageLoadStrings(Action<Language> orig, Language self)
		{
			orig.Invoke(self);

			self.SetStringByToken(
				token: "SYDELIN_SKIN_SMOLDEKU_NAME",
				value: "SmolCebela"
			);
			self.SetStringByToken(
				token: "SYDELIN_SKIN_SMOLDEKUSKINNY_NAME",
				value: "SmolCebela"
			);

		}

		/// <summary>
		/// Replacement body for SkinDef.Awake that never calls orig, so Awake is skipped while this
		/// hook is installed.
		/// </summary>
		private static void Nothing(Action<SkinDef> orig, SkinDef self) { }

		/// <summary>
		/// Suppresses SkinDef.Awake while the skins are built, because
		/// ScriptableObject.CreateInstance runs Awake on the new SkinDef before its fields are
		/// filled; the hook is removed afterwards so other SkinDefs behave normally.
		/// </summary>
		private static void BodyCatalogInit()
		{
			BeforeBodyCatalogInit();

			MethodInfo SkinDef_AwakeMethodInfo = typeof(SkinDef).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic);

			HookEndpointManager.Add(SkinDef_AwakeMethodInfo, new Action<Action<SkinDef>, SkinDef>(Nothing));

			AddDekuBodySmolDekuSkin();

			AddDekuBodySmolDekuSkinnySkin();

			HookEndpointManager.Remove(SkinDef_AwakeMethodInfo, new Action<Action<SkinDef>, SkinDef>(Nothing));

			AfterBodyCatalogInit();
		}

		/// <summary>
		/// Raised after a skin is appended; DynamicSkinExtension.BeforeBodyCatalogInit subscribes
		/// to it.
		/// </summary>
		private static event EventHandler<SkinAddedArgs> DekuBodySmolDekuSkinAddedEvent;

		private static void DekuBodySmolDekuSkinAdded(SkinDef skinDef, GameObject bodyPrefab)
		{
			DekuBodySmolDekuSkinAddedEvent(Instance, new SkinAddedArgs(skinDef, bodyPrefab));
		}

		/// <summary>
		/// Carries the added SkinDef and the body prefab it was added to; both properties are set
		/// once in the constructor.
		/// </summary>
		public class SkinAddedArgs : EventArgs
		{
			public SkinDef skinDef
			{
				get;
			}
			public GameObject bodyPrefab
			{
				get;
			}
			public SkinAddedArgs(SkinDef newSkinDef, GameObject newGameObject)
			{
				skinDef = newSkinDef;
				bodyPrefab = newGameObject;
			}
		}

		/// <summary>
		/// Builds the SmolDeku SkinDef and appends it to DekuBody's skins; a missing prefab,
		/// ModelLocator or ModelSkinController logs a warning and returns without adding anything.
		/// </summary>
		private static void AddDekuBodySmolDekuSkin()
		{
			string bodyName = "DekuBody";
			string skinName = "SmolDeku";

			try
			{
				GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);

				if (!bodyPrefab)
				{
					InstanceLogger.LogWarning(String.Concat("Failed to add \"", skinName, "\" skin because \"", bodyName, "\" doesn't exist"));
					return;
				}

				ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();

				if (!modelLocator)
				{
					InstanceLogger.LogWarning(String.Concat("Failed to add \"", skinName, "\" skin to \"", bodyName, "\" because it doesn't have \"ModelLocator\" component"));
					return;
				}

				// A null modelTransform throws here and is logged by the general catch below.
				GameObject model = modelLocator.modelTransform.gameObject;

				ModelSkinController modelSkinController = model ? model.GetComponent<ModelSkinController>() : null;

				if (!modelSkinController)
				{
					InstanceLogger.LogWarning(String.Concat("Failed to add \"", skinName, "\" skin to \"", bodyName, "\" because it doesn't have \"ModelSkinController\" component"));
					return;
				}

				// Inactive renderers are included so the "Body" renderer is found even when
				// disabled; First throws if none has that name, and TryCatchThrow reports it under
				// the section label.
				Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);

				SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();

				// Each TryCatchThrow label names the section that failed, which the FieldException
				// catch logs.
				TryCatchThrow("Icon",
					delegate
					{
						skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\SmolCebela_Deku\\Icons\\SmolDekuIcon.png");
					}
				);

				skin.name = skinName;
				skin.nameToken = "SYDELIN_SKIN_SMOLDEKU_NAME";
				skin.rootObject = model;

				TryCatchThrow("Base Skins",
					delegate
					{
						skin.baseSkins = Array.Empty<SkinDef>();
					}
				);

				TryCatchThrow("Unlockable Name",
					delegate
					{
						skin.unlockableDef = null;
					}
				);

				TryCatchThrow("Game Object Activations",
					delegate
					{
						skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();
					}
				);

				TryCatchThrow("Renderer Infos",
					delegate
					{
						skin.rendererInfos = new CharacterModel.RendererInfo[]
						{
							new CharacterModel.RendererInfo
							{
								defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/Modded/Deku/Smol/SmolMat.mat"),
								defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
								ignoreOverlays = false,
								renderer = renderers.First(r => r.name == "Body")
							},
						};
					}
				);

				TryCatchThrow("Mesh Replacements",
					delegate
					{
						skin.meshReplacements = new SkinDef.MeshReplacement[]
						{
							new SkinDef.MeshReplacement
							{
								mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\SmolCebela_Deku\\Meshes\\DekuSmolBody.mesh"),
								renderer = renderers.First(r => r.name == "Body")
							}
						};
					}
				);

				TryCatchThrow("Minion Skin Replacements",
					delegate
					{
						skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();
					}
				);

				TryCatchThrow("Projectile Ghost Replacements",
					delegate
					{
						skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();
					}
				);

				// Appends the skin: a controller with 3 skins grows to 4 and the new one goes to
				// index 3, after which the catalog's entry for this body is pointed at the same
				// array.
				Array.Resize(ref modelSkinController.skins, modelSkinController.skins.Length + 1);
				modelSkinController.skins[modelSkinController.skins.Length - 1] = skin;
				BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = modelSkinController.skins;

				// Runs only after the skin is in both arrays, so handlers see it already
				// registered.
				DekuBodySmolDekuSkinAdded(skin, bodyPrefab);
			}
			catch (FieldException e)
			{
				// Logs the section label carried as the message, then the underlying exception.
				InstanceLogger.LogWarning(String.Concat("Failed to add \"", skinName, "\" skin to \"", bodyName, "\""));
				InstanceLogger.LogWarning(String.Concat("Field causing issue: ", e.Message));
				InstanceLogger.LogError(e.InnerException);
			}
			catch (Exception e)
			{
				// Covers failures outside the labelled sections, such as the null modelTransform
				// case.
				InstanceLogger.LogWarning(String.Concat("Failed to add \"", skinName, "\" skin to \"", bodyName, "\""));
				InstanceLogger.LogError(e);
			}
		}

		private static event EventHandler<SkinAddedArgs> DekuBodySmolDekuSkinnySkinAddedEvent;

		/// <summary>
		/// Same pattern as DekuBodySmolDekuSkinAdded, for the skinny variant.
		/// </summary>
		private static void DekuBodySmolDekuSkinnySkinAdded(SkinDef skinDef, GameObject bodyPrefab)
		{
			DekuBodySmolDekuSkinnySkinAddedEvent(Instance, new SkinAddedArgs(skinDef, bodyPrefab));
		}

		/// <summary>
		/// Same build as AddDekuBodySmolDekuSkin but with the skinny icon, material and mesh; it is
		/// gated by a config value.
		/// </summary>
		private static void AddDekuBodySmolDekuSkinnySkin()
		{
			// Bind creates the SmolDekuSkinny.Enabled entry with default false, so this skin is
			// added only when a user sets it to true; the skinny modifications are registered
			// regardless.
			if (!Instance.Config.Bind<bool>("SmolDekuSkinny", "Enabled", false).Value)
			{
				return;
			}

			string bodyName = "DekuBody";
			string skinName = "SmolDekuSkinny";

			try
			{
				GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);

				if (!bodyPrefab)
				{
					InstanceLogger.LogWarning(String.Concat("Failed to add \"", skinName, "\" skin because \"", bodyName, "\" doesn't exist"));
					return;
				}

				ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();

				if (!modelLocator)
				{
					InstanceLogger.LogWarning(String.Concat("Failed to add \"", skinName, "\" skin to \"", bodyName, "\" because it doesn't have \"ModelLocator\" component"));
					return;
				}

				GameObject model = modelLocator.modelTransform.gameObject;

				ModelSkinController modelSkinController = model ? model.GetComponent<ModelSkinController>() : null;

				if (!modelSkinController)
				{
					InstanceLogger.LogWarning(String.Concat("Failed to add \"", skinName, "\" skin to \"", bodyName, "\" because it doesn't have \"ModelSkinController\" component"));
					return;
				}

				Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);

				SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();

				TryCatchThrow("Icon",
					delegate
					{
						skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\SmolCebela_Deku\\Icons\\SmolDekuSkinnyIcon.png");
					}
				);

				skin.name = skinName;
				skin.nameToken = "SYDELIN_SKIN_SMOLDEKUSKINNY_NAME";
				skin.rootObject = model;

				TryCatchThrow("Base Skins",
					delegate
					{
						skin.baseSkins = Array.Empty<SkinDef>();
					}
				);

				TryCatchThrow("Unlockable Name",
					delegate
					{
						skin.unlockableDef = null;
					}
				);

				TryCatchThrow("Game Object Activations",
					delegate
					{
						skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();
					}
				);

				TryCatchThrow("Renderer Infos",
					delegate
					{
						skin.rendererInfos = new CharacterModel.RendererInfo[]
						{
							new CharacterModel.RendererInfo
							{
								defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Skins/Modded/Deku/Smol/SmolSkinnyMat.mat"),
								defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
								ignoreOverlays = false,
								renderer = renderers.First(r => r.name == "Body")
							},
						};
					}
				);

				TryCatchThrow("Mesh Replacements",
					delegate
					{
						skin.meshReplacements = new SkinDef.MeshReplacement[]
						{
							new SkinDef.MeshReplacement
							{
								mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\SmolCebela_Deku\\Meshes\\DekuSmolAltBody.mesh"),
								renderer = renderers.First(r => r.name == "Body")
							}
						};
					}
				);

				TryCatchThrow("Minion Skin Replacements",
					delegate
					{
						skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();
					}
				);

				TryCatchThrow("Projectile Ghost Replacements",
					delegate
					{
						skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();
					}
				);

				// Same append as the SmolDeku skin; when both are enabled this one lands one slot
				// after it.
				Array.Resize(ref modelSkinController.skins, modelSkinController.skins.Length + 1);
				modelSkinController.skins[modelSkinController.skins.Length - 1] = skin;
				BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = modelSkinController.skins;

				DekuBodySmolDekuSkinnySkinAdded(skin, bodyPrefab);
			}
			catch (FieldException e)
			{
				InstanceLogger.LogWarning(String.Concat("Failed to add \"", skinName, "\" skin to \"", bodyName, "\""));
				InstanceLogger.LogWarning(String.Concat("Field causing issue: ", e.Message));
				InstanceLogger.LogError(e.InnerException);
			}
			catch (Exception e)
			{
				InstanceLogger.LogWarning(String.Concat("Failed to add \"", skinName, "\" skin to \"", bodyName, "\""));
				InstanceLogger.LogError(e);
			}
		}

		/// <summary>
		/// Runs the action and wraps any exception in a FieldException labelled with the message; a
		/// null action does nothing.
		/// </summary>
		private static void TryCatchThrow(string message, Action action)
		{
			try
			{
				if (action == null)
				{
					return;
				}
				action.Invoke();
			}
			catch (Exception ex)
			{
				throw new FieldException(message, ex);
			}
		}

		/// <summary>
		/// Marks failures raised through TryCatchThrow so the skin builders can log which section
		/// failed.
		/// </summary>
		private class FieldException : Exception
		{
			public FieldException(string message, Exception innerException) : base(message, innerException)
			{
			}
		}

		/// <summary>
		/// Parameterless signature used by the four lifecycle delegates.
		/// </summary>
		public delegate void VoidDelegate();
	}
}
