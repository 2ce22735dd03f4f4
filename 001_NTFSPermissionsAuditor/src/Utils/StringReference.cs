using System;
using System.Collections.Generic;
using System.Threading;

namespace NTFSPermissionsAuditor.Utils
{
    public static class StringReference
    {
        private static readonly Dictionary<int, LinkedList<WeakReference>> s_StringReferences = new Dictionary<int, LinkedList<WeakReference>>(1024);
        private static readonly Object s_Lock = new Object();
        private static volatile bool s_DisableCache = false;

        public static bool Disabled
        {
            get
            {
                return s_DisableCache;
            }
            set
            {
                s_DisableCache = value;
            }
        }

        /// <summary>
        /// If current baseline is duplicated in cache then baseline will be replaced with reference
        /// If baseline is not present in cache it will be added
        /// </summary>
        public static void SwapReference(ref string baseline)
        {
            baseline = GetReference(baseline);
        }

        /// <summary>
        /// If current baseline is duplicated in cache use reference otherwise add baseline to cache
        /// Do not modify baseline
        /// </summary>
        public static string GetReference(string baseline)
        {
            if (s_DisableCache) return baseline;
            if (baseline == null) return null;
            if (baseline.Length == 0) return string.Empty;

            var result = baseline;
            string cacheReference = null;

            try
            {
                lock (s_Lock)
                {
                    int baselineHashCode = baseline.GetHashCode();

                    LinkedList<WeakReference> equivalentStringReferences;
                    if (s_StringReferences.TryGetValue(baselineHashCode, out equivalentStringReferences))
                    {
                        // The collision resolution is implemented with linked lists.
                        // This is faster than allocating buckets for each hash code.
                        //
                        // To shorten the search within a bucket (linked list) blank references are removed from the list.
                        // This is advantageous if we have a long-running process with references to long-lived objects being pooled.
                        //
                        // We do not remove blanks for short-lived objects because they are most likely to be interned -> 
                        // -> they would be only searched in the bucket once and then they will remain in cache
                        // (Direct references to strings (rval) are usually long-lived and and strings created by
                        //  concatenation of constant expressions are interned. Also, small strings are preferred in general.)
                        //

                        if (equivalentStringReferences.Count > 0)
                        {
                            LinkedListNode<WeakReference> node = equivalentStringReferences.First;

                            while (node != null)
                            {
                                WeakReference entry = node.Value;

                                bool isObjectContaminated = false;
                                if (entry == null)
                                    isObjectContaminated = true;
                                else
                                {
                                    string cachedString = entry.Target as string;
                                    if (cachedString == null)
                                        isObjectContaminated = true;
                                    else
                                    {
                                        if (baseline.Equals(cachedString))
                                        {
                                            cacheReference = cachedString;
                                            break;
                                        }
                                    }
                                }

                                if (isObjectContaminated)
                                {
                                    //remove the node
                                    var placeholder = node;
                                    node = node.Next;
                                    equivalentStringReferences.Remove(placeholder);
                                }
                                else
                                    node = node.Next;
                            }
                        }
                    }

                    if (cacheReference == null)
                    {
                        cacheReference = result;

                        if (equivalentStringReferences == null)
                        {
                            equivalentStringReferences = new LinkedList<WeakReference>();
                            s_StringReferences.Add(baselineHashCode, equivalentStringReferences);
                        }

                        // Always add newer nodes in the beggining of the list because these should be the ones searched for most often
                        equivalentStringReferences.AddFirst(new WeakReference(cacheReference));
                    }

                    Monitor.PulseAll(s_Lock);
                }
            }
            catch (Exception ex)
            {
                //catch everything, don't fail if exception occurs... return baseline instead of reference
                GC.KeepAlive(ex);
                cacheReference = result;
            }

            return cacheReference;
        }
        
        /// <summary>
        /// Removes all references in cache that are no longer referenced by the caller in another place
        /// Call this method when no longer using interned strings or StringReference in your application,
        /// or at any other point when you want to free resources
        /// </summary>
        public static void Pack()
        {
            if (s_DisableCache) return;

            try
            {
                lock (s_Lock)
                {
                    if (s_StringReferences.Count == 0) return;

                    var emptyKeys = new List<int>(s_StringReferences.Count / 4 + 1);

                    foreach (var pair in s_StringReferences)
                    {
                        var list = pair.Value;
                        ReleaseCollectedNodes(list);
                        if (list.Count == 0) emptyKeys.Add(pair.Key); //remove empty buckets
                    }

                    foreach (int key in emptyKeys)
                    {
                        s_StringReferences.Remove(key);
                    }

                    Monitor.PulseAll(s_Lock);
                }
            }
            catch (Exception ex)
            {
                //catch everything, don't fail if exception occurs
                GC.KeepAlive(ex);
            }
        }

        private static void ReleaseCollectedNodes(LinkedList<WeakReference> list)
        {
            //check if entire chain is empty
            if (list.Count > 0)
            {
                var node = list.First;
                while (node != null)
                {
                    var entry = node.Value;

                    bool isRemove = false;
                    if (entry == null)
                    {
                        isRemove = true;
                    }
                    else if (entry.Target == null)
                    {
                        isRemove = true;
                    }

                    if (isRemove)
                    {
                        var remove = node;
                        node = node.Next;
                        list.Remove(remove);
                    }
                    else
                    {
                        node = node.Next;
                    }
                }
            }
        }
    }
}
