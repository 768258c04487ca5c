/*
 * Exposes a COM-creatable class, with a fixed GUID and ProgId, that passes a new Exchange Web
 * Services datasource to its base adapter.
 */
using BravaLor.Datasources.ExchangeWebServices.RUS2015;
using System;
using System.Runtime.InteropServices;

namespace BravaLor.Datasources.ExchangeWebServices.DelphiComDll
{
    [ComVisible(true)]
    [Guid("B7A482B6-0998-40D8-83F7-927E0B601912")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(BravaLor.Datasources.DelphiComDll.Interface.IDatasourceDelphiComDllEvents))]
    [ProgId("ExchangeWebServices2015")]
    public class ExchangeWebServicesDatasourceDelphiComDll : BravaLor.Datasources.DelphiComDll.ConvertIDatasourceToDelphiComDll
    {

        /// <summary>
        /// COM activation needs this public parameterless constructor, and each COM-created
        /// instance gets its own new datasource.
        /// </summary>
        public ExchangeWebServicesDatasourceDelphiComDll() : base(new ExchangeWebservicesDatasource())
        {

        }
    }
}
