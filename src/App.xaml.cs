using System.Windows;

namespace LandaLio;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
}
