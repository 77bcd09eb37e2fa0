/*
 * Controls how one mesh node is drawn and how large its parent container appears. ChangeMaterials
 * switches the child meshes between their own materials and a shared transparent one, and turns
 * their colliders off while they are transparent. FitBoundingBox and FitToOriginalScale set a
 * target scale for the transform given to SetParent. Update then eases that transform toward the
 * target. SetParent must be called before FitBoundingBox.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class MeshNodeViewModel : MonoBehaviour
{
	/// <summary>
	/// Holds, for each child index, the materials that child had on the first transparent switch.
	/// </summary>
	private Material[][] _materials;
	private Vector3 _targetScale = new Vector3(1F, 1F, 1F);
	private float _value;

	private Transform _parent;
	private Vector3 _startScale;
	/// <summary>
	/// Time the current scale animation started; zero means no animation is running.
	/// </summary>
	private float _scaleTime;

	public Bounds RendererBounds;
	public Bounds meshBounds;
	public Vector3 CentreR;
	public Vector3 viewRotation;
	public Vector3 GlobalScale;

	public float Scale { get { return _targetScale.x; } }

	public void SetParent(Transform parent)
	{
		transform.SetParent(parent);
		_parent = parent;
	}

	public void ChangeMaterials(bool isTransparent)
	{
		// Originals are captured once, on the first transparent call; later calls reuse them, so
		// restoring before any transparent call leaves the current materials as they are.
		bool isAllocated = _materials != null;

		if (isTransparent)
		{
			if (!isAllocated)
				_materials = new Material[transform.childCount][];

			for (int i = 0; i < transform.childCount; ++i)
			{
				transform.GetChild(i).GetComponent<Collider>().enabled = false;
				var meshRenderer = transform.GetChild(i).GetComponent<MeshRenderer>();
				if (!isAllocated)
				{
					_materials[i] = new Material[meshRenderer.materials.Length];
					meshRenderer.materials.CopyTo(_materials[i], 0);
				}

				// A renderer with one material is set through material. With several, the array is
				// edited and assigned back, because Unity returns a copy of the materials array.
				if (_materials[i].Length == 1)
				{
					meshRenderer.material = ModelBuilder.Instance.TransparentMaterial;
				}
				else
				{
					var transparentMaterials = meshRenderer.materials;
					for (var j = 0; j < _materials[i].Length; ++j)
					{
						transparentMaterials[j] = ModelBuilder.Instance.TransparentMaterial;
					}
					meshRenderer.materials = transparentMaterials;
				}
			}
		}
		else
		{
			for (int i = 0; i < transform.childCount; ++i)
			{
				transform.GetChild(i).GetComponent<Collider>().enabled = true;
				if (!isAllocated)
					continue;
				var meshRenderer = transform.GetChild(i).GetComponent<MeshRenderer>();
				if (_materials[i].Length == 1)
				{
					meshRenderer.material = _materials[i][0];
				}
				else
				{
					meshRenderer.materials = _materials[i];
				}
			}
		}
	}

	public void FitBoundingBox(bool animate = true)
	{
		// Mesh bounds are used when their x extent is positive, otherwise the renderer bounds are
		// used. The target scale makes the scaled diagonal 2 units: a diagonal of 4 with
		// GlobalScale.x 2 and localScale.x 1 gives 2 / (2 * 1) = 1.
		Bounds bounds = meshBounds.extents.x > 0 ? meshBounds : RendererBounds;
		float distance = Vector3.Distance(bounds.min, bounds.max) / GlobalScale.x;

		if (distance > 0)
		{
			_targetScale.x = 2F / (distance * transform.localScale.x);
			_targetScale.y = 2F / (distance * transform.localScale.y);
			_targetScale.z = 2F / (distance * transform.localScale.z);

			if (animate)
			{
				_startScale = _parent.localScale;
				_scaleTime = Time.time;
			}
			else
				_parent.localScale = _targetScale;
		}
	}
	public void FitToOriginalScale(float boxScale)
	{
		if (_parent != null)
		{
			_startScale = _parent.localScale;
			_targetScale = Vector3.one * boxScale;
			if(_startScale != _targetScale)
				_scaleTime = Time.time;
		}
	}

	private void OnTap()
	{
	}
	private void OnGazeEnter()
	{
	}
	private void OnGazeExit()
	{
	}


	private void Update()
	{
		if (_scaleTime != 0)
		{
			// The progress is twice the elapsed time, so a blend finishes after 0.5 s, where it is
			// clamped to 1 and the animation stops.
			_value = (Time.time - _scaleTime) * 2;

			if (_value >= 1F)
			{
				_value = 1F;
				_scaleTime = 0;
			}

			if (_parent != null)
				_parent.localScale = Vector3.Slerp(_startScale, _targetScale, _value);
			else
				_scaleTime = 0;
		}
	}
}
