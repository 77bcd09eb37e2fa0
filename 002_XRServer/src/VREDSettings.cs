/*
 * Holds render settings as properties that outside code can read but change only through the two
 * constructors or the one setter each property has. No method validates or relates values. For
 * example, MinDistance may exceed MaxDistance, and negative quality or indirection counts are kept
 * as given.
 */
using UnityEngine;

public class VREDSettings {
    public bool AmbientOcclusion { get; private set; }

    /// <summary>
    /// Paths are plain strings, and nothing checks that they exist or are well formed.
    /// </summary>
    public string MaterialDirectory { get; private set; }
    public string OutputFile { get; private set; }
    public string Environment { get; private set; }

    public int Quality { get; private set; }

    public float MinDistance { get; private set; }
    public float MaxDistance { get; private set; }

    public bool IndirectIllumination { get; private set; }
    public bool ColourBleeding { get; private set; }

    /// <summary>
    /// Unbounded integers, which the default constructor sets to 0.
    /// </summary>
    public int GatherQuality { get; private set; }
    public int NumIndirections { get; private set; }

    /// <summary>
    /// MinEdgeLength is stored independently of SubDivide, so turning SubDivide off leaves it
    /// unchanged.
    /// </summary>
    public bool SubDivide { get; private set; }
    public float MinEdgeLength { get; private set; }

    /// <summary>
    /// Sets every setting to false, 0 or an empty string except Environment. Environment is not
    /// assigned here, so it stays null.
    /// </summary>
    public VREDSettings() {
        AmbientOcclusion = false;

        MaterialDirectory = "";
        OutputFile = "";

        Quality = 0;

        MinDistance = 0.0f;
        MaxDistance = 0.0f;

        IndirectIllumination = false;
        ColourBleeding = false;

        GatherQuality = 0;
        NumIndirections = 0;

        SubDivide = false;
        MinEdgeLength = 0.0f;
    }

    /// <summary>
    /// Copies each argument into its property. The this. prefix is required because the parameters
    /// share the property names.
    /// </summary>
    public VREDSettings(bool AmbientOcclusion,
        string MaterialDirectory,
        string OutputFile,
        string Environment,
        int Quality,
        float MinDistance,
        float MaxDistance,
        bool IndirectIllumination,
        bool ColourBleeding,
        int GatherQuality,
        int NumIndirections,
        bool SubDivide,
        float MinEdgeLength) {
        this.AmbientOcclusion = AmbientOcclusion;

        this.MaterialDirectory = MaterialDirectory;
        this.OutputFile = OutputFile;
        this.Environment = Environment;

        this.Quality = Quality;

        this.MinDistance = MinDistance;
        this.MaxDistance = MaxDistance;

        this.IndirectIllumination = IndirectIllumination;
        this.ColourBleeding = ColourBleeding;

        this.GatherQuality = GatherQuality;
        this.NumIndirections = NumIndirections;

        this.SubDivide = SubDivide;
        this.MinEdgeLength = MinEdgeLength;
    }

    /// <summary>
    /// Like every setter below, it replaces one value with no range or null check.
    /// </summary>
    public void SetAmbientOcclusion(bool AmbientOcclusion) {
        this.AmbientOcclusion = AmbientOcclusion;
    }

    public void SetMaterialDirectory(string MaterialDirectory) {
        this.MaterialDirectory = MaterialDirectory;
    }

    public void SetOutputFile(string OutputFile) {
        this.OutputFile = OutputFile;
    }

    /// <summary>
    /// After the default constructor, this setter is the only way to give Environment a value.
    /// </summary>
    public void SetEnvironment(string Environment) {
        this.Environment = Environment;
    }

    public void SetQuality(int Quality) {
        this.Quality = Quality;
    }

    public void SetMinDistance(float MinDistance) {
        this.MinDistance = MinDistance;
    }

    public void SetMaxDistance(float MaxDistance) {
        this.MaxDistance = MaxDistance;
    }

    public void SetIndirectIllumination(bool IndirectIllumination) {
        this.IndirectIllumination = IndirectIllumination;
    }

    public void SetColourBleeding(bool ColourBleeding) {
        this.ColourBleeding = ColourBleeding;
    }

    public void SetGatherQuality(int GatherQuality) {
        this.GatherQuality = GatherQuality;
    }

    public void SetNumIndirections(int NumIndirections) {
        this.NumIndirections = NumIndirections;
    }

    public void SetSubDivide(bool SubDivide) {
        this.SubDivide = SubDivide;
    }

    /// <summary>
    /// A zero or negative edge length is stored as given.
    /// </summary>
    public void SetMinEdgeLength(float MinEdgeLength) {
        this.MinEdgeLength = MinEdgeLength;
    }
}
