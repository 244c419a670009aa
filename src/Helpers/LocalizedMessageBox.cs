using System.Windows;

namespace TELROTIA.Helpers
{
    /// <summary>
    /// Message box for texts already localized through Loc; the forms the program calls.
    /// </summary>
    public static class LocalizedMessageBox
    {
        public static MessageBoxResult Show(string text)
            => Show(text, string.Empty);

        public static MessageBoxResult Show(string text, string caption)
            => Show(text, caption, MessageBoxButton.OK);

        public static MessageBoxResult Show(string text, string caption, MessageBoxButton button)
            => Show(text, caption, button, MessageBoxImage.None);

        public static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage image)
            => Show(text, caption, button, image, MessageBoxResult.None);

        public static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage image, MessageBoxResult defaultResult)
            => MessageBox.Show(text, caption, button, image, defaultResult);
    }
}
