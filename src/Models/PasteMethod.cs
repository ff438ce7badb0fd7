/*
 * Paste strategies; Auto is member 0, so it is the default value.
 */
namespace Lanvatro.Models;

public enum PasteMethod { Auto, ClipboardPaste, ClipboardOnly, CharacterInput }
