namespace Lanvatro.Models;

/// <summary>
/// Idle is 0, so default(LanvatroState) is Idle.
/// </summary>
public enum LanvatroState { Idle, Recording, Processing }
