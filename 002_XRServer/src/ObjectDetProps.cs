/// <summary>
/// Combinable bit flags recording whether object detail includes models and materials.
/// </summary>
[System.Flags]
public enum ObjectDetProps {
    None = 0x00,
    HasModels = 0x01,
    HasMaterials = 0x02
}
