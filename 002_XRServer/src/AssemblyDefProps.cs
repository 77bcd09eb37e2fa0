using System;

/// <summary>
/// Bit flags; an assembly can have instances, objects, both or neither.
/// </summary>
[Flags]
public enum AssemblyDefProps {
    None = 0x00,
    HasInstances = 0x01,
    HasObjects = 0x02
}
