using System.Threading;
using System.Windows;

namespace XamlWindow
{
    #region " App "

    public partial class App : Application
    {
        private static Mutex _mutex;

        protected override void OnStartup(StartupEventArgs e)
        {
            bool isNewInstance; // If this is a new instance or not
            // A named mutex is shared by every process on the session; creating it with initial
            // ownership tells whether another copy already holds it.
            _mutex = new Mutex(true, "12589D3E-4FC6-4FE4-8FBF-243125D62A6E", out isNewInstance); // NAME HERE MUST BE UNIQUE.
            // As a BEST PRACTICE use a GUID: http://www.guidgenerator.com/
            if (!isNewInstance) // If is already running
            {
                // This copy does not own the mutex, so it only drops its handle and exits before
                // any window is created.
                _mutex.Close();
                Current.Shutdown(); // Close again
                return;
            }
            // Keeps the mutex held until exit, so later copies keep seeing an instance already
            // running.
            Exit += CloseMutexHandler;
            base.OnStartup(e);
        }

        protected virtual void CloseMutexHandler(object sender, ExitEventArgs e)
        {
            _mutex?.Close();
        }
    }

    #endregion
}
