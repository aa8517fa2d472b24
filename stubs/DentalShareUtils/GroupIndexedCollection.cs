// Stand-in for the maker's utility library: a collection of items indexed by a unique key and
// gathered in groups, with the members that the download client uses.
using System;
using System.Collections;
using System.Collections.Generic;

namespace DentalShareUtils
{
    public class GroupIndexedCollection<T, TKey, TGroup> : IEnumerable<T>
    {
        private readonly Func<T, TKey> keyOf;
        private readonly Func<T, TGroup> groupOf;
        private readonly Dictionary<TKey, T> items = new Dictionary<TKey, T>();
        private readonly Dictionary<TGroup, List<T>> groups = new Dictionary<TGroup, List<T>>();

        public GroupIndexedCollection(Func<T, TKey> keyOf, Func<T, TGroup> groupOf)
        {
            this.keyOf = keyOf;
            this.groupOf = groupOf;
        }

        public int Count { get { return items.Count; } }

        /// <summary>
        /// Throws ArgumentException when an item with the same key is held already.
        /// </summary>
        public void Add(T item)
        {
            TGroup group = groupOf(item);
            items.Add(keyOf(item), item);
            if (!groups.TryGetValue(group, out List<T> members))
            {
                members = new List<T>();
                groups.Add(group, members);
            }
            members.Add(item);
        }

        /// <summary>
        /// Removes the item from its key and its group; a group left empty goes too.
        /// </summary>
        public bool Remove(T item)
        {
            if (!items.Remove(keyOf(item))) { return false; }
            TGroup group = groupOf(item);
            if (groups.TryGetValue(group, out List<T> members))
            {
                members.Remove(item);
                if (members.Count == 0) { groups.Remove(group); }
            }
            return true;
        }

        public bool ContainsKey(TKey key)
        {
            return items.ContainsKey(key);
        }

        public T this[TKey key]
        {
            get { return items[key]; }
        }

        public bool ContainsGroup(TGroup group)
        {
            return groups.ContainsKey(group);
        }

        /// <summary>
        /// The items of the group; throws KeyNotFoundException for a group that is not held.
        /// </summary>
        public IEnumerable<T> this[TGroup group]
        {
            get { return groups[group].AsReadOnly(); }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return items.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
