using System.Windows;
using CalraDex.Services;
using CalraDex.ViewModels;

namespace CalraDex;

public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Started as the self-update helper: the files are replaced and this process is done.
        if (await SelfUpdateService.TryHandleStartupModeAsync(e.Args))
        {
            Shutdown();
            return;
        }

        var viewModel = new MainViewModel();
        MainWindow = new MainWindow { DataContext = viewModel };
        MainWindow.Show();

        // The self-update helper passes this after Play's update, so the game starts through the
        // patcher.
        if (e.Args.Contains(SelfUpdateService.LaunchClientArgument, StringComparer.OrdinalIgnoreCase)
            && viewModel.PlayCommand.CanExecute(null))
        {
            viewModel.PlayCommand.Execute(null);
        }
    }
}
