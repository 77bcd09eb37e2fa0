/*
 * Holds the navigation state for one assembly shown under a container GameObject. That state is a
 * copy of the object and instance tables, a MeshTree built from the container's first child, and
 * the active node whose children are in focus. ManageAssembly must run before the other members,
 * since they dereference the tree, and Clear drops that state and empties the container. A null
 * active node means the top level, where only the root is listed. ExplodeChild and SetActiveItem
 * move focus down, Up resets child transforms and moves focus to the parent, and Top returns to
 * the top level and resets the whole tree.
 */
using System.Collections.Generic;
using UnityEngine;

public class AssemblyManager
{
    private static AssemblyManager _instance = new AssemblyManager();

    public static AssemblyManager Instance { get { return _instance; } }

    private Dictionary<string, ObjectDefinition> _objects;
    private Dictionary<string, InstanceDefinition> _instances;

    private MeshTree _meshTree;
    private MeshTree _activeParentMesh;
    private GameObject _meshContainer;
    private GameObject _rootMeshGO;

    private AssemblyManager() { }

    public string Name
    {
        get
        {
            // At the top level the root mesh's name is shown; otherwise the focused node's.
            return _activeParentMesh == null ? _meshTree.Mesh.name : _activeParentMesh.Mesh.name;
        }
    }

    public Transform ActiveTransform
    {
        get
        {
            return _activeParentMesh == null ? null : _activeParentMesh.Mesh.transform;
        }
    }

    public float Scale
    {
        get
        {
            return _meshContainer.transform.localScale.x;
        }
    }

    public bool CanMoveUp
    {
        get
        {
            return _activeParentMesh != null;
        }
    }

    public bool CanExplode
    {
        get
        {
            // At top level, where the active parent is null, exploding is always allowed.
            return _activeParentMesh == null || _activeParentMesh.HasChildren;
        }
    }

  
    public void ManageAssembly(GameObject meshContainer, Dictionary<string, ObjectDefinition> objects, Dictionary<string, InstanceDefinition> instances)
    {
        _meshContainer = meshContainer;
        // The root mesh is taken as the container's first child, so the container must already
        // hold it; both tables are copied, so Clear empties only these copies, and focus starts on
        // the root node rather than at the top level.
        _rootMeshGO = meshContainer.transform.GetChild(0).gameObject;
        _objects = new Dictionary<string, ObjectDefinition>(objects);
        _instances = new Dictionary<string, InstanceDefinition>(instances);
        _meshTree = new MeshTree(null, _rootMeshGO);
        _activeParentMesh = _meshTree;
    }

    public void Clear()
    {
        if (_objects != null) _objects.Clear();
        if (_instances != null) _instances.Clear();
        _meshTree = null;
        _activeParentMesh = null;
        if (_meshContainer != null)
            UnityHelpers.RemoveAll(_meshContainer.transform);
    }

    public bool CanExplodeChild(GameObject child)
    {
        // At the top level any child may be exploded; otherwise the focused node needs children,
        // and the target must be the focused mesh itself or a child, found through GetChild, that
        // has children of its own.
        return _activeParentMesh == null
            || (_activeParentMesh.HasChildren
                && (_activeParentMesh.Mesh == child
                    || _activeParentMesh.GetChild(child).HasChildren));
    }

    public void ExplodeChild(GameObject child)
    {
        // From the top level the first explode focuses the root whatever was clicked; clicking the
        // focused mesh again leaves focus unchanged.
        if (_activeParentMesh == null)
        {
            _activeParentMesh = _meshTree;
        }
        else if (_activeParentMesh.Mesh != child)
        {
            _activeParentMesh = _activeParentMesh.GetChild(child);
        }
    }

    public void Top()
    {
        _activeParentMesh = null;
        _meshTree.ResetAll();
    }

    public void SetActiveItem(GameObject child)
    {
        // Unlike ExplodeChild, this does nothing at the top level.
        if ((_activeParentMesh != null) && (_activeParentMesh.Mesh != child))
        {
            _activeParentMesh = _activeParentMesh.GetChild(child);
        }
    }

    public string GetLabel(string instance)
    {
        if (_instances.ContainsKey(instance))
        {
            // Example: an instance "Bolt1" built from object "Bolt" is labelled "Bolt1 (Bolt)"; an
            // unknown name comes back unchanged.
            return string.Format("{0} ({1})", instance, _instances[instance].ObjectName);
        }

        return instance;
    }

    public Transform[] GetChildren()
    {
        Transform[] child;
        // Returns the root at the top level, the focused node's child meshes when it has children,
        // or else the focused mesh alone.
        if (_activeParentMesh == null)
        {
            child = new Transform[] { _meshTree.Mesh.transform };
        }
        else if (_activeParentMesh.HasChildren)
        {
            child = new Transform[_activeParentMesh.ChildCount];
            for (int c = 0; c < child.Length; c++)
                child[c] = _activeParentMesh.Children[c].Mesh.transform;
        }
        else
        {
            child = new Transform[] { _activeParentMesh.Mesh.transform };
        }
        return child;
    }

    public void Up()
    {
        // Child transforms are reset before focus leaves this node, so its exploded layout is
        // undone.
        _activeParentMesh.ResetChildTransforms();
        _activeParentMesh = _activeParentMesh.Parent;
    }


    public Dictionary<string, MeshTree> GetAllInstances()
    {
        var instances = new Dictionary<string, MeshTree>();
        _meshTree.GetNodes(instances);
        return instances;
    }
}
