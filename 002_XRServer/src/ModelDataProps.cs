/// <summary>
/// Bit flags for model data properties; only HasModels is defined.
/// </summary>
[System.Flags]
public enum ModelDataProps {
    None = 0x00,
    HasModels = 0x01
}
