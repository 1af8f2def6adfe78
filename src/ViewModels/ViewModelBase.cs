using Avalonia.ReactiveUI;
using ReactiveUI;

namespace MultiTables.ViewModels;

public class ViewModelBase : ReactiveObject
{
    
}
