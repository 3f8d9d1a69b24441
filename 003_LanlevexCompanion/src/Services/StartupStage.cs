/*
 * Declares four startup stages: local data, initialize, window and running.
 */
using System.Windows;
using System.Windows.Threading;
using Lanlevex.Companion.Controls;
using Lanlevex.Companion.ViewModels;

namespace Lanlevex.Companion.Services;

public enum StartupStage
{
    LocalData,
    Initialize,
    Window,
    Running
}
