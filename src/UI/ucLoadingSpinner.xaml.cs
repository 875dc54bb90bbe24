using System.Windows.Controls;

namespace VetSkyInstaller.UI
{
    /// <summary>
    /// Ladeanzeige während der Installation
    /// </summary>
    public partial class ucLoadingSpinner : UserControl
    {
        public ucLoadingSpinner()
        {
            InitializeComponent();
        }
    }
}
