using System.Collections.Generic;
using UnityEngine;

public static class UnityHelpers
{
    /// <summary>
    /// Recursively destroys every descendant of root, deepest first; root itself is kept.
    /// </summary>
    public static void RemoveAll(Transform root)
    {
        var children = new List<GameObject>(root.childCount);
        foreach (Transform child in root)
        {
            RemoveAll(child);
            children.Add(child.gameObject);
        }
 
        // must be done outside of the loop above, because 
        // destroying a child will update the 'root' transform
        for (int i = children.Count - 1; i >= 0; --i)
        {
            Object.DestroyImmediate(children[i], true);
        }
        children.Clear();
        // Forces a collection after a large teardown.
        System.GC.Collect();
    }
}
