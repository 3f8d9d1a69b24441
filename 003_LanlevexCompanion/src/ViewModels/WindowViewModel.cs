/*
 * Declares two enums: Screen, from Pair to Home, and Hero, from Ready to Paused.
 */
using System.Windows.Threading;
using Lanlevex.Companion.Controls;
using Lanlevex.Companion.Services;
using Lanlevex.Companion.Updates;

namespace Lanlevex.Companion.ViewModels;

public enum Screen { Pair, Verify, Linked, Home }
public enum Hero { Ready, Playing, Saved, Paused }
