/*
 * Carries the two text lines to show on the status display.
 */
namespace MelneVex.Platform.Services;

public record OledRequest(string Line1, string Line2);
