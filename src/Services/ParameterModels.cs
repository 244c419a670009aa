/*
 * Immutable records for device parameter sets: sampling-mode settings, a DW sampling option, and
 * two-value CDOM and pH parameters, compared by value.
 */
using TELROTIA.Helpers;

namespace TELROTIA.Services;

public sealed record OtherSampleModeConfig(int Mode, int BurstPeriod, int BurstDur, int BurstHz, int DStart1, int DEnd1, int D1Hz, int DStart2, int DEnd2, int D2Hz, int DStart3, int DEnd3, int D3Hz, int DefaultHz);
public sealed record SurpriseSampleDWConfig(int Enable, int ChannelIndex, double Speed, int Hz);
public sealed record CdomParameter(double A, double B);
public sealed record PhParameter(double A0, double A1);
