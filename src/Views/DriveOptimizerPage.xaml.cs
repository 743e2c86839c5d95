namespace CleanSweep.App.Views
{
    public sealed partial class DriveOptimizerPage : AdaptivePage
    {
        public CleanSweep.App.ViewModels.DriveOptimizerViewModel ViewModel { get; } = new();


        public DriveOptimizerPage()
        {
            InitializeComponent();
            ShellAdapt.Attach(this);
            ViewModel.Load();
        }

        private async void OnSmartOptimizeClick(Microsoft.UI.Xaml.Controls.SplitButton sender,
            Microsoft.UI.Xaml.Controls.SplitButtonClickEventArgs args)
        {
            await ViewModel.AnalyzeAsync();
            await ViewModel.OptimizeAsync();
        }

        private async void OnAnalyzeClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
            => await ViewModel.AnalyzeAsync();

        private async void OnOptimizeMenuClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
            => await ViewModel.OptimizeAsync();
    }
}
