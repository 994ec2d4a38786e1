using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace elnoTo
{
	/// <summary>
	/// Compares two versions of a list of records, matched by a key property.
	/// </summary>
	internal static class MergeUpdate
	{
		/// <summary>
		/// Sorts the differences between the old and the new records: the new ones whose key was not there (added),
		/// the old ones whose key is gone (removed), and the new ones where one of the compared properties differs
		/// from the old record with the same key (changed).
		/// </summary>
		public static void WhatsChanged<T>(IEnumerable<T> oldItems, IEnumerable<T> newItems, ref IList<T> added, ref IList<T> removed, ref IList<T> changed, string keyProperty, string[] compareProperties)
		{
			// keyProperty must name a public property of T; names in compareProperties that don't
			// are ignored. The three lists are only appended to, never cleared.
			PropertyInfo key = typeof(T).GetProperty(keyProperty);
			PropertyInfo[] compared = compareProperties.Select(name => typeof(T).GetProperty(name)).Where(p => p != null).ToArray();

			Dictionary<object, T> oldByKey = new Dictionary<object, T>();
			foreach (T item in oldItems)
				oldByKey[key.GetValue(item, null)] = item;

			HashSet<object> newKeys = new HashSet<object>();
			foreach (T item in newItems)
			{
				object id = key.GetValue(item, null);
				newKeys.Add(id);
				T old;
				if (!oldByKey.TryGetValue(id, out old))
					added.Add(item);
				else if (compared.Any(p => !object.Equals(p.GetValue(old, null), p.GetValue(item, null))))
					changed.Add(item);
			}

			foreach (KeyValuePair<object, T> pair in oldByKey)
			{
				if (!newKeys.Contains(pair.Key))
					removed.Add(pair.Value);
			}
		}
	}
}
