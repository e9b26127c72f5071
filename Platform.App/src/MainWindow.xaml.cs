using System.Windows;
using Platform.App.ViewModels;

namespace Platform.App;

/// <remarks>One constructor, one data context, no logic. Everything the window shows is a binding against the
/// view model.</remarks>
public partial class MainWindow : Window
{
    /// <summary>
    /// Resolved from the container, so the view model is the shared singleton instance.
    /// </summary>
    public MainWindow(MainViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }
}
