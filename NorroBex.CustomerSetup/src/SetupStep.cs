/*
 * Tracks one stage's title and its changing state text for UI binding.
 */
using System.ComponentModel;

namespace NorroBex.CustomerSetup;

/// <summary>Observable state for one installer stage.</summary>
public sealed class SetupStep(string title) : INotifyPropertyChanged
{
    public string Title { get; } = title;
    private string _state = "ממתין";
    /// <summary>
    /// Raises PropertyChanged on every assignment, even when the value is unchanged.
    /// </summary>
    public string State { get => _state; set { _state = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(State))); } }
    public event PropertyChangedEventHandler? PropertyChanged;
}
