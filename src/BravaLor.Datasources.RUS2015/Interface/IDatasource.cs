/*
 * The .NET-side datasource contract. Fields come back as DatasourceField objects and records as
 * plain objects, and log levels are raised as the enum. The adapter turns these into JSON strings
 * and int levels.
 */
using System;
using System.Collections.Generic;
using BravaLor.Datasources.RUS2015.Support;

namespace BravaLor.Datasources.RUS2015.Interface
{
    public interface IDatasource
    {
        event Action<DatasourceLogLevel, string> OnLog;
        event Action<string, int, int> OnProgressInfo;
        bool FinishedReading { get; }
        string Initialize(string JsonDatasourceSettings, bool FullImport);
        IEnumerable<DatasourceField> AutoCreateFields();
        int GetTotalRecords();
        void PrepareForRead();
        IEnumerable<object> ReadNextData(int Portion);
        void FinalizeDatasource();
    }
}
