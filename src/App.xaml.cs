using System.Windows;

// QuavoNia Word Add-In — the program's start: opens MainWindow (StartupUri in App.xaml).

namespace RenlaBex
{
    public partial class App : Application
    {
    }
}
