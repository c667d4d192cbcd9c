using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace XamlWindow
{
    public delegate void UponIUCCreation(Image img);

    public static class IUC
    {
        /// <summary>
        /// The Image and the Additional callback run on the application dispatcher, so callers may
        /// be on other threads. The container itself is created on the calling thread. NaN sizes
        /// mean automatic sizing.
        /// </summary>
        public static void CreateFromImageResource(Window parentWindow, string imageResourceName, out InlineUIContainer iuc, double width = double.NaN, double height = double.NaN,
            UponIUCCreation Addon = null)
        {
            Image img = null;
            Application.Current.Dispatcher.Invoke(() =>
            {
                img = new Image { Source = (ImageSource)parentWindow.FindResource(imageResourceName), Width = width, Height = height };
                Addon?.Invoke(img);
            });
            iuc = new InlineUIContainer(img);
        }
    }
}
