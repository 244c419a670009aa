/*
 * Holds any object in the Data dependency property of a Freezable, so that value takes part in WPF
 * binding and change notification.
 */
using System.Windows;

namespace TELROTIA.Helpers
{
    public class BindingProxy : Freezable
    {
        /// <summary>
        /// Freezable calls this when cloning and needs a new instance of this type.
        /// </summary>
        protected override Freezable CreateInstanceCore()
        {
            return new BindingProxy();
        }

        public static readonly DependencyProperty DataProperty =
            DependencyProperty.Register("Data", typeof(object), typeof(BindingProxy), new PropertyMetadata(null));

        public object Data
        {
            get => GetValue(DataProperty);
            set => SetValue(DataProperty, value);
        }
    }
}
