using UnityEngine;
using System.Collections.Generic;

public class PointDistribution : MonoBehaviour 
{
    [SerializeField]
    private float _extentsOfModel;
    [SerializeField]
    private int _pointCount;
    [SerializeField]
    private float _accuracy = 1000f;

    [SerializeField]
    private GameObject _rayOrigin;

    public static PointDistribution Instance;
    public List<GameObject> _externalObjects;

    public List<GameObject> ExternalObjects
    {
        get
        {
            return _externalObjects;
        }
    }

    void Start()
    {
        Instance = this;
    }
    void Update()
    {
        if(FBXFileParser.Instance != null)
        _accuracy = FBXFileParser.Instance.Accuracy;
    }
    /// <summary>
    /// Starts the process of finding an evenly distributed series of points around surface area of a sphere.
    /// The process crates a line from that object to from the origin to each point within that away it's center og gravity.
    /// </summary>
    /// <Name>FindAllExternalMeshes</Name>
    /// <param name="boundsOfModel">The the space that all of the objects in the model are within</param>
    /// <param name="duplicates">List of duplicate Meshes, so we do not check them again</param>
    /// <returns>A List of objects that are shown.</returns>
    public List<GameObject> FindAllExternalMeshes(Bounds boundsOfModel, Dictionary<string, int> duplicates, bool excludeSurfacesUnderFloor, float floorLevel)
    {
        // Uses the diagonal of the bounds as the model size; for example 2 by 2 by 1 gives 3.
        _extentsOfModel = Vector3.Distance(boundsOfModel.max, boundsOfModel.min);
        if (_extentsOfModel > 1)
        {
            // More points for larger models; for example extent 3 and accuracy 1000 give 3000
            // points, and since every pair is tried, 9 million rays.
            _pointCount = Mathf.RoundToInt(_extentsOfModel * FBXFileParser.Instance.Accuracy);
        }
        else
        {
            _pointCount = Mathf.RoundToInt(FBXFileParser.Instance.Accuracy);
        }

        Vector3[] points = PointsOnSphere(_pointCount);

        _externalObjects = new List<GameObject>();
        Vector3 centerOfGravity = boundsOfModel.center * ModelBuilder.Instance.UnitScale;
        // Despite its name this holds the model's height, and half of it sets how far below the
        // floor origins are skipped.
        float modelMinY = boundsOfModel.max.y - boundsOfModel.min.y;
        foreach (Vector3 i in points)
        {
            // Only the unit point is scaled by the extent, so origins sit on a sphere of radius
            // extent around the centre.
            Vector3 newOrigin = centerOfGravity + i * _extentsOfModel;
            if (excludeSurfacesUnderFloor && newOrigin.y <= (floorLevel - modelMinY / 2f))
            {
                continue;
            }
            foreach (Vector3 u in points)
            {
                _rayOrigin.transform.position = newOrigin;
                _rayOrigin.transform.LookAt((centerOfGravity + u * _extentsOfModel));
                // The target passed here matches the LookAt target above, and CastRays aims
                // again at this point.
                GameObject objectHit = _rayOrigin.GetComponent<RayCasts>().CastRays(centerOfGravity + u * _extentsOfModel, _extentsOfModel);
                if (objectHit != null)
                {
                    ProcessHitObject(objectHit);
                }
            }
        }
        return _externalObjects;
    }


    /// <summary>
    /// this method checks the hit object for its existance in the external and reversed normal list.
    /// </summary>
    /// <param name="hitObject"></param>
    public void ProcessHitObject(GameObject hitObject)
    {
        Dictionary<string, GameObject> meshedObjects = RenderBoundsCalc.Instance.MeshedObjects;
        GameObject hitObjParent = hitObject.transform.parent != null ? hitObject.transform.parent.gameObject : null;
        string nameappender = "_reversed";
        string key = "";
        // Objects named with "_reversed" are mapped back to their base object through
        // MeshedObjects, which throws if no base entry exists.
        if (hitObject.name.Contains(nameappender))
        {
            key = hitObject.name.Replace(nameappender, "");
        }
        if (!_externalObjects.Contains(hitObject))
        {
            // A reversed hit adds its base object once; a plain hit adds itself.
            if (hitObject.name.Contains(nameappender) && !_externalObjects.Contains(meshedObjects[key]))
            {
                _externalObjects.Add(meshedObjects[(hitObject.name.Replace(nameappender, ""))]);
            }
            else if (!hitObject.name.Contains(nameappender))
            {
                _externalObjects.Add(hitObject);
            }

            // The parent is also collected, once, so exported meshes keep their grouping.
            if (hitObject.transform.parent != null && !_externalObjects.Contains(hitObjParent))
            {
                _externalObjects.Add(hitObjParent);
            }
        }
        else
        {
            if (hitObjParent != null && (_externalObjects.Contains(hitObject) || _externalObjects.Contains(meshedObjects[key])) && !_externalObjects.Contains(hitObjParent))
            {
                _externalObjects.Add(hitObjParent);
            }
        }
    }

    /// <summary>
    /// Provides an array of Vector3 data points equally spaced around the surface area of a sphere.
    /// </summary>
    /// <Name>PointsOnSphere</Name>
    /// <param name="pointCount">The number of points to generate around the</param>
    /// <returns>Array of Vector3 points</returns>
    Vector3[] PointsOnSphere(int pointCount)
    {
        List<Vector3> points = new List<Vector3>();
        // Golden-angle increment, about 2.4 radians, which spreads points evenly in longitude.
        float inc = Mathf.PI * (3f - Mathf.Sqrt(5f));
        float off = 2f / pointCount;
        float x = 0;
        float y = 0;
        float z = 0;
        float r = 0;
        float phi = 0;

        for (int k = 0; k < pointCount; k++)
        {
            // y steps evenly from just above -1 to just below 1; for example 4 points give -0.75,
            // -0.25, 0.25, 0.75.
            y = k * off - 1 + (off / 2);
            // Radius of the horizontal circle at height y, so each point lies on the unit sphere.
            r = Mathf.Sqrt(1 - y * y);
            phi = k * inc;
            x = Mathf.Cos(phi) * r;
            z = Mathf.Sin(phi) * r;

            points.Add(new Vector3(x, y, z));
        }

        return points.ToArray();
    }
}
