using System.Collections.Generic;
using TELROTIA.Models;

namespace TELROTIA.Services
{
    /// <summary>
    /// Writes data records and datasets to files; DataExportService implements it. Each method
    /// returns true on success and false on failure.
    /// </summary>
    public interface IDataExportService
    {
        bool ExportToCsv(List<DataRecord> records, string filePath, bool includeHeader);
        bool ExportToExcel(List<DataRecord> records, string filePath);
        bool ExportToTxt(List<DataRecord> records, string filePath, bool includeHeader);
        bool ExportToMat(List<DataRecord> records, string filePath, string varName);
        bool ExportToOdv(List<DataRecord> records, string filePath, string label);
        bool SaveDataset(DatasetFile dataset, string filePath);
    }
}
