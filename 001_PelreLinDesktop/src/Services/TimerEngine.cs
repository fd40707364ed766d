/*
 * Keeps a stopwatch or countdown timer as a state machine driven from outside: StartOrToggle moves
 * between Idle/Done, Running and Paused, while Reset and SetMode return it to Idle. Tick must be
 * polled to notice when a countdown reaches zero. Elapsed time is the banked _accumulated plus the
 * live Stopwatch reading while Running. Remaining time, progress, urgency and laps are all derived
 * from that sum each time they are read. Static helpers format a TimeSpan for display and parse
 * countdown lengths typed by the user.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PelreLin.Desktop.Services;

/// <summary>
/// 计时器引擎：声明式状态机，完全不依赖 UI。
/// 正计时 = 记秒表（累计 + 段落 + 最佳）；倒计时 = 剩余时间 + 归零事件。
/// 状态：Idle（就绪）→ Running（计时）→ Paused（暂停）；倒计时 Running 且归零后 → Done。
/// </summary>
public sealed class TimerEngine
{
    private readonly Stopwatch _clock = new();
    private TimeSpan _accumulated = TimeSpan.Zero;   // 已累计的前段时长
    private TimeSpan _lastLapTotal = TimeSpan.Zero;  // 上一段落时对应的累计值
    private TimeSpan _countdownDuration = TimeSpan.FromMinutes(1);
    private readonly List<LapRecord> _laps = [];

    public TimerMode Mode { get; private set; } = TimerMode.Stopwatch;
    public TimerPhase Phase { get; private set; } = TimerPhase.Idle;
    public IReadOnlyList<LapRecord> Laps => _laps;

    /// <summary>倒计时总长。仅在 Idle/Done 时可改，运行中改无意义。</summary>
    public TimeSpan CountdownDuration
    {
        get => _countdownDuration;
        set
        {
            if (Phase is TimerPhase.Running or TimerPhase.Paused) return;
            // Negative input is clamped to zero, and a zero duration later makes StartOrToggle
            // refuse to start a countdown.
            _countdownDuration = value < TimeSpan.Zero ? TimeSpan.Zero : value;
        }
    }

    /// <summary>当前显示的时长：正计时=已计时；倒计时=剩余时间。</summary>
    public TimeSpan DisplayedElapsed
    {
        get
        {
            var elapsed = CurrentElapsed();
            if (Mode == TimerMode.Stopwatch) return elapsed;
            var remaining = _countdownDuration - elapsed;
            // Clamped so that a countdown which ran past zero between Tick calls shows zero rather
            // than a negative span.
            return remaining < TimeSpan.Zero ? TimeSpan.Zero : remaining;
        }
    }

    /// <summary>倒计时已完成比例 0~1（正计时返回 0）。</summary>
    public double CountdownProgress
    {
        get
        {
            if (Mode != TimerMode.Countdown || _countdownDuration <= TimeSpan.Zero) return 0;
            // Example: 15 s elapsed of a 60 s duration gives 0.25; the zero-duration guard above
            // prevents division by zero.
            return Math.Clamp(CurrentElapsed().TotalMilliseconds / _countdownDuration.TotalMilliseconds, 0, 1);
        }
    }

    /// <summary>倒计时剩余 ≤3 秒且仍在跑（用于紧迫提示，仅前端）。</summary>
    public bool IsUrgent => Mode == TimerMode.Countdown
        && Phase is TimerPhase.Running or TimerPhase.Paused
        && DisplayedElapsed <= TimeSpan.FromSeconds(3);

    /// <summary>切换模式并清空当前进度（供窗口设置入口调用）。</summary>
    public void SetMode(TimerMode mode)
    {
        if (Mode == mode) return;
        // Reset runs before the mode changes, so no elapsed time or laps carry over; Reset itself
        // leaves Mode untouched.
        Reset();
        Mode = mode;
    }

    /// <summary>空格快捷键 / 主按钮：Idle/Done→开始，Running→暂停，Paused→继续。</summary>
    public void StartOrToggle()
    {
        switch (Phase)
        {
            case TimerPhase.Idle:
            case TimerPhase.Done:
                if (Mode == TimerMode.Countdown && _countdownDuration <= TimeSpan.Zero) return;
                // Starting from Done also wipes the previous run, so a finished countdown restarts
                // from its full duration.
                _accumulated = TimeSpan.Zero;
                _lastLapTotal = TimeSpan.Zero;
                _laps.Clear();
                _clock.Restart();
                Phase = TimerPhase.Running;
                break;
            case TimerPhase.Running:
                // Banks the time so far before stopping; while Paused, CurrentElapsed reads only
                // _accumulated.
                _accumulated = CurrentElapsed();
                _clock.Stop();
                Phase = TimerPhase.Paused;
                break;
            case TimerPhase.Paused:
                // Restart zeroes the Stopwatch because the earlier time is already banked in
                // _accumulated; continuing the old reading would count that time twice.
                _clock.Restart();
                Phase = TimerPhase.Running;
                break;
        }
    }

    /// <summary>重置到初始态（归零 + 清空段落 + 回到 Idle）。</summary>
    public void Reset()
    {
        _clock.Reset();
        _accumulated = TimeSpan.Zero;
        _lastLapTotal = TimeSpan.Zero;
        _laps.Clear();
        Phase = TimerPhase.Idle;
    }

    /// <summary>记录段落（仅正计时 Running）：插入一段落（R / Enter）。</summary>
    public bool TryLap()
    {
        if (Mode != TimerMode.Stopwatch || Phase != TimerPhase.Running) return false;
        var total = CurrentElapsed();
        // Example: laps taken at 5 s and 12 s total give splits of 5 s and 7 s.
        var split = total - _lastLapTotal;
        _lastLapTotal = total;
        // The newest lap goes to index 0 and is numbered from the count before insertion, so Laps
        // lists the latest lap first.
        _laps.Insert(0, new LapRecord { Index = _laps.Count + 1, Total = total, Split = split });
        MarkBestLap();
        return true;
    }

    /// <summary>UI 每 100ms 调用一次，自动检查倒计时是否归零。返回 true 表示刚进入 Done。</summary>
    public bool Tick()
    {
        if (Mode != TimerMode.Countdown || Phase != TimerPhase.Running) return false;
        // Detection is only as fine as the polling rate; any overrun is discarded by pinning
        // _accumulated to the exact duration below.
        if (CurrentElapsed() < _countdownDuration) return false;
        _accumulated = _countdownDuration;
        _clock.Stop();
        Phase = TimerPhase.Done;
        return true;
    }

    /// <summary>状态文字。</summary>
    public string StatusText => Phase switch
    {
        TimerPhase.Idle => "就绪",
        TimerPhase.Running => Mode == TimerMode.Countdown ? "倒计时中" : "计时中",
        TimerPhase.Paused => "已暂停",
        TimerPhase.Done => "时间到",
        _ => ""
    };

    /// <summary>主按钮文字。</summary>
    public string MainButtonText => Phase switch
    {
        TimerPhase.Idle => "开始",
        TimerPhase.Running => "暂停",
        TimerPhase.Paused => "继续",
        TimerPhase.Done => "重新开始",
        _ => "开始"
    };

    private TimeSpan CurrentElapsed()
    {
        var total = _accumulated;
        // The Stopwatch only measures the current run segment, and its reading is ignored outside
        // Running.
        if (Phase == TimerPhase.Running) total += _clock.Elapsed;
        return total;
    }

    /// <summary>更新最佳段落标记：仅 ≥2 段时标记段落最短者。</summary>
    private void MarkBestLap()
    {
        if (_laps.Count == 0) return;
        foreach (var lap in _laps) lap.IsBest = false;
        if (_laps.Count < 2) return;
        // MinBy returns the first minimum it meets, and the list is newest-first, so a tie marks
        // the most recent lap.
        var best = _laps.MinBy(l => l.Split.TotalMilliseconds);
        if (best != null) best.IsBest = true;
    }

    /// <summary>
    /// 显示格式：
    /// 不足 1 小时：MM:SS.mmm（MM 可超过 60，如 70:35.250）
    /// ≥  1 小时：H:MM:SS.mmm（H 不设上限，如 2:13:05.007）
    /// </summary>
    public static string Format(TimeSpan span)
    {
        if (span < TimeSpan.Zero) span = TimeSpan.Zero;
        var ms = span.Milliseconds;
        // Example: 2 h 13 min 5.007 s gives 2:13:05.007 and 95.5 s gives 01:35.500. Hours come
        // from TotalHours, so they do not wrap at 24.
        if (span.TotalHours >= 1)
        {
            var h = (int)span.TotalHours;
            return $"{h}:{span.Minutes:00}:{span.Seconds:00}.{ms:000}";
        }
        var m = (int)span.TotalMinutes;
        return $"{m:00}:{span.Seconds:00}.{ms:000}";
    }

    /// <summary>解析倒计时输入：接受 秒 / 分:秒 / 时:分:秒（秒可带小数，最多 3 位）。</summary>
    public static bool TryParseDuration(string input, out TimeSpan duration)
    {
        duration = TimeSpan.Zero;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var s = input.Trim();

        // 纯秒数：无冒号时按 Float 解析（可带小数，如 90.5）
        if (double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var total) && !s.Contains(':'))
        {
            if (total < 0) return false;
            // Values that TimeSpan cannot hold, such as NaN or very large numbers, make
            // FromSeconds throw, and this is reported as a parse failure.
            try { duration = TimeSpan.FromSeconds(total); }
            catch { return false; }
            return true;
        }

        // Only two or three colon-separated parts are accepted, and any other count falls through
        // to false. Example: 1:02:03.5 yields 1 h 2 min 3.5 s.
        var parts = s.Split(':');
        try
        {
            if (parts.Length == 2)
            {
                // 分:秒（分钟无上限）
                if (!int.TryParse(parts[0], out var mm) || mm < 0) return false;
                if (!TryParseSecondsPart(parts[1], out var sec)) return false;
                duration = TimeSpan.FromMinutes(mm) + sec;
                return true;
            }
            if (parts.Length == 3)
            {
                // 时:分:秒（小时无上限）
                if (!int.TryParse(parts[0], out var hh) || hh < 0) return false;
                // Minutes are limited to 0–59 only in the three-part form; in the minutes:seconds
                // form they are unbounded.
                if (!int.TryParse(parts[1], out var mm2) || mm2 < 0 || mm2 > 59) return false;
                if (!TryParseSecondsPart(parts[2], out var sec2)) return false;
                duration = TimeSpan.FromHours(hh) + TimeSpan.FromMinutes(mm2) + sec2;
                return true;
            }
        }
        catch { return false; }
        return false;
    }

    private static bool TryParseSecondsPart(string part, out TimeSpan sec)
    {
        sec = TimeSpan.Zero;
        if (part.Contains('.'))
        {
            var sp = part.Split('.', 2);
            if (!int.TryParse(sp[0], out var ss) || ss < 0 || ss > 59) return false;
            // The fraction is normalised to milliseconds: 3.5 pads to 500 ms, 3.12345 truncates to
            // 123 ms, and 3. gives 0 ms.
            var frac = sp[1].PadRight(3, '0');
            if (frac.Length > 3) frac = frac[..3];
            if (!int.TryParse(frac, out var ms) || ms < 0) return false;
            sec = TimeSpan.FromSeconds(ss) + TimeSpan.FromMilliseconds(ms);
            return true;
        }
        // Whole seconds must be 0–59 in both branches, so 75 seconds must be typed as 1:15 or as
        // plain 75.
        if (!int.TryParse(part, out var s2) || s2 < 0 || s2 > 59) return false;
        sec = TimeSpan.FromSeconds(s2);
        return true;
    }
}
