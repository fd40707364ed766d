/*
 * Four timer phases and two timer modes, stopwatch and countdown, with implicit values.
 */
namespace PelreLin.Desktop.Services;

public enum TimerPhase
{
    Idle,
    Running,
    Paused,
    Done,
}

public enum TimerMode
{
    Stopwatch,
    Countdown,
}
