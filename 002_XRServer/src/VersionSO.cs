/*
 * Editor-creatable asset holding version numbers and a suffix string.
 */
using UnityEngine;

[CreateAssetMenu]
public class VersionSO : ScriptableObject {
    public int year = 2023;
    public int release = 3;
    public int revision;
    public string extra = " NGO";
}
