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
        /// The Image, the Addon callback and the container are created on the application
        /// dispatcher, so callers may be on other threads. NaN sizes mean automatic sizing.
        /// </summary>
        public static void CreateFromImageResource(Window parentWindow, string imageResourceName, out InlineUIContainer iuc, double width = double.NaN, double height = double.NaN,
            UponIUCCreation Addon = null)
        {
            Image img = null;
            InlineUIContainer container = null;
            Application.Current.Dispatcher.Invoke(() =>
            {
                img = new Image { Source = (ImageSource)parentWindow.FindResource(imageResourceName), Width = width, Height = height };
                Addon?.Invoke(img);
                container = new InlineUIContainer(img);
            });
            iuc = container;
        }
    }
}
