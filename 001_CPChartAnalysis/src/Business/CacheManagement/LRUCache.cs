/*
 * A fixed-capacity key-value cache that evicts the least recently used entry. A dictionary maps
 * each key to its node in a linked list. The list runs from most recently used at the head to
 * next-to-evict at the tail. Every public member takes the same lock, so the map and the list
 * change together and each mapped key has exactly one node in the list. Get and TryGet move a hit
 * to the head. Put either replaces the node for an existing key or evicts the tail when the cache
 * is full, then inserts the new node at the head.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace CP_ChartAnalysis.Business.CacheManagement
{
    /// <summary>
    /// LRU (Least Recently Used) 缓存实现
    /// 线程安全的固定大小缓存，自动淘汰最近最少使用的项
    /// </summary>
    /// <typeparam name="K">缓存键类型</typeparam>
    /// <typeparam name="V">缓存值类型</typeparam>
    public class LRUCache<K, V>
    {
        private readonly int _capacity;
        /// <summary>
        /// Maps a key to its list node, so both lookup and relinking avoid scanning the list.
        /// </summary>
        private readonly Dictionary<K, LinkedListNode<CacheItem>> _cacheMap;
        /// <summary>
        /// Holds the recency order; RemoveLeastRecentlyUsed always takes from the tail.
        /// </summary>
        private readonly LinkedList<CacheItem> _lruList;
        /// <summary>
        /// Guards both collections. Reads also lock because a hit reorders the list.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// 创建一个新的 LRU 缓存实例
        /// </summary>
        /// <param name="capacity">缓存容量（最大条目数）</param>
        public LRUCache(int capacity)
        {
            _capacity = capacity;
            // The capacity also sizes the dictionary up front, so a negative capacity makes this
            // constructor throw ArgumentOutOfRangeException.
            _cacheMap = new Dictionary<K, LinkedListNode<CacheItem>>(capacity);
            _lruList = new LinkedList<CacheItem>();
        }

        /// <summary>
        /// 获取缓存项（线程安全）
        /// </summary>
        /// <param name="key">缓存键</param>
        /// <returns>缓存值，如果不存在则返回 default(V)</returns>
        [return: MaybeNull]
        public V Get(K key)
        {
            lock (_lock)
            {
                if (_cacheMap.TryGetValue(key, out var node))
                {
                    // 移到头部（标记为最近使用）
                    _lruList.Remove(node);
                    // The same node is re-added, so the dictionary entry for the key stays valid
                    // without an update.
                    _lruList.AddFirst(node);
                    return node.Value.Value;
                }
                // A miss and a stored default value look the same here; use TryGet to tell them
                // apart.
                return default(V);
            }
        }

        /// <summary>
        /// 尝试获取缓存项（线程安全）
        /// </summary>
        /// <param name="key">缓存键</param>
        /// <param name="value">缓存值</param>
        /// <returns>是否成功获取</returns>
        public bool TryGet(K key, [MaybeNullWhen(false)] out V value)
        {
            lock (_lock)
            {
                // Same recency update as Get, but the bool result separates a miss from a stored
                // default value.
                if (_cacheMap.TryGetValue(key, out var node))
                {
                    value = node.Value.Value;
                    // 移到头部（标记为最近使用）
                    _lruList.Remove(node);
                    _lruList.AddFirst(node);
                    return true;
                }
                value = default(V)!;
                return false;
            }
        }

        /// <summary>
        /// 添加或更新缓存项（线程安全）
        /// </summary>
        /// <param name="key">缓存键</param>
        /// <param name="value">缓存值</param>
        public void Put(K key, V value)
        {
            lock (_lock)
            {
                // Replacing an existing key never evicts, because the count does not grow. With
                // capacity 2: Put A, Put B, Put A gives order A,B; then Put C finds the count at 2
                // and evicts B, leaving C,A.
                if (_cacheMap.TryGetValue(key, out var existingNode))
                {
                    // 更新值并移到头部
                    _lruList.Remove(existingNode);
                }
                else if (_cacheMap.Count >= _capacity)
                {
                    // 容量满，淘汰最旧项（尾部）
                    RemoveLeastRecentlyUsed();
                }

                // 添加新项到头部
                var newNode = new LinkedListNode<CacheItem>(new CacheItem(key, value));
                _lruList.AddFirst(newNode);
                // The indexer overwrites the stale node reference for an existing key and adds the
                // key otherwise.
                _cacheMap[key] = newNode;
            }
        }

        /// <summary>
        /// 添加缓存项（线程安全，兼容旧API）
        /// </summary>
        /// <param name="key">缓存键</param>
        /// <param name="value">缓存值</param>
        public void Add(K key, V value)
        {
            Put(key, value);
        }

        /// <summary>
        /// 清空所有缓存
        /// </summary>
        public void Clear()
        {
            lock (_lock)
            {
                _cacheMap.Clear();
                _lruList.Clear();
            }
        }

        /// <summary>
        /// 移除最近最少使用的项
        /// </summary>
        private void RemoveLeastRecentlyUsed()
        {
            // Last is null only when the list is empty, for example with capacity 0 before the
            // first Put.
            var lastNode = _lruList.Last;
            if (lastNode != null)
            {
                // The key stored inside the item is what lets eviction find the dictionary entry
                // from the tail node.
                _cacheMap.Remove(lastNode.Value.Key);
                _lruList.RemoveLast();
            }
        }

        /// <summary>
        /// 缓存项内部类
        /// </summary>
        private class CacheItem
        {
            public K Key { get; }
            public V Value { get; }

            public CacheItem(K key, V value)
            {
                Key = key;
                Value = value;
            }
        }
    }
}
