/*
 * Loads and saves the list of remembered device connections, both asynchronously, as
 * IConnectionInfo entries.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Calrira.SensorLibrary;

namespace BrilaNo.UIModel
{
    public interface IRememberedDeviceHandler
    {
        Task<List<IConnectionInfo>> LoadRememberedDevices();

        Task SaveRememberedDevices(IEnumerable<IConnectionInfo> rememberedDevices);
    }
}
