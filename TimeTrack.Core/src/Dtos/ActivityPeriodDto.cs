/*
 * Positional record holding one period's process, window title, category, whole-second duration
 * and timestamp.
 */
using System;

namespace TimeTrack.Core.Dtos;

public record ActivityPeriodDto(
    Guid Id,
    string ProcessName,
    string WindowTitle,
    string Category,
    int DurationSeconds,
    DateTime Timestamp
);
