/*
 * Print options: fit flag, zoom, and optional two-up or four-up flags.
 */
using System.Text.Json;
using System.Runtime.CompilerServices;
namespace ValsaNix.Services;
public readonly record struct PrintSetup(bool Fit, double Zoom, bool TwoUp = false, bool FourUp = false);
