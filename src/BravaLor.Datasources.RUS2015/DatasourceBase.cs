/*
 * A template base for datasources. Each public IDatasource method forwards unchanged to a
 * protected abstract counterpart that a subclass implements. Subclasses report through fireLog and
 * fireProgressInfo, which raise the events only when handlers are attached. Subclasses must also
 * set FinishedReading themselves, because the base never changes it, so it stays false until they
 * do.
 */
using System;
using System.Collections.Generic;
using BravaLor.Datasources.RUS2015.Interface;
using BravaLor.Datasources.RUS2015.Support;

namespace BravaLor.Datasources.RUS2015
{
    public abstract class DatasourceBase : IDatasource
    {
        public event Action<DatasourceLogLevel, string> OnLog;
        public event Action<string, int, int> OnProgressInfo;

        public bool FinishedReading { get; protected set; }

        public string Initialize(string JsonDatasourceSettings, bool FullImport)
        {
            return DatasourceInitialize(JsonDatasourceSettings, FullImport);
        }
        public IEnumerable<DatasourceField> AutoCreateFields()
        {
            return DatasourceAutoCreateFields();
        }
        public int GetTotalRecords()
        {
            return DatasourceGetTotalRecords();
        }
        public void PrepareForRead()
        {
            DatasourcePrepareForRead();
        }
        public IEnumerable<object> ReadNextData(int Portion)
        {
            return DatasourceReadNextData(Portion);
        }
        public void FinalizeDatasource()
        {
            DatasourceFinalize();
        }

        protected abstract string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport);
        protected abstract IEnumerable<DatasourceField> DatasourceAutoCreateFields();
        protected abstract int DatasourceGetTotalRecords();
        protected abstract void DatasourcePrepareForRead();
        /// <summary>
        /// Portion is passed on unchanged; how many records one call yields is left to the
        /// subclass.
        /// </summary>
        protected abstract IEnumerable<object> DatasourceReadNextData(int Portion);
        protected abstract void DatasourceFinalize();

        protected void fireLog(DatasourceLogLevel Level, string Message)
        {
            OnLog?.Invoke(Level, Message);
        }
        /// <summary>
        /// Progress with no known position is raised as position 0 of total 0.
        /// </summary>
        protected void fireProgressInfo(string Message)
        {
            fireProgressInfo(Message, 0, 0);
        }
        protected void fireProgressInfo(string Message, int Position, int Total)
        {
            OnProgressInfo?.Invoke(Message, Position, Total);
        }
    }
}
