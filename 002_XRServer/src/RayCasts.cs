/*
 * Casts one ray from this object toward a target point, exporting every hit on the Transparent
 * layer before reporting a hit on the Opaque layer. Each transparent hit is first passed to
 * PointDistribution.ProcessHitObject and then deactivated. The method then calls itself from the
 * same position, so the ray passes through to the next object. Hits whose name does not end in
 * "_reversed" are also sent to FBXExporter with their material values and flattened geometry. The
 * caller receives the opaque object, or null if nothing opaque lies within the radius.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using Extensions;

/// <summary>
/// This monoBehaviour is atacked to an empty Gameobject in the scene.
/// this obkject mvoes around to each point on the suface of one set of spere, that embodies the model, 
/// and casts rays torwards another spheres points to the center of gravity of the model.
/// </summary>
public class RayCasts : MonoBehaviour
{
    /// <summary>
    /// Counts exports across every call on this component, so the second mesh name stays distinct
    /// when hit objects share a name, e.g. "MESH_Wall-0" and then "MESH_Wall-1".
    /// </summary>
    private int _meshIndex;
    /// <Name>CastRays</Name>
    /// <param name="point">This is the target point.</param>
    /// <param name="radius">The raduis of the model. used for casting the ray and tsetting lookat point</param>
    /// <returns>the  gameObject that was hit by this ray</returns>
    public GameObject CastRays(Vector3 point, float radius)
    {
        // Only the aim is reset here, so each recursive call casts along the same line from the
        // same origin.
        transform.LookAt(point);
        RaycastHit hit;
        // The Opaque layer is tested only once no transparent collider remains on the ray within
        // the radius.
        if (Physics.Raycast(transform.position, transform.forward, out hit, radius,LayerMask.GetMask("Transparent")))
        {
            GameObject objectHit = hit.collider.gameObject;
            PointDistribution.Instance.ProcessHitObject(objectHit);
            if (objectHit.name.EndsWith("_reversed"))
            {
                // Deactivating the object stops later raycasts from hitting it, which is what lets
                // the recursion move past it and end.
                objectHit.SetActive(false);
                return CastRays(point, radius);
            }
            else
            {
                FBXExporter.Instance.exportCount++;

                Mesh mesh = objectHit.GetComponent<MeshFilter>().sharedMesh;
                FBXExporter.MaterialStruct mat = default(FBXExporter.MaterialStruct);
                MeshRenderer mRender = objectHit.GetComponent<MeshRenderer>();
                // Unity appends " (Instance)" to the name when .material is read, so it is
                // stripped to match the names held by the ObjectDetailManager.
                string nameofMat = mRender.material.name.Replace(" (Instance)", "");
                MaterialDefinition materialDef = ModelBuilder.Instance.GetObjectDetailManager().GetMaterialDefinition(nameofMat);
                if (materialDef != null)
                {
                    mat.AmbientR = 0;
                    mat.AmbientG = 0;
                    mat.AmbientB = 0;
                    mat.DiffuseR = materialDef.Diffuse.r;
                    mat.DiffuseG = materialDef.Diffuse.g;
                    mat.DiffuseB = materialDef.Diffuse.b;
                    mat.EmissiveR = materialDef.Emissive.r;
                    mat.EmissiveG = materialDef.Emissive.g;
                    mat.EmissiveB = materialDef.Emissive.b;
                    mat.SpecularR = materialDef.Specular.r;
                    mat.SpecularG = materialDef.Specular.g;
                    mat.SpecularB = materialDef.Specular.b;
                    mat.Shininess = materialDef.Shininess;
                    mat.Transparency = mRender.material.color.a;
                    mat.MaterialName = nameofMat;
                    mat.ShaderName = "Phong";
                    mat.AmbientFileName = "";
                    mat.DiffuseFileName = "";
                    mat.EmissiveFileName = "";
                }
                else
                {
                    // Without a definition, only the diffuse colour and transparency come from the
                    // renderer; specular and shininess keep the struct's defaults.
                    mat.AmbientR = 0;
                    mat.AmbientG = 0;
                    mat.AmbientB = 0;
                    mat.DiffuseR = mRender.material.color.r;
                    mat.DiffuseG = mRender.material.color.g;
                    mat.DiffuseB = mRender.material.color.b;
                    mat.EmissiveR = 0;
                    mat.EmissiveG = 0;
                    mat.EmissiveB = 0;
                    mat.Transparency = mRender.material.color.a;
                    mat.MaterialName = mRender.material.name;
                    mat.ShaderName = "Phong";
                    mat.AmbientFileName = "";
                    mat.DiffuseFileName = "";
                    mat.EmissiveFileName = "";
                }
                

                List<float> cleanVertices = new List<float>();
                foreach (Vector3 v in mesh.vertices)
                {
                    cleanVertices.Add(v.x);
                    cleanVertices.Add(v.y);
                    cleanVertices.Add(v.z);
                }


                List<float> mNormals = new List<float>();
                foreach (Vector3 n in mesh.normals)
                {
                    mNormals.Add(n.x);
                    mNormals.Add(n.y);
                    mNormals.Add(n.z);
                }


                List<int> cleanTriangles = new List<int>();
                foreach (int t in mesh.triangles)
                {
                    cleanTriangles.Add(t);
                }

                FBXExporter.SubMeshStruct submeshOfMesh = default(FBXExporter.SubMeshStruct);
                submeshOfMesh.indices = cleanTriangles.ToArray();
                submeshOfMesh.iCount = cleanTriangles.Count;
                // The counts are float counts, three per vertex: a mesh with 4 vertices passes 12.
                FBXExporter.Instance.AddMeshToExport("MESH_" + objectHit.name, "MESH_" + objectHit.name + "-" + _meshIndex++, cleanVertices.ToArray(), cleanVertices.Count, mNormals.ToArray(), mNormals.Count, new[]{ submeshOfMesh }, 1, new[] { mat }, objectHit.transform.parent != null ? objectHit.transform.parent.name : "");
                cleanVertices.Clear();
                mNormals.Clear();
                cleanTriangles.Clear();
                objectHit.SetActive(false);
                return CastRays(point, radius);
            }
        }
        else if (Physics.Raycast(transform.position, transform.forward, out hit, radius, LayerMask.GetMask("Opaque")))
        {
            // Transparent hits are never returned; the caller only sees this opaque object or
            // null.
            return hit.collider.gameObject;
        }
        return null;
    }

}
