/*
 * Storage abstraction that hands out streams for session files, addressed by SessionID, and for
 * the remembered device list, plus a text writer per sensor log and a log handler. WriteNewSession
 * returns its stream together with the new session's ID.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Calrira.SensorLibrary;

namespace BrilaNo.UIModel
{
    public interface ISystemData
    {
        Task<IEnumerable<SessionID>> FindSessions();

        Task<Stream> ReadSession(SessionID id);

        Task<Stream> WriteSession(SessionID id);

        Task<System.Tuple<Stream, SessionID>> WriteNewSession();

        Task RemoveSession(SessionID id);

        Task<Stream> ReadRememberedDevices();

        Task<Stream> WriteRememberedDevices();

        Task<TextWriter> OpenSensorLog(SensorBase sensor, System.DateTime timestamp);

        ILogHandler LogHandler { get; }
    }
}
