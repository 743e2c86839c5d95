using CleanSweep.Core.Services;
using Microsoft.UI.Xaml;

namespace CleanSweep.App;

public sealed class MainWindow : Window
{
    public void ApplyTheme(AppTheme theme) => throw new NotImplementedException();
}
