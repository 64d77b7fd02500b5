/*
 * Defines a non-partial WPF application class whose constructor adds nothing to Application.
 */
using System.Windows;

namespace ServiceWpf
{
    public class App : Application
    {
        /// <summary>
        /// Only the implicit base Application constructor runs here.
        /// </summary>
        public App()
        {
        }
    }
}
