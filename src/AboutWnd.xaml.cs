/*
 * Code-behind for a dialog owned by the application's main window. On load it centres itself over
 * that owner, and both Escape and the OK button close it.
 */
using System.Windows;
using System.Windows.Input;

namespace ValnoRia
{
    public partial class AboutWnd : Window
    {
        public AboutWnd()
        {
            InitializeComponent();
            // The owner must be set here, because OnLoaded reads its position and size to centre
            // the dialog.
            Owner = Application.Current.MainWindow;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            //画面中央位置に配置
            Left = Owner.Left + (Owner.Width - Width) / 2;
            Top = Owner.Top + (Owner.Height - Height) / 2;
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }

        private void OnBtnOk(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
