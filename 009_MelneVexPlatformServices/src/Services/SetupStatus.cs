/*
 * Holds the live progress of a setup run, which is updated in place, and the final result the run
 * returns.
 */
namespace MelneVex.Platform.Services.Services;

public class SetupStatus
{
    public bool IsRunning { get; set; }
    public bool IsComplete { get; set; }
    public int CurrentStep { get; set; }
    public int TotalSteps { get; set; }
    public string CurrentStepName { get; set; } = "";
    public List<string> CompletedSteps { get; set; } = new();
    public string? Error { get; set; }
}

public class SetupResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
}
