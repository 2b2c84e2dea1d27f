/*
 * Shows a message window centered on screen, with the given title and text filled in by the
 * constructor. A mouse press on its OK button closes it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TelleRen;

/// <summary>
/// Interaction logic for msgbox.xaml
/// </summary>
public partial class MsgBox : Window {
    public MsgBox(string title, string msg) {
        InitializeComponent();
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        titleBlk.Text = title;
        message.Text = msg;
    }

    private void OkBtn_PreviewMouseDown(object sender, MouseButtonEventArgs e) {
        Close();
    }
}
