using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SyreMex.App.ViewModels;

/// <summary>A group of general alerts, independent of the games; exactly one group is active.</summary>
public sealed class GeneralAlertGroupItem : INotifyPropertyChanged
{
    private string _name;
    private bool _isActive;

    public GeneralAlertGroupItem(Guid id, string name)
    {
        Id = id;
        _name = name;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public Guid Id { get; }
    public string Name
    {
        get => _name;
        set { if (Set(ref _name, value)) OnPropertyChanged(nameof(Summary)); }
    }

    public bool IsActive { get => _isActive; set => Set(ref _isActive, value); }
    public ObservableCollection<AssignmentListItem> Alerts { get; } = new();
    public int AlertCount => Alerts.Count;

    /// <summary>For example "Noche · 3 alertas".</summary>
    public string Summary => $"{Name} · {AlertCount} {(AlertCount == 1 ? "alerta" : "alertas")}";

    /// <summary>Raises the count and summary after alerts were added or removed.</summary>
    public void RefreshCount()
    {
        OnPropertyChanged(nameof(AlertCount));
        OnPropertyChanged(nameof(Summary));
    }

    /// <summary>A new, inactive group with its own id and a copy of every alert.</summary>
    public GeneralAlertGroupItem Clone(string name)
    {
        var copy = new GeneralAlertGroupItem(Guid.NewGuid(), name);
        foreach (var alert in Alerts)
            copy.Alerts.Add(alert.Clone());
        return copy;
    }

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    private void OnPropertyChanged(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
