using System.Runtime.InteropServices;

namespace AndroidImportService
{
    /// <summary>
    /// COM interface of cEPagamentos (the class is [ClassInterface(None)]). Nothing in this program calls
    /// cEPagamentos through it, so it names no members.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IePagamentos
    {
    }

    /// <summary>
    /// COM event (source) interface of cEPagamentos; cEPagamentos raises no events.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IePagamentos_Events
    {
    }
}
