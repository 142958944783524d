/*
 * Closes the main window's device when the Windows session ends.
 */
using System.Windows;

namespace OLEDProject;

public partial class App : Application
{
    /// <summary>
    /// Treats the first window in the application's window list as the MainWindow.
    /// </summary>
    private void App_SessionEnding(object sender, SessionEndingCancelEventArgs e) 
    {
        ((MainWindow)Current.Windows[0])?.CloseDevice();
    }
}
