// Stand-in for the Unity engine and its Addressables, which no registry serves: objects, the
// transform tree, components and asset loading, only as far as the plugin, its dynamic skin
// manager and the example call them. Nothing is rendered, no physics runs, and the game's
// Addressables catalogue is not here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public class Object
	{
		private bool destroyed;

		public virtual string name
		{
			get; set;
		}

		public static implicit operator bool(Object obj)
		{
			return obj != null && !obj.destroyed;
		}

		public static GameObject Instantiate(GameObject original, Transform parent)
		{
			GameObject copy = new GameObject(original.name);
			copy.transform.SetParent(parent);
			for (int i = 0; i < original.transform.childCount; i++)
			{
				Instantiate(original.transform.GetChild(i).gameObject, copy.transform);
			}
			return copy;
		}

		public static void Destroy(Object obj)
		{
			obj.destroyed = true;
			(obj as GameObject)?.transform.SetParent(null);
		}
	}

	public sealed class GameObject : Object
	{
		private readonly List<Component> components = new List<Component>();

		public GameObject() : this("New Game Object")
		{
		}

		public GameObject(string name)
		{
			this.name = name;
			AddComponent<Transform>();
		}

		public Transform transform
		{
			get { return GetComponent<Transform>(); }
		}

		public T AddComponent<T>() where T : Component, new()
		{
			T component = new T();
			component.gameObject = this;
			components.Add(component);
			return component;
		}

		public T GetComponent<T>()
		{
			return components.OfType<T>().FirstOrDefault();
		}

		public T[] GetComponentsInChildren<T>(bool includeInactive)
		{
			IEnumerable<T> found = components.OfType<T>();
			for (int i = 0; i < transform.childCount; i++)
			{
				found = found.Concat(transform.GetChild(i).gameObject.GetComponentsInChildren<T>(includeInactive));
			}
			return found.ToArray();
		}
	}

	public class Component : Object
	{
		public GameObject gameObject
		{
			get; internal set;
		}

		public Transform transform
		{
			get { return gameObject.transform; }
		}

		public override string name
		{
			get { return gameObject.name; }
			set { gameObject.name = value; }
		}
	}

	public class Transform : Component
	{
		private readonly List<Transform> children = new List<Transform>();

		public Transform parent
		{
			get; private set;
		}

		public int childCount
		{
			get { return children.Count; }
		}

		public Transform GetChild(int index)
		{
			return children[index];
		}

		public void SetParent(Transform newParent)
		{
			parent?.children.Remove(this);
			parent = newParent;
			newParent?.children.Add(this);
		}
	}

	public class MonoBehaviour : Component
	{
	}

	public class ScriptableObject : Object
	{
		// Like the engine, runs the new object's own non-public Awake before handing it out.
		public static T CreateInstance<T>() where T : ScriptableObject
		{
			T instance = Activator.CreateInstance<T>();
			typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(instance, null);
			return instance;
		}
	}

	public class Material : Object
	{
		public Shader shader;
	}

	public class Shader : Object
	{
	}

	public class Mesh : Object
	{
	}

	public class Sprite : Object
	{
	}

	public class Renderer : Component
	{
		public Material material;
	}

	public class SkinnedMeshRenderer : Renderer
	{
		public Mesh sharedMesh;
	}

	public class AnimationCurve
	{
	}

	public struct Vector3
	{
		public float x, y, z;

		public Vector3(float x, float y, float z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}
	}

	// Reads the plain text placeholder that stands in for a bundle's art: one asset a line by the
	// name it is asked for, a prefab followed by its bone chain ("Base.prefab>Bone1>Bone2"). An
	// asset is made once, named by its file name as the engine names it, and handed out again
	// on every later load.
	public class AssetBundle : Object
	{
		private string[][] entries;

		private readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

		public static AssetBundle LoadFromStream(Stream stream)
		{
			using (StreamReader reader = new StreamReader(stream))
			{
				return new AssetBundle
				{
					entries = reader.ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(line => line.Split('>')).ToArray()
				};
			}
		}

		public T LoadAsset<T>(string name) where T : Object
		{
			string[] entry = entries.FirstOrDefault(e => e[0] == name);
			if (entry == null)
			{
				return null;
			}
			if (!loaded.TryGetValue(name, out Object asset))
			{
				asset = Activator.CreateInstance<T>();
				asset.name = Path.GetFileNameWithoutExtension(name.Replace('\\', '/'));
				Transform parent = (asset as GameObject)?.transform;
				foreach (string boneName in entry.Skip(1))
				{
					Transform bone = new GameObject(boneName).transform;
					bone.SetParent(parent);
					parent = bone;
				}
				loaded[name] = asset;
			}
			return asset as T;
		}
	}
}

namespace UnityEngine.Rendering
{
	public enum ShadowCastingMode
	{
		On = 1
	}
}

namespace UnityEngine.AddressableAssets
{
	// The game's catalogue is not here: an asset comes back new, named by its key.
	public static class Addressables
	{
		public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object
		{
			T asset = Activator.CreateInstance<T>();
			asset.name = key.ToString();
			return new AsyncOperationHandle<T>(asset);
		}
	}

	public struct AsyncOperationHandle<T>
	{
		private readonly T result;

		public AsyncOperationHandle(T result)
		{
			this.result = result;
		}

		public T WaitForCompletion()
		{
			return result;
		}
	}
}
