/*
 * Defines the WPF application class as partial, leaving startup behavior to the base Application.
 */
namespace CamControlApp {
    
    
    /// <summary>
    /// App
    /// </summary>
    public partial class App : System.Windows.Application {
        
        /// <summary>
        /// Does nothing beyond the implicit base constructor call.
        /// </summary>
        public App() {
        }
    }
}
