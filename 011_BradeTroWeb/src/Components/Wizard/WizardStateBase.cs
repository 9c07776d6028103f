/*
 * Holds the busy flag and error fields that every wizard shares, and raises PropertyChanged only
 * when a value really changes, through SetField. WizardPageBase listens to that event to schedule
 * re-renders, and subclasses add their own fields with the same SetField pattern.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BradeTro.Web.Components.Wizard;

/// <summary>
/// Common ViewModel base for the wizard pages. Pages derive a concrete
/// subclass and add whatever form fields they need, without duplicating
/// the busy / error plumbing.
///
/// Implements <see cref="INotifyPropertyChanged"/> so the host page can
/// re-render automatically when any state field mutates.
/// </summary>
public abstract class WizardStateBase : INotifyPropertyChanged
{
    private bool _isBusy;
    private string? _lastError;
    /// <summary>
    /// Independent of LastError: assigning a new LastError leaves this flag as it was, and only
    /// ClearError or a direct assignment resets it.
    /// </summary>
    private bool _errorAcknowledged;

    /// <inheritdoc />
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Disables interactions while a background handler
    /// is in flight.</summary>
    public bool IsBusy
    {
        get => _isBusy;
        set => SetField(ref _isBusy, value);
    }

    /// <summary>User-facing error message.</summary>
    public string? LastError
    {
        get => _lastError;
        set => SetField(ref _lastError, value);
    }

    /// <summary>
    /// Acknowledgement flag for the error banner. Hides the banner without
    /// clearing <see cref="LastError"/>.
    /// </summary>
    public bool ErrorAcknowledged
    {
        get => _errorAcknowledged;
        set => SetField(ref _errorAcknowledged, value);
    }

    /// <summary>Clears the prior error so a retry starts from a clean
    /// state.</summary>
    public void ClearError()
    {
        // Raises up to two events, LastError first and then ErrorAcknowledged; a field that is
        // already cleared raises nothing. Example: with an error set and the flag false, exactly
        // one event fires.
        LastError = null;
        ErrorAcknowledged = false;
    }

    /// <summary>
    /// Field-backed setter helper. Compares using the default
    /// equality comparer for <typeparamref name="T"/> so a same-
    /// value assignment doesn't raise spurious PropertyChanged
    /// events. Returns <c>true</c> when the value actually changed.
    /// </summary>
    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Strings compare by ordinal value and classes without an Equals override compare by
        // reference, so only a real change gets past this check.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        // The field is written before the event, so handlers that read the property see the new
        // value.
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    /// <summary>
    /// Raises <see cref="PropertyChanged"/> for the named property.
    /// Called from <see cref="SetField{T}"/>; subclasses with hand-rolled
    /// properties can call it directly.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        // With no subscribers nothing happens. The name comes from CallerMemberName, so calls from
        // a property setter report that property.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
