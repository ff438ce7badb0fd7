/*
 * Supported languages; Auto is member 0, so it is the default value.
 */
namespace Lanvatro.Models;

public enum Language { Auto, Ukrainian, English, German, French, Spanish, Polish, Russian }
