// Stand-in for OxyPlot.Wpf's PlotView (the OxyPlot.Wpf package is not served here): a plain
// control that holds the PlotModel the program binds to it. It draws no chart; referencing the
// real package instead needs no change in the program.
using System.Windows;
using System.Windows.Controls;

namespace OxyPlot.Wpf
{
    /// <summary>The chart control: a Model property bound to the view model's PlotModel.</summary>
    public class PlotView : Control
    {
        public static readonly DependencyProperty ModelProperty =
            DependencyProperty.Register(nameof(Model), typeof(PlotModel), typeof(PlotView), new PropertyMetadata(null));

        public PlotModel? Model
        {
            get => (PlotModel?)GetValue(ModelProperty);
            set => SetValue(ModelProperty, value);
        }
    }
}
