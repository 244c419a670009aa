using System.Collections.Generic;
using TELROTIA.Models;

namespace TELROTIA.Services
{
    /// <summary>Device auto-detection and directory management; DeviceManager implements it.</summary>
    public interface IDeviceManager
    {
        bool TryDetectDevice(string portName, int baudrate, out DeviceType deviceType, out DeviceInfo? deviceInfo);
        string GetDeviceTypeName(int deviceTypeCode);
        Dictionary<int, string> GetAllDeviceTypes();
        string GetDefaultBackupDirectory();
        string GetDefaultDatasetsDirectory();
    }
}
