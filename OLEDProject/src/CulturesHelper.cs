using System.Globalization;
using System.Threading;

namespace OLEDProject
{
    /// <summary>
    /// Switches the language of the texts read from Properties.Resources from now on.
    /// </summary>
    public static class CulturesHelper
    {
        public static void ChangeCulture(CultureInfo culture)
        {
            Thread.CurrentThread.CurrentUICulture = culture;
            Properties.Resources.Culture = culture;
        }
    }
}
