using System;
using System.IO;

public static class ModelDataPropsHelpers
{
    /// <summary> Flags that are binary defined in V1 files, the default flags for V1 </summary>
    public static ModelDataProps AllBinaryV1Flags = ModelDataProps.HasModels;
    /// <summary> Flags that are binary defined in V2 files, the default flags for V2 </summary>
    public static ModelDataProps AllBinaryV2Flags = AllBinaryV1Flags;
    /// <summary> Flags that are binary defined in V3 files, the default flags for V3 </summary>
    public static ModelDataProps AllBinaryV3Flags = AllBinaryV2Flags;
}

/// <summary>
/// Stores data about all models in a model library
/// </summary>
public class ModelData
{
    #region Member Variables
    private readonly ModelObject[] _modelObjects;
    #endregion Member Variables

    #region Constructors
    /// <summary>
    /// Constructs a ModelData object from a BinaryReader stream
    /// </summary>
    /// <param name="reader">The stream containing model object array</param>
    /// <param name="version">The version of the OBJ format to use to interpret the contents of the reader</param>
    public ModelData(BinaryReader reader, byte version)
    {
        var props = ModelDataPropsHelpers.AllBinaryV1Flags;
        // Version 3 and later store the property flags in the stream; older versions assume only
        // HasModels, so the first uint is not consumed for them.
        if (version >= 3) props = (ModelDataProps)reader.ReadUInt32();
        if (props.HasFlag(ModelDataProps.HasModels))
        {
            // The count is checked before the array is allocated, so a corrupt length fails with
            // InvalidDataException instead of allocating a huge array.
            var numModels = ReadCount(reader);
            _modelObjects = new ModelObject[numModels];
            for (var model1 = 0; model1 < numModels; model1++)
            {
                _modelObjects[model1] = new ModelObject(reader, version);
            }
        }
        else
        {
            _modelObjects = new ModelObject[0];
        }
    }

    private static int ReadCount(BinaryReader reader)
    {
        var count = reader.ReadInt32();
        if (count < 0)
            throw new InvalidDataException("Negative model count in model data");
        var stream = reader.BaseStream;
        // Each model takes at least one byte, so a count larger than the remaining bytes cannot be
        // valid; non-seekable streams skip this check.
        if (stream.CanSeek && count > stream.Length - stream.Position)
            throw new InvalidDataException("Model count exceeds remaining model data");
        return count;
    }
    #endregion Constructors

    #region Properties
    /// <summary>
    /// The number of models in this instance
    /// </summary>
    public int ObjectCount { get { return _modelObjects.Length; } }
    /// <summary>
    /// All of the models stored in this instance
    /// </summary>
    public ModelObject[] Objects { get { return _modelObjects; } }
    #endregion Properties
}
