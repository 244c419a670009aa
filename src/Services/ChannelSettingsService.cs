using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using TELROTIA.Helpers;

namespace TELROTIA.Services
{
    /// <summary>
    /// One measured channel that the plot, the data table and the recording can show. Ids of the
    /// presets: "conductivity", "temperature", "pressure", "salinity", "soundvelocity",
    /// "density"; extra sensors use "extra:" plus the sensor name.
    /// </summary>
    public class ChannelDef : ObservableObject
    {
        private string _label = string.Empty;

        public string Id { get; set; } = string.Empty;

        /// <summary>Shown text; a preset's label follows the language.</summary>
        public string Label
        {
            get => _label;
            set => SetProperty(ref _label, value);
        }

        public string Unit { get; set; } = string.Empty;
        public string ColorHex { get; set; } = string.Empty;
        public int Order { get; set; }
    }

    /// <summary>
    /// The channel choices of this run, kept in memory. Both collections live as long as the
    /// program and change in place, so subscribers and bindings stay attached.
    /// </summary>
    public class ChannelSettingsService
    {
        public static ChannelSettingsService Instance { get; } = new();

        /// <summary>The channels shown now.</summary>
        public ObservableCollection<ChannelDef> ActiveChannels { get; } = new();

        /// <summary>Every channel that can be shown: the presets, then the extra sensors seen.</summary>
        public ObservableCollection<ChannelDef> AllAvailableChannels { get; } = new();

        /// <summary>The Loc key of each preset's label.</summary>
        private readonly Dictionary<ChannelDef, string> _presetLabelKeys = new();

        private ChannelSettingsService()
        {
            foreach (var preset in new[]
            {
                Preset("conductivity", "ColConductivity", "mS/cm", "#0000FF", 1),
                Preset("temperature", "ColTemperature", "°C", "#FF0000", 2),
                Preset("pressure", "ColPressure", "dbar", "#008080", 3),
                Preset("salinity", "ColSalinity", "PSU", "#800080", 4),
                Preset("soundvelocity", "ColSoundVelocity", "m/s", "#008000", 5),
                Preset("density", "ColDensity", "kg/m³", "#FF8C00", 6)
            })
            {
                AllAvailableChannels.Add(preset);
            }
            ResetToDefault();
            Loc.LanguageChanged += OnLanguageChanged;
        }

        private void OnLanguageChanged()
        {
            foreach (var (channel, labelKey) in _presetLabelKeys)
                channel.Label = Loc.T(labelKey);
        }

        private ChannelDef Preset(string id, string labelKey, string unit, string colorHex, int order)
        {
            var preset = new ChannelDef { Id = id, Label = Loc.T(labelKey), Unit = unit, ColorHex = colorHex, Order = order };
            _presetLabelKeys[preset] = labelKey;
            return preset;
        }

        /// <summary>Shows a channel; a channel already shown is not added twice.</summary>
        public void AddChannel(ChannelDef channel)
        {
            if (!ActiveChannels.Any(c => c.Id == channel.Id))
                ActiveChannels.Add(channel);
        }

        public void RemoveChannel(string id)
        {
            var channel = ActiveChannels.FirstOrDefault(c => c.Id == id);
            if (channel != null)
                ActiveChannels.Remove(channel);
        }

        /// <summary>Makes an extra sensor's channel available and shows it.</summary>
        public void AddDynamicChannel(ChannelDef channel)
        {
            if (!AllAvailableChannels.Any(c => c.Id == channel.Id))
                AllAvailableChannels.Add(channel);
            AddChannel(channel);
        }

        /// <summary>Takes an extra sensor's channel out of both collections.</summary>
        public void RemoveDynamicChannel(string id)
        {
            RemoveChannel(id);
            var channel = AllAvailableChannels.FirstOrDefault(c => c.Id == id);
            if (channel != null)
                AllAvailableChannels.Remove(channel);
        }

        /// <summary>Shows every available channel again, in their order.</summary>
        public void ResetToDefault()
        {
            ActiveChannels.Clear();
            foreach (var channel in AllAvailableChannels.OrderBy(c => c.Order))
                ActiveChannels.Add(channel);
        }
    }
}
