using System.Windows;

namespace LostWithin.Launcher;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
