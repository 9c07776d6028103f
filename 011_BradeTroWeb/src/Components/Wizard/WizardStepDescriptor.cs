namespace BradeTro.Web.Components.Wizard;

/// <summary>Descriptor for a single wizard step (title + optional description).</summary>
public record WizardStepDescriptor(string Title, string? Description = null);
