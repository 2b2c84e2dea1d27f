using System.Windows;
using static System.Windows.Forms.VisualStyles.VisualStyleElement;

namespace TelleRen
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }

}
