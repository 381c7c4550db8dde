/*
 * Pairs the display paths with the mode entries they reference from one query.
 */
using App.Displays;

namespace Brightness.Backends;

internal sealed record DisplayConfiguration(DisplayPath[] Paths, DISPLAYCONFIG_MODE_INFO[] Modes);
