using System.Windows;

namespace JaldeTec;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
}
