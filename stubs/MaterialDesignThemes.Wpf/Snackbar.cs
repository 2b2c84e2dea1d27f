// Stand-in for MaterialDesignThemes' Snackbar and SnackbarMessageQueue, which NuGet does not serve
// here: each queued text is shown in the Snackbar for the queue's duration, then hidden.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace MaterialDesignThemes.Wpf
{
    public class Snackbar : Border
    {
        private readonly TextBlock text = new TextBlock { Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap };
        private SnackbarMessageQueue messageQueue;

        public Snackbar()
        {
            Background = new SolidColorBrush(Color.FromRgb(0x32, 0x32, 0x32));
            Padding = new Thickness(16, 12, 16, 12);
            Child = text;
            Visibility = Visibility.Collapsed;
        }

        public SnackbarMessageQueue MessageQueue
        {
            get { return messageQueue; }
            set
            {
                messageQueue = value;
                value?.Pair(this);
            }
        }

        internal void Show(string message)
        {
            text.Text = message;
            Visibility = message == null ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    public class SnackbarMessageQueue
    {
        private readonly Queue<string> pending = new Queue<string>();
        private readonly DispatcherTimer timer;
        private Snackbar snackbar;

        public SnackbarMessageQueue(TimeSpan messageDuration)
        {
            timer = new DispatcherTimer { Interval = messageDuration };
            timer.Tick += (s, e) => ShowNext();
        }

        internal void Pair(Snackbar target)
        {
            snackbar = target;
        }

        public void Enqueue(object content)
        {
            // A null content is queued here and hides the bar. MaterialDesignThemes' Enqueue
            // throws on null content instead.
            pending.Enqueue(content?.ToString());
            if (!timer.IsEnabled)
            {
                ShowNext();
            }
        }

        private void ShowNext()
        {
            timer.Stop();
            if (snackbar == null)
            {
                return;
            }
            if (pending.Count == 0)
            {
                snackbar.Show(null);
                return;
            }
            snackbar.Show(pending.Dequeue());
            timer.Start();
        }
    }
}
