/*
 * Two hotkey modes; Hold is member 0, so it is the default value.
 */
namespace Lanvatro.Models;

public enum HotkeyMode { Hold, Toggle }
