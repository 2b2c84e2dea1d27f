using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MaterialDesignThemes.Wpf;
using TelleRen.Properties;

namespace TelleRen
{
    public partial class ServerItems_UserControl : UserControl
    {
        public string IP { get; private set; }

        public ServerItems_UserControl(string city, string flagPath, Server server)
        {
            InitializeComponent();
            IP = server.IP;
            cityname.Text = city;
            // flagPath must begin with "/", as it is appended directly to the application pack
            // root.
            imgbox.Source = new BitmapImage(new Uri("pack://application:,,," + flagPath, UriKind.Absolute));
            // The IDs must match exactly. This only marks a favorite; it never clears the star.
            if (Settings.Default.favorites.Split(',').Contains(server.ID))
            {
                AddToFavorite();
            }
        }

        public void ToggleSelect(bool selected)
        {
            grid.Background = selected ? new SolidColorBrush(Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF)) : Brushes.Transparent;
        }

        public void AddToFavorite()
        {
            favoriteIcon.Kind = PackIconKind.Star;
        }
    }
}
