/*
 * Pairs an app identifier with the AppPackage held as its current one.
 */
using MelneVex.Platform.Domain.Entities;

namespace MelneVex.Platform.Services.AppStore;

public sealed record AppSummary(string AppId, AppPackage Current);
