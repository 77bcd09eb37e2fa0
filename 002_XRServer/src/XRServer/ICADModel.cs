/*
 * Contract for a CAD model that loads by experience type and ids, is placed with position,
 * rotation and uniform scale, and tracks component selection and visibility by instance name.
 */
using UnityEngine;

namespace XRServer {
    public interface ICADModel 
    {
        string SelectedComponent { get; }

        void LoadModel(ExperienceType expType, string[] additionalExperienceIds, string modelID, string expId, bool useLayoutHeightOffset);
        void RefreshTransform();
        void SetTransform(Vector3 position, Vector3 rotation, float scale);
        void SelectComponent(string instanceName);
        void ComponentShown(string instanceName);
        void ComponentAllShown();
        void ComponentHidden(string instanceName);
        void ComponentSelected(string instanceName);
    }
}
