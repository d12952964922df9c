/*
 * The application: App.xaml holds the shared brushes, styles, icons and converters, and its
 * StartupUri opens the main window.
 */
using System.Windows;

namespace Aldemex.Windows;

public partial class App : Application
{
}
