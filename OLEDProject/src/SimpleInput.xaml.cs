using System.Windows;
using System.Windows.Input;

namespace OLEDProject
{
    /// <summary>
    /// Asks for a slide's name and where it goes. status: 0 closed without choosing, 1 store on
    /// the board, 2 save as .gbm on the PC; fname is the name in the box.
    /// </summary>
    public partial class SimpleInput : Window
    {
        public int status = 0;
        public string fname = "";

        public SimpleInput(string name)
        {
            InitializeComponent();
            NameBox.Text = name;
        }

        private void Choose(int choice)
        {
            status = choice;
            fname = NameBox.Text;
            Close();
        }

        private void Board_Click(object sender, RoutedEventArgs e)
        {
            Choose(1);
        }

        private void PC_Click(object sender, RoutedEventArgs e)
        {
            Choose(2);
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Display_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }
    }
}
