using System.Security.Principal;
using System.Windows;
using VetLogger;
using VetUtil;

namespace VetSkyInstaller
{
    /// <summary>
    /// Interaktionslogik für "App.xaml"
    /// </summary>
    public partial class App : Application
    {
    }
}
