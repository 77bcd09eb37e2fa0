using System;

/// <summary>
/// Bit flag set; None means no children.
/// </summary>
[Flags]
public enum ObjectDefProps { None = 0x00, HasChildren = 0x01 }
