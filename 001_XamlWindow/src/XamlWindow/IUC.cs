using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace XamlWindow
{
    public static class IUC
    {
        /// <summary>
        /// The Image and the Additional callback run on the application dispatcher, so callers may
        /// be on other threads. The container itself is created on the calling thread. NaN sizes
        /// mean automatic sizing.
        /// </summary>
        public static void CreateFromImageResource(Window ResourceScopeWindow, string ResourceName, out InlineUIContainer OutIUC, double Width = double.NaN, double Height = double.NaN,
            UponIUCCreation Additional = null)
        {
            Image img = null;
            Application.Current.Dispatcher.Invoke(() =>
            {
                img = new Image { Source = (ImageSource)ResourceScopeWindow.FindResource(ResourceName), Width = Width, Height = Height };
                Additional?.Invoke(img);
            });
            OutIUC = new InlineUIContainer(img);
        }
    }
}
