using System.Windows;

namespace ObvoVik.CRT;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
}
