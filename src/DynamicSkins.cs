/*
 * Hangs extra prefab parts on a character model when one of its registered skins is applied, and
 * takes them off when the next skin goes on. Callers register skins with AddSkinDef and file
 * Modifications under a skin's name token with AddModification. SkinDefApply lets the skin's own
 * Apply run, removes the parts left by that model's previous apply, then instantiates each
 * modification's prefab under its ChildLocator attachment point. A modification with
 * DynamicBoneData also gets a DynamicBone whose root and exclusions are found by name inside the
 * new part.
 */
using BepInEx.Logging;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace RuneFoxMods.DynamicSkins
{
	public class DynamicSkinManager
	{
		/// <summary>
		/// Must be set before any apply fails, since the catch in SkinDefApply logs through it.
		/// </summary>
		public ManualLogSource InstanceLogger;

		// Each skin token's modifications, with the skinIndex each was added under.
		private readonly Dictionary<string, List<KeyValuePair<int, Modification>>> modifications = new Dictionary<string, List<KeyValuePair<int, Modification>>>();

		/// <summary>
		/// Only skins in this set get parts, so a skin that merely shares a name token with a
		/// registered one hangs nothing.
		/// </summary>
		private readonly HashSet<SkinDef> skinDefs = new HashSet<SkinDef>();

		// The parts that the last apply hung on each model.
		private readonly Dictionary<GameObject, List<GameObject>> appliedParts = new Dictionary<GameObject, List<GameObject>>();

		public void AddModification(string skinNameToken, int skinIndex, Modification modification)
		{
			if (!modifications.TryGetValue(skinNameToken, out List<KeyValuePair<int, Modification>> skinModifications))
			{
				skinModifications = new List<KeyValuePair<int, Modification>>();
				modifications[skinNameToken] = skinModifications;
			}
			// Duplicates are kept, so a modification added twice is hung twice on each apply.
			skinModifications.Add(new KeyValuePair<int, Modification>(skinIndex, modification));
		}

		public void AddSkinDef(SkinDef skinDef)
		{
			skinDefs.Add(skinDef);
		}

		/// <summary>
		/// Takes its arguments in the order a hook receives them: the orig delegate, then the skin,
		/// then the model.
		/// </summary>
		public void SkinDefApply(Action<SkinDef, GameObject> orig, SkinDef self, GameObject model)
		{
			// The skin's own material and mesh changes happen first, and they still happen if
			// hanging the parts later fails.
			orig(self, model);

			try
			{
				// Whatever skin comes next, the parts of the one before are taken off first.
				if (appliedParts.TryGetValue(model, out List<GameObject> parts))
				{
					parts.ForEach(UnityEngine.Object.Destroy);
					appliedParts.Remove(model);
				}

				// An unregistered skin, or one with no modifications, such as a default skin,
				// stops here after the old parts are already gone.
				if (!skinDefs.Contains(self) || !modifications.TryGetValue(self.nameToken, out List<KeyValuePair<int, Modification>> skinModifications))
				{
					return;
				}

				ChildLocator childLocator = model.GetComponent<ChildLocator>();
				parts = new List<GameObject>();
				// The list is stored before the loop, so parts hung before an exception are still
				// removed by the next apply.
				appliedParts[model] = parts;

				// OrderBy is stable, so parts with the same skinIndex keep their add order. For
				// example, parts added with indexes 1 and then 0 are hung index 0 first.
				foreach (Modification modification in skinModifications.OrderBy(pair => pair.Key).Select(pair => pair.Value))
				{
					// A model without a ChildLocator throws here, and the catch below logs the
					// failure.
					GameObject part = UnityEngine.Object.Instantiate(modification.prefab, childLocator.FindChild(modification.childLocatorNameForAttachment));
					parts.Add(part);

					if (modification.dynamicBoneData != null)
					{
						AddDynamicBone(part, modification.dynamicBoneData);
					}
				}
			}
			catch (Exception e)
			{
				InstanceLogger.LogWarning(String.Concat("Failed to apply the modifications of \"", self.name, "\" skin"));
				InstanceLogger.LogError(e);
			}
		}

		private static void AddDynamicBone(GameObject part, DynamicBoneData data)
		{
			// The search includes the part itself and all its descendants, and takes the first
			// name match. A missing name throws InvalidOperationException, which SkinDefApply
			// catches and logs.
			Transform root = part.GetComponentsInChildren<Transform>(true).First(t => t.name == data.root);
			Transform[] underRoot = root.gameObject.GetComponentsInChildren<Transform>(true);

			DynamicBone dynamicBone = part.AddComponent<DynamicBone>();
			dynamicBone.m_Root = root;
			dynamicBone.m_Damping = data.damping;
			dynamicBone.m_DampingDistrib = data.dampingDistrib;
			dynamicBone.m_Elasticity = data.elasticity;
			dynamicBone.m_ElasticityDistrib = data.elasticityDistrib;
			dynamicBone.m_Stiffness = data.stiffness;
			dynamicBone.m_StiffnessDistrib = data.stiffnessDistrib;
			dynamicBone.m_Inert = data.inert;
			dynamicBone.m_InertDistrib = data.inertDistrib;
			dynamicBone.m_Radius = data.radius;
			dynamicBone.m_RadiusDistrib = data.radiusDistrib;
			dynamicBone.m_EndLength = data.endLength;
			dynamicBone.m_EndOffset = data.endOffset;
			dynamicBone.m_Gravity = data.gravity;
			dynamicBone.m_Force = data.force;
			// Exclusion names are looked up only under the root, and each name must match a
			// transform there, or First throws.
			dynamicBone.m_Exclusions = data.exclusions.Select(exclusion => underRoot.First(t => t.name == exclusion)).ToList();
			dynamicBone.m_FreezeAxis = data.freezeAxis;
		}
	}

	public class Modification
	{
		public readonly string childLocatorNameForAttachment;

		public readonly GameObject prefab;

		/// <summary>
		/// Null means the part is hung without a DynamicBone.
		/// </summary>
		public DynamicBoneData dynamicBoneData;

		// The part is hung under its attachment point (isParent true, the only value given). The
		// manager files it by the skinNameToken and skinIndex handed to AddModification.
		public Modification(string bundlePath, string childLocatorNameForAttachment, string bodyName, string skinNameToken, int skinIndex, bool isParent, AssetBundle assetBundle)
		{
			this.childLocatorNameForAttachment = childLocatorNameForAttachment;
			prefab = assetBundle.LoadAsset<GameObject>(bundlePath);
		}
	}

	/// <summary>
	/// Holds DynamicBone settings, which AddDynamicBone copies field by field. The root and
	/// exclusions are names that are resolved to transforms only when the part is hung.
	/// </summary>
	public class DynamicBoneData
	{
		public string root;
		public float damping, elasticity, stiffness, inert, radius, endLength;
		public AnimationCurve dampingDistrib, elasticityDistrib, stiffnessDistrib, inertDistrib, radiusDistrib;
		public Vector3 endOffset, gravity, force;
		public List<DynamicBoneColliderData> colliders;
		public List<string> exclusions;
		public DynamicBone.FreezeAxis freezeAxis;

		public DynamicBoneData(string root, float damping, AnimationCurve dampingDistrib, float elasticity, AnimationCurve elasticityDistrib, float stiffness, AnimationCurve stiffnessDistrib, float inert, AnimationCurve inertDistrib, float radius, AnimationCurve radiusDistrib, float endLength, Vector3 endOffset, Vector3 gravity, Vector3 force, List<DynamicBoneColliderData> colliders, List<string> exclusions, DynamicBone.FreezeAxis freezeAxis)
		{
			this.root = root;
			this.damping = damping;
			this.dampingDistrib = dampingDistrib;
			this.elasticity = elasticity;
			this.elasticityDistrib = elasticityDistrib;
			this.stiffness = stiffness;
			this.stiffnessDistrib = stiffnessDistrib;
			this.inert = inert;
			this.inertDistrib = inertDistrib;
			this.radius = radius;
			this.radiusDistrib = radiusDistrib;
			this.endLength = endLength;
			this.endOffset = endOffset;
			this.gravity = gravity;
			this.force = force;
			this.colliders = colliders;
			this.exclusions = exclusions;
			this.freezeAxis = freezeAxis;
		}
	}

	// Every caller passes an empty collider list, so a collider's data holds nothing.
	public class DynamicBoneColliderData
	{
	}
}
