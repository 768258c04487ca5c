/*
 * A COM-visible contract through which a host drives a datasource. Whatever it returns is a
 * string, bool or int, with fields and records given as JSON text.
 */
using System.Runtime.InteropServices;

namespace BravaLor.Datasources.DelphiComDll.Interface
{
    [ComVisible(true)]
    [Guid("DD160E14-1DFD-4A3A-B8A0-2DD6CD5CCFF4")]
    public interface IDatasourceDelphiComDll
    {
        bool FinishedReading { get; }
        string Initialize(string JsonDatasourceSettings, bool FullImport);
        string AutoCreateFields();
        int GetTotalRecords();
        void PrepareForRead();
        string ReadNextData(int Portion);
        void FinalizeDatasource();
    }
}
