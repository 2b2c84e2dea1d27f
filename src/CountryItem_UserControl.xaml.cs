/*
 * Builds one expandable country row for a server list. The constructor loads the flag from the
 * first server, adds a ServerItems_UserControl for each server, wires its click and favorite-icon
 * handlers, pre-selects the server whose ID matches Program.selectedServer, and shows the lowest
 * ping. Selection and favoriting are passed on to the callbacks given by the caller, while
 * DeselectAllServers and HasServer let outside code query and reset this row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace TelleRen
{
    public partial class CountryItem_UserControl : UserControl
    {   
        private bool isExpanded = false; 
        Action<Server> serverSelected;
        Action<Server> serverFavorited;
        public string CountryName { get; private set; }
        public CountryItem_UserControl()
        {
            InitializeComponent();
        }
        public CountryItem_UserControl(string countryName, List<Server> servers, Action<Server> serverSelectedCallback, Action<Server> serverFavoritedCallback)
        {
            InitializeComponent();
            CountryName = countryName;

            ctrname.Text = countryName;
            serverSelected = serverSelectedCallback;
            serverFavorited = serverFavoritedCallback;
            // First() throws on an empty list, so callers must pass at least one server; the flag
            // code is lowercased for the image path.
            BitmapImage flagImage = new BitmapImage(new Uri($"pack://application:,,,/Images/flag/{ servers.First().Flag.ToLower() }.png", UriKind.RelativeOrAbsolute));
            this.imgbox.Source = flagImage;
            // 6969 marks "no ping": each server reporting 0 is rewritten to 6969 on the shared
            // Server object, so pings 0, 120 and 45 give a minimum of 45.
            int ping = 6969;
            foreach (var server in servers)
            {
                if(server.Ping == 0) server.Ping = 6969;
                if (server.Ping < ping) ping = server.Ping;
                ServerItems_UserControl serverControl = new ServerItems_UserControl(server.City, $"/Images/flag/{server.Flag }.png", server);
                serverControl.MouseDown += (s, e) => OnServerClicked(server, serverControl);
                serverControl.favoriteIcon.PreviewMouseDown += (s, e) =>
                {
                    e.Handled = true; // prevent triggering server selection
                    OnFavoriteClicked(server, serverControl);
                };

                if (Program.selectedServer.ID == server.ID)
                {
                    serverControl.ToggleSelect(true);
                }

                countryServerList.Items.Add(serverControl);
            }

            SetPing(ping);

        }
        public void SetPing(long ping)
        {
            // Hides the label when no server had a real ping.
            if (ping == 0 || ping == 6969)
            {
                pingtxt.Visibility = Visibility.Hidden;
                return;
            }
            pingtxt.Text = $"{ping}ms";
            // 45 shows light green, 120 yellow, and 180 or more pale violet red.
            pingtxt.Foreground = ping < 80 ? System.Windows.Media.Brushes.LightGreen :
                     ping < 180 ? System.Windows.Media.Brushes.Yellow :
                     System.Windows.Media.Brushes.PaleVioletRed;
            pingtxt.Visibility = Visibility.Visible;
        }
        private void OnFavoriteClicked(Server server, ServerItems_UserControl serverControl)
        {
            serverControl.AddToFavorite();
            serverFavorited?.Invoke(server); 
        }

        private void Expand_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // The list starts collapsed, so the first click expands it.
            isExpanded = !isExpanded;
            countryServerList.Visibility = isExpanded ? Visibility.Visible : Visibility.Collapsed;
            chevron.Kind = isExpanded ? MaterialDesignThemes.Wpf.PackIconKind.ChevronUp : MaterialDesignThemes.Wpf.PackIconKind.ChevronDown;
        }
        public void DeselectAllServers()
        {
            // The direct cast works because the constructor only adds ServerItems_UserControl
            // items.
            foreach (ServerItems_UserControl item in this.countryServerList.Items)
            {
                item.ToggleSelect(false);
            }
        }

        public bool HasServer(Server server)
        {
            // Matches by IP, whereas the constructor's pre-selection matches by ID.
            return this.countryServerList.Items.OfType<ServerItems_UserControl>()
                            .Any(ctrl => ctrl.IP == server.IP);
        }
        private void OnServerClicked(Server server, ServerItems_UserControl serverItem)
        {
            // The callback runs before this item is marked selected, so a callback that deselects
            // every row still leaves the clicked one selected.
            serverSelected?.Invoke(server);
            serverItem.ToggleSelect(true);
        }
    }

    
}
