/*
 * Buffers the latest pointer pose and sends it to clients at most once every 0.1 s. SetTransform
 * only stores the values and marks them dirty. The repeating UpdateTransform call started in Start
 * sends them through PointerNetworkBehaviour, so poses set between two ticks are dropped and only
 * the last one is sent.
 */
using System;
using UnityEngine;
using XRServer;

public class ServerPointer : MonoBehaviour, IPointerBehaviour {
    private PointerNetworkBehaviour _pointerBehaviour;
    private bool _updateTransform = false;
    private Vector3 _targetPosition;
    private Vector3 _targetRotation;
    private float _targetLength;

    public void SetTransform(Vector3 position, Vector3 rotation, float length) {
        _targetPosition = position;
        _targetRotation = rotation;
        _targetLength = length;
        _updateTransform = true;
    }

    private void UpdateTransform() {
        try {
            if (_updateTransform) {
                // The flag is cleared before the RPC, so a send that throws is not retried until
                // SetTransform is called again.
                _updateTransform = false;
                _pointerBehaviour.PointerTransformClientRpc(_targetPosition, _targetRotation, _targetLength);
            }
        } catch (Exception e) {
            if (MainNS.Instance.IsVerbose) {
                Console.WriteLine("ServerPointer:UpdateTransform - Exception: {0}", e);
            }
        }
    }

    void Start() {
        _pointerBehaviour = GetComponent<PointerNetworkBehaviour>();
        // The method is named by string, so renaming UpdateTransform silently stops the timer.
        InvokeRepeating("UpdateTransform", 0.0f, 0.1f);
    }

    void OnDestroy() {
        if (MainNS.Instance.IsVerbose) {
            Console.WriteLine("ServerPointer:OnDestroy()");
        }
        CancelInvoke();
    }
}
