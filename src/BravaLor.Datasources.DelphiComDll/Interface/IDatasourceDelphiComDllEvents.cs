/*
 * Delegates used by the adapter's log and progress events, plus a dispatch interface. The
 * interface's two methods take the same parameters as the delegates, in the same order.
 */
using System.Runtime.InteropServices;

namespace BravaLor.Datasources.DelphiComDll.Interface
{
    public delegate void LogEventHandler(int Level, string Message);
    public delegate void ProgressInfoEventHandler(string Message, int Position, int Total);

    [ComVisible(true)]
    [Guid("DE9099AA-B3E1-4082-9879-28D0ADB660A6")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IDatasourceDelphiComDllEvents
    {
        void OnLog(int Level, string Message);
        void OnProgressInfo(string Message, int Position, int Total);
    }
}
