/*
 * Server-side ICADModel: most calls are only logged, while transform changes are batched and sent
 * to clients. SetTransform and RefreshTransform only raise a flag. UpdateTransform runs every 0.1
 * seconds from Start until OnDestroy and sends at most one ModelTransformClientRpc per run,
 * carrying the latest values.
 */
using System;

using UnityEngine;

using XRServer;

public class ServerCADModel : MonoBehaviour, ICADModel
{
    CADModelNetworkBehaviour _modelNetworkBehaviour;

    /// <summary>
    /// Read from the network behaviour, which is null until Start assigns it.
    /// </summary>
    public string SelectedComponent
    {
        get
        {
            return _modelNetworkBehaviour.SelectedComponent;
        }
    }

    public void LoadModel(ExperienceType expType, string[] additionalExperienceIds, string modelID, string expId, bool useLayoutHeightOffset)
    {
        if (MainNS.Instance.IsVerbose)
        {
            if (additionalExperienceIds != null)
            {
                Console.WriteLine(string.Format("ServerCADModel:LoadModel({0},{1},{2},{3},{4})", expType, string.Join(",", additionalExperienceIds), modelID, expId, useLayoutHeightOffset));
            }
            else
            {
                Console.WriteLine(string.Format("ServerCADModel:LoadModel({0},null,{1},{2},{3})", expType, modelID, expId, useLayoutHeightOffset));
            }
        }
    }

    bool _updateTransform;
    Vector3 _targetPosition;
    Vector3 _targetRotation;
    float _targetScale;

    /// <summary>
    /// Three calls within one 0.1-second window produce a single RPC carrying the last call's
    /// values.
    /// </summary>
    public void SetTransform(Vector3 position, Vector3 rotation, float scale)
    {
        _targetPosition = position;
        _targetRotation = rotation;
        _targetScale = scale;
        _updateTransform = true;
    }

    public void RefreshTransform()
    {
        // Resends the last stored target on the next run. Before any SetTransform, these are zero
        // vectors and a scale of 0.
        _updateTransform = true;
    }

    public void SelectComponent(string instanceName)
    {
        if (MainNS.Instance.IsVerbose)
        {
            Console.WriteLine("ServerCADModel:SelectComponent(" + instanceName + ")");
        }
    }

    public void ComponentHidden(string instanceName)
    {
        if (MainNS.Instance.IsVerbose)
        {
            Console.WriteLine("ServerCADModel:ComponentHide({0})", instanceName);
        }
    }

    public void ComponentShown(string instanceName)
    {
        if (MainNS.Instance.IsVerbose)
        {
            Console.WriteLine("ServerCADModel:ComponentShow({0})", instanceName);
        }
    }

    public void ComponentAllShown()
    {
        if (MainNS.Instance.IsVerbose)
        {
            Console.WriteLine("ServerCADModel:ComponentShowAll()");
        }
    }

    public void ComponentSelected(string instanceName)
    {
        if (MainNS.Instance.IsVerbose)
        {
            Console.WriteLine("ServerCADModel:ComponentSelect({0})", instanceName);
        }
    }

    private void UpdateTransform()
    {
        try
        {
            if (_updateTransform)
            {
                // The flag is cleared before the RPC, so if the call throws, the values are not
                // resent until the next Set or Refresh. The exception is logged only in verbose
                // mode.
                _updateTransform = false;
                _modelNetworkBehaviour.ModelTransformClientRpc(_targetPosition, _targetRotation, _targetScale);
            }
        }
        catch (Exception e)
        {
            if (MainNS.Instance.IsVerbose)
            {
                Console.WriteLine("ServerCADModel:UpdateTransform - Exception: {0}", e);
            }
        }
    }

    private void Start()
    {
        _modelNetworkBehaviour = GetComponent<CADModelNetworkBehaviour>();
        // The method is found by its name string, so renaming UpdateTransform means changing this
        // string too. The first run happens immediately.
        InvokeRepeating("UpdateTransform", 0.0f, 0.1f);
    }

    private void OnDestroy()
    {
        if (MainNS.Instance.IsVerbose)
        {
            Console.WriteLine("ServerCADModel:OnDestroy()");
        }
        // Stops the repeating UpdateTransform calls started in Start.
        CancelInvoke();
    }
}
