using System.Windows;
using System.Windows.Input;

namespace TimeTrack.Desktop.Views;

public partial class MiniWidgetWindow : Window
{
    public MiniWidgetWindow()
    {
        InitializeComponent();
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, so it is checked first.
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }
}
