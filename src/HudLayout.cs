/// <summary>
/// Plain value types: a named HudBox with a steady flag, and HUD state flags and measures.
/// </summary>
public struct HudItem{public string name;public HudBox box;public bool steady;}
/// <summary>
/// Being a struct, each assignment or argument passes a copy of every field.
/// </summary>
public struct HudState{public bool touch;public bool minimap;public bool tutorial;public bool nearPort;public bool docked;public bool chatOpen;public float barLabelW;public float mmPerUnit;}
