using CommunityToolkit.Mvvm.ComponentModel;

namespace FenreRel.Wpf.ViewModels.Base;

/// <summary>
/// Base of every view model; ObservableObject carries the change notification that the generated
/// [ObservableProperty] and [RelayCommand] code raises.
/// </summary>
public abstract class ViewModelBase : ObservableObject
{
}
