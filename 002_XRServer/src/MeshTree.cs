/*
 * Mirrors a hierarchy of mesh nodes and records each node's local position, rotation and scale
 * when it is built, so they can be restored later. Child nodes are built recursively only when the
 * first child carries a MeshNodeViewModel. Otherwise Children stays null and HasChildren is false.
 */
using System.Collections.Generic;
using UnityEngine;

public class MeshTree
{
	private readonly MeshTree _parent;
	private readonly GameObject _mesh;
	private readonly MeshTree[] _children;

	private readonly Vector3 _position;
	private readonly Quaternion _rotation;
	private readonly Vector3 _scale;

	public MeshTree(MeshTree parent, GameObject mesh)
	{
		_parent = parent;
		_mesh = mesh;

		_position = mesh.transform.localPosition;
		_rotation = mesh.transform.localRotation;
		_scale = mesh.transform.localScale;
		int childCount = mesh.transform.childCount;

		if (childCount > 0 && mesh.transform.GetChild(0).GetComponent<MeshNodeViewModel>() != null)
		{
			_children = new MeshTree[childCount];

			for (int i = 0; i < childCount; ++i)
			{
				_children[i] = new MeshTree(this, mesh.transform.GetChild(i).gameObject);
			}
		}
	}

	public GameObject Mesh
	{
		get { return _mesh; }
	}
	public MeshTree Parent
	{
		get { return _parent; }
	}
	public MeshTree[] Children
	{
		get { return _children; }
	}
	public bool HasChildren
	{
		get { return _children != null; }
	}
	/// <summary>
	/// ChildCount, GetChild and NormaliseRotations read _children directly and need HasChildren to
	/// be true.
	/// </summary>
	public int ChildCount
	{
		get { return _children.Length; }
	}

	public MeshTree GetChild(GameObject child)
	{
		for (int i = 0; i < _children.Length; i++)
		{
			if (_children[i]._mesh == child)
			{
				return _children[i];
			}
		}
		return null;
	}

	public void ResetChildTransforms()
	{
		if (_children != null)
		{
			foreach (var child in _children)
			{
				child.Reset();
			}
		}
	}

	public void ResetAll()
	{
		if (_children != null)
		{
			foreach (var child in _children)
			{
				child.Reset(true);
			}
		}
	}

	public void NormaliseRotations()
	{
		foreach (var child in _children)
		{
			child.NormaliseRotation();
		}
	}

	public void GetNodes(Dictionary<string, MeshTree> nodes)
	{
		// Mesh names are the keys, so Dictionary.Add throws if two nodes in the tree share a name.
		nodes.Add(_mesh.name, this);
		if (_children != null)
		{
			for (int i = 0; i < _children.Length; ++i)
			{
				_children[i].GetNodes(nodes);
			}
		}
	}

	#region Transforms

	/// <summary>
	/// Reparents the mesh under its tree parent's mesh before restoring the saved local values, so
	/// those values mean what they did at construction. Only a parent's reset reaches this method,
	/// so _parent is set here.
	/// </summary>
	void Reset(bool isRursive = false)
	{
		_mesh.transform.SetParent(_parent._mesh.transform);
		_mesh.transform.localPosition = _position;
		_mesh.transform.localRotation = _rotation;
		_mesh.transform.localScale = _scale;

		if (isRursive)
			ResetAll();
	}
	void NormaliseRotation()
	{
		_mesh.transform.rotation = Quaternion.Euler(_mesh.GetComponent<MeshNodeViewModel>().viewRotation);
	}

	#endregion
}
