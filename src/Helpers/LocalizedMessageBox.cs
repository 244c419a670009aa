using System.Windows;

namespace TELROTIA.Helpers
{
    /// <summary>
    /// Message box for texts already localized through Loc; the forms the program calls.
    /// </summary>
    public static class LocalizedMessageBox
    {
        public static MessageBoxResult Show(string text, string caption = "", MessageBoxButton button = MessageBoxButton.OK,
            MessageBoxImage image = MessageBoxImage.None, MessageBoxResult defaultResult = MessageBoxResult.None)
            => MessageBox.Show(text, caption, button, image, defaultResult);
    }
}
