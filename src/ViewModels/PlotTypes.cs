using System;
using TELROTIA.Helpers;

namespace TELROTIA.ViewModels
{
    /// <summary>The chart layout PlotViewModel builds.</summary>
    public enum PlotDisplayMode
    {
        Profile,
        TimeSeries,
        TSDiagram
    }

    /// <summary>The view shown in the data area: one of the charts or the data table.</summary>
    public enum PlotDisplayView
    {
        ProfileChart,
        TimeSeriesChart,
        TSDiagram,
        DataTable
    }

    /// <summary>Where the shown data comes from. The serial device is Live, also named Serial.</summary>
    public enum DataSourceKind
    {
        Live,
        Serial = Live,
        Simulation,
        External
    }

    /// <summary>One value of a channel at a time.</summary>
    public class TimeValuePoint
    {
        public DateTime Time { get; set; }
        public double Value { get; set; }
    }

    /// <summary>An extra sensor of the current device, shown as a chip with its reading.</summary>
    public class ExtraChannelItem : ObservableObject
    {
        private string _name = string.Empty;
        private string _colorHex = string.Empty;
        private double _currentValue;
        private bool _isVisible = true;
        private bool _isHighlighted;

        public string Name { get => _name; set => SetProperty(ref _name, value); }
        public string ColorHex { get => _colorHex; set => SetProperty(ref _colorHex, value); }
        public double CurrentValue { get => _currentValue; set => SetProperty(ref _currentValue, value); }
        public bool IsVisible { get => _isVisible; set => SetProperty(ref _isVisible, value); }
        public bool IsHighlighted { get => _isHighlighted; set => SetProperty(ref _isHighlighted, value); }
    }

    /// <summary>A day file stored on the device, listed for backup.</summary>
    public class DeviceFileEntry : ObservableObject
    {
        private string _fileName = string.Empty;
        private long _sizeBytes;
        private int _blockCount;
        private string _savedPath = string.Empty;
        private bool _isSelected;

        /// <summary>Raised when IsSelected changes.</summary>
        public event Action? OnDeviceFileSelectedChanged;

        public string FileName { get => _fileName; set => SetProperty(ref _fileName, value); }
        public long SizeBytes { get => _sizeBytes; set => SetProperty(ref _sizeBytes, value); }
        public int BlockCount { get => _blockCount; set => SetProperty(ref _blockCount, value); }
        public string SavedPath { get => _savedPath; set => SetProperty(ref _savedPath, value); }

        public bool IsSelected
        {
            get => _isSelected;
            set { if (SetProperty(ref _isSelected, value)) OnDeviceFileSelectedChanged?.Invoke(); }
        }
    }
}
