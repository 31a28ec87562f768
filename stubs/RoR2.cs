// Stand-in for Risk of Rain 2's own assembly (namespace RoR2, ChildLocator and DynamicBone), which
// no registry serves: skins, the body catalog, language strings and the model's components, only
// as far as the plugin, its dynamic skin manager and the example call them. The game's strings,
// rendering and bone physics are not here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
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

		// The game's own setup of a new skin is not rebuilt.
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void Awake()
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Apply(GameObject modelObject)
		{
			foreach (CharacterModel.RendererInfo rendererInfo in rendererInfos)
			{
				rendererInfo.renderer.material = rendererInfo.defaultMaterial;
			}
			foreach (MeshReplacement meshReplacement in meshReplacements)
			{
				((SkinnedMeshRenderer)meshReplacement.renderer).sharedMesh = meshReplacement.mesh;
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

	public class CharacterModel : MonoBehaviour
	{
		public struct RendererInfo
		{
			public Material defaultMaterial;
			public UnityEngine.Rendering.ShadowCastingMode defaultShadowCastingMode;
			public bool ignoreOverlays;
			public Renderer renderer;
		}
	}

	public class UnlockableDef : ScriptableObject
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
				return;
			}
			onAvailable += callback;
		}

		public void MakeAvailable()
		{
			available = true;
			onAvailable?.Invoke();
			onAvailable = null;
		}
	}

	public enum BodyIndex
	{
		None = -1
	}

	public static class BodyCatalog
	{
		private static GameObject[] bodyPrefabs = Array.Empty<GameObject>();

		public static SkinDef[][] skins = Array.Empty<SkinDef[]>();

		public static readonly ResourceAvailability availability = new ResourceAvailability();

		// The host's part: the game fills the catalog with every body and each body's skins.
		public static void SetBodyPrefabs(GameObject[] newBodyPrefabs)
		{
			bodyPrefabs = newBodyPrefabs;
			skins = bodyPrefabs.Select(body => body.GetComponent<ModelLocator>()?.modelTransform.gameObject.GetComponent<ModelSkinController>()?.skins ?? Array.Empty<SkinDef>()).ToArray();
		}

		public static GameObject FindBodyPrefab(string bodyName)
		{
			return bodyPrefabs.FirstOrDefault(body => body.name == bodyName);
		}

		public static BodyIndex FindBodyIndex(GameObject bodyPrefab)
		{
			return (BodyIndex)Array.IndexOf(bodyPrefabs, bodyPrefab);
		}
	}

	public class Language
	{
		private readonly Dictionary<string, string> strings = new Dictionary<string, string>();

		// The game's language files are not here, so there are no strings of its own to load.
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void LoadStrings()
		{
		}

		public void SetStringByToken(string token, string value)
		{
			strings[token] = value;
		}

		public string GetLocalizedStringByToken(string token)
		{
			return strings.TryGetValue(token, out string value) ? value : token;
		}
	}

	public class ModelLocator : MonoBehaviour
	{
		public Transform modelTransform;
	}

	public class ModelSkinController : MonoBehaviour
	{
		public SkinDef[] skins;

		public void ApplySkin(int skinIndex)
		{
			skins[skinIndex].Apply(gameObject);
		}
	}
}

public class ChildLocator : MonoBehaviour
{
	public Transform FindChild(string childName)
	{
		return gameObject.GetComponentsInChildren<Transform>(true).FirstOrDefault(child => child.name == childName);
	}
}

public class DynamicBone : MonoBehaviour
{
	public enum FreezeAxis
	{
		None
	}

	public Transform m_Root;
	public float m_Damping, m_Elasticity, m_Stiffness, m_Inert, m_Radius, m_EndLength;
	public AnimationCurve m_DampingDistrib, m_ElasticityDistrib, m_StiffnessDistrib, m_InertDistrib, m_RadiusDistrib;
	public Vector3 m_EndOffset, m_Gravity, m_Force;
	public List<Transform> m_Exclusions;
	public FreezeAxis m_FreezeAxis;
}
