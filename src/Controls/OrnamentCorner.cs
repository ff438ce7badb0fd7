/*
 * Flags enum of corner bits that can be combined; All sets all four.
 */
using System.Windows;

namespace Lanvatro.Controls;

[Flags]
public enum OrnamentCorner { None = 0, TopLeft = 1, TopRight = 2, BottomLeft = 4, BottomRight = 8, All = 15 }
