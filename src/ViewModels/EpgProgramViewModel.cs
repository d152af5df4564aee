/*
 * Adapts one programme-guide entry for display, formatting start and stop as hours and minutes,
 * with placeholders when a time or the title is missing.
 */
using System;
using IptvWpf.Models;

namespace IptvWpf.ViewModels;

public sealed class EpgProgramViewModel
{
    public EpgProgramViewModel(EpgProgram program)
    {
        Program = program;
    }

    public EpgProgram Program { get; }
    public string TimeRange => $"{Program.Start?.ToString("HH:mm") ?? "--:--"} - {Program.Stop?.ToString("HH:mm") ?? "--:--"}";
    public string Title => string.IsNullOrWhiteSpace(Program.Title) ? "Brak tytułu" : Program.Title;
    public string? Description => Program.Description;
    /// <summary>
    /// The current clock is read on each access, and a null Start or Stop makes the lifted
    /// comparison false, so such entries are never current.
    /// </summary>
    public bool IsCurrent => Program.Start <= DateTimeOffset.Now && Program.Stop >= DateTimeOffset.Now;
}
