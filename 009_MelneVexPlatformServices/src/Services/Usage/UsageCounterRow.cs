/*
 * Holds one usage tally: operation, day, count and last use.
 */
using System;

namespace MelneVex.Platform.Services.Services.Usage;

public sealed record UsageCounterRow(
    string Operation,
    string Day,
    long Count,
    DateTime? LastUsedAt);
