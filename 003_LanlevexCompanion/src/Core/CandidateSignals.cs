namespace Lanlevex.Companion.Core
{
    // Evidence a process attached to the active window. A game must appear in
    // the Windows game list or a launcher install on its own, or accumulate
    // 60 seconds of focused time with fullscreen, game-file or games-folder evidence.
    public sealed record CandidateSignals(
        bool WindowsGameList,
        bool LauncherInstall,
        bool Fullscreen,
        bool GameFiles,
        bool GamesFolder)
    {
        /// <summary>
        /// True when any one signal is present; it says nothing about whether the signals are
        /// enough, which RequiredFocusSeconds decides.
        /// </summary>
        public bool Any => WindowsGameList || LauncherInstall || Fullscreen || GameFiles || GamesFolder;
    }
}
