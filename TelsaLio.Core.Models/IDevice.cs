/*
 * Contract for a connected device. It lists connection types and devices, opens a device by type
 * and name, closes or resets it, and sends plain or HSM-protected commands. Events report incoming
 * data, connection changes, and requests to display text or make a selection. GetFunctionModel
 * returns an object for a requested feature type.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TelsaLio.Core.Models
{
    public interface IDevice
    {
        string ProductName { get; }
        Task<IEnumerable<string>> GetDeviceConnectionType();
        Task<IEnumerable<string>> GetDeviceList(string ConnectionType = "");
        Task<IResult> Open(string ConnectionType, string DeviceName);
        Task<bool> Close();
        bool Opened { get; }
        Task<bool> Reset(bool Reopen = true);

        Task<IResult> SendCommand(IData Command);
        Task<IResult> SendSecureCommand(IData Command, object HSM = null);

        event System.EventHandler<IData> DataArrived;
        event System.EventHandler<bool> ConnectionStateChanged;
        event System.EventHandler<string> RequestDisplay;
        event System.EventHandler<ISelectionRequestData> RequestSelect;

        object GetFunctionModel(System.Type FunctionType);
    }

}
