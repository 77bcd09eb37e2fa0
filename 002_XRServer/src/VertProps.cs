/// <summary>
/// Each vertex data kind has its own bit, so any mix can be present.
/// </summary>
[System.Flags]
public enum VertProps {
    None = 0x00,
    HasCoords = 0x01,
    HasNorms = 0x02,
    HasUVs = 0x04,
    HasRGBA = 0x08,
    HasFaces = 0x10
}
