/// <summary>
/// Two way multimap
/// </summary>
using System.Collections.Generic;
namespace CALSARIX
{
	/// <summary>
	/// Keeps a one-to-one mapping in both directions, with forward mapping keys to values and
	/// backward mapping values to keys. Each mutator changes both dictionaries together.
	/// </summary>
	public class TwowayMap<K, V>
	{
		private Dictionary<K, V> forward = new Dictionary<K, V>();
		private Dictionary<V, K> backward = new Dictionary<V, K>();

		public void Add(K key, V value)
		{
			// Both old pairings are removed first. For example, with a→1 and b→2, Add(a, 2) drops
			// both pairs, leaving only a→2.
			RemoveForward(key);
			RemoveBackward(value);
			forward[key] = value;
			backward[value] = key;
		}

		/// <summary>
		/// Throws KeyNotFoundException for an absent key; check ContainsForward first.
		/// </summary>
		public V GetForward(K key)
		{
			return forward[key];
		}

		public K GetBackward(V key)
		{
			return backward[key];
		}

		public Dictionary<K, V>.KeyCollection KeysForward
		{
			get
			{
				return forward.Keys;
			}
		}

		public Dictionary<V, K>.KeyCollection KeysBackward
		{
			get
			{
				return backward.Keys;
			}
		}

		public void RemoveForward(K k)
		{
			if (!forward.ContainsKey(k))
			{
				return;
			}
			V v = forward[k];
			forward.Remove(k);
			backward.Remove(v);
		}

		public void RemoveBackward(V v)
		{
			if (!backward.ContainsKey(v))
			{
				return;
			}
			K k = backward[v];
			forward.Remove(k);
			backward.Remove(v);
		}

		public void Clear()
		{
			forward.Clear();
			backward.Clear();
		}

		public bool ContainsForward(K k)
		{
			return forward.ContainsKey(k);
		}

		public bool ContainsBackward(V v)
		{
			return backward.ContainsKey(v);
		}
	}
}
