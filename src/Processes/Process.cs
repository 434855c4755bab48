/*
 * Base for the process classes: the constructor creates a LocationManager and calls load on it,
 * and subclasses read its settings through the LocationManager property.
 */
namespace WebSafetyAnalyser.Processes
{
    public class Process
    {
        private WebSafetyAnalyser.Utils.LocationManager locationManager;

        public WebSafetyAnalyser.Utils.LocationManager LocationManager
        {
            get { return locationManager; }
        }

        public Process()
        {
            this.locationManager = new WebSafetyAnalyser.Utils.LocationManager();
            this.locationManager.load();
        }
    }
}
