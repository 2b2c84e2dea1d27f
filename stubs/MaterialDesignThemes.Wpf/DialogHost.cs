// Stand-in for MaterialDesignThemes' DialogHost, which NuGet does not serve here: shows its dialog
// content over a dimmed overlay until a button sends CloseDialogCommand.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf
{
    public class DialogClosingEventArgs : EventArgs
    {
        public DialogClosingEventArgs(object parameter)
        {
            Parameter = parameter;
        }

        public object Parameter { get; }
    }

    public delegate void DialogClosingEventHandler(object sender, DialogClosingEventArgs eventArgs);

    public class DialogHost : Grid
    {
        public static readonly RoutedCommand CloseDialogCommand = new RoutedCommand("CloseDialog", typeof(DialogHost));

        public static readonly DependencyProperty DialogContentProperty = DependencyProperty.Register(
            nameof(DialogContent), typeof(object), typeof(DialogHost));

        private readonly Grid overlay = new Grid { Visibility = Visibility.Collapsed };
        private readonly ContentPresenter dialog = new ContentPresenter();

        public event DialogClosingEventHandler DialogClosing;

        public DialogHost()
        {
            // The host itself has no background, so while the overlay is collapsed every click
            // reaches what lies under it.
            overlay.Children.Add(new Border { Background = new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0)) });
            overlay.Children.Add(new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(4),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = dialog
            });
            Children.Add(overlay);
            CommandBindings.Add(new CommandBinding(CloseDialogCommand, (s, e) => CloseDialog(e.Parameter)));
        }

        /// <summary>
        /// In this stub DialogContent is only stored and never shown. In MaterialDesignThemes it is
        /// the content shown while the dialog is open.
        /// </summary>
        public object DialogContent
        {
            get { return GetValue(DialogContentProperty); }
            set { SetValue(DialogContentProperty, value); }
        }

        public void ShowDialog(object content)
        {
            dialog.Content = content;
            overlay.Visibility = Visibility.Visible;
        }

        private void CloseDialog(object parameter)
        {
            DialogClosing?.Invoke(this, new DialogClosingEventArgs(parameter));
            overlay.Visibility = Visibility.Collapsed;
            dialog.Content = null;
        }
    }
}
