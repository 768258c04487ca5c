/*
 * Wraps an IDatasource so a COM host can drive it through IDatasourceDelphiComDll. Each call is
 * passed straight to the wrapped datasource. Field lists and record portions are returned as JSON
 * strings produced by Json.NET. The datasource's log and progress events are raised again through
 * the COM-facing delegates.
 */
using System.Runtime.InteropServices;
using BravaLor.Datasources.DelphiComDll.Interface;
using BravaLor.Datasources.RUS2015.Interface;
using Newtonsoft.Json;

namespace BravaLor.Datasources.DelphiComDll
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class ConvertIDatasourceToDelphiComDll : IDatasourceDelphiComDll
    {
        private IDatasource _datasource;

        public event LogEventHandler OnLog;
        public event ProgressInfoEventHandler OnProgressInfo;

        public ConvertIDatasourceToDelphiComDll(IDatasource Datasource)
        {
            _datasource = Datasource;
            // The level enum is cast to its number, e.g. Warning gives 3, because Info shares
            // Information's value 2. The handler reads OnLog at each raise, so handlers added
            // after construction still receive events.
            _datasource.OnLog += (level, message) => OnLog?.Invoke((int)level, message);
            _datasource.OnProgressInfo += (message, position, total) => OnProgressInfo?.Invoke(message, position, total);
        }

        public bool FinishedReading
        {
            get { return _datasource.FinishedReading; }
        }
        public string Initialize(string JsonDatasourceSettings, bool FullImport)
        {
            return _datasource.Initialize(JsonDatasourceSettings, FullImport);
        }
        public string AutoCreateFields()
        {
            return JsonConvert.SerializeObject(_datasource.AutoCreateFields());
        }
        public int GetTotalRecords()
        {
            return _datasource.GetTotalRecords();
        }
        public void PrepareForRead()
        {
            _datasource.PrepareForRead();
        }
        public string ReadNextData(int Portion)
        {
            // A null sequence from the datasource comes out as the JSON text null, not as an empty
            // array.
            return JsonConvert.SerializeObject(_datasource.ReadNextData(Portion));
        }
        public void FinalizeDatasource()
        {
            _datasource.FinalizeDatasource();
        }
    }
}
