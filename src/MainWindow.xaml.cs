/*
 * Main window; App sets its view model as DataContext at startup.
 */
using System.Windows;

namespace CalraDex;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
