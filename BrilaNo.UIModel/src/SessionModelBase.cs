/*
 * Holds one stored session and passes its writes, deletes and stream output to SessionManager,
 * with writes and deletes serialized by an async lock. Each sealed subclass is one kind of session
 * identity: a specific sensor, a named preset, or the family default preset. Before every write it
 * stamps those identity fields into the session, and it builds the matching manager lookup key. ID
 * stays null until a write returns one, and IsNewSession reports exactly that.
 */
using System;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using Calrira.SensorLibrary;
using Nito.AsyncEx;
using Calrira.Sessions.Xml;

namespace BrilaNo.UIModel
{
    /// <summary>
    /// Subclasses decide the identity fields through UpdateSessionSensorData, and after a write
    /// CreateFileName reads those same fields back from the stored session.
    /// </summary>
    public abstract class SessionModelBase : ISessionModel
    {
        public SessionManager Manager { get { return manager; } }
        public SessionID? ID { get; private set; }
        public abstract ModelFamily ModelFamily { get; }
        public abstract SessionManager.SessionLookupBase CreateLookup();

        public event EventHandler<SessionUpdateEventArgs> SessionUpdated;
        public event EventHandler<CheckSensorInUseEventArgs> CheckSessionInUse;

        private readonly SessionManager manager;
        private Calrira.Sessions.Xml.Session session;

        /// <summary>
        /// Shared by UpdateSession and DeleteSession, so a write, its ID change and its event
        /// cannot interleave with another write or with a removal.
        /// </summary>
        private readonly AsyncLock updateLock = new AsyncLock();

        public SessionModelBase(SessionManager manager, SessionID? id, Calrira.Sessions.Xml.Session session)
        {
            this.manager = manager;
            this.ID = id;
            this.session = manager.CopySession(session);
        }

        /// <summary>
        /// True only when at least one mode exists and every mode, reading setting and config value
        /// (per mode and global) has a name and a type, with reading type None counting as missing.
        /// A session with no modes gives false.
        /// </summary>
        public bool HasFullMetadata()
        {
            return (session.ModeSettings.Any() &&
                    session.ModeSettings.All(mode =>
                        mode.Name != null &&
                        mode.ReadingSettings.All(readingSetting => readingSetting.ReadingName != null && readingSetting.Type != ReadingSettingType.None) &&
                        mode.ConfigValues.All(cfg => cfg.Name != null && cfg.Type != null)) &&
                    session.GlobalConfigValues.All(cfg => cfg.Name != null && cfg.Type != null));
        }

        public bool IsNewSession { get { return !ID.HasValue; } }

        /// <summary>
        /// Returns the stored session passed through manager.CopySession, or a new empty Session
        /// when none is stored.
        /// </summary>
        public Calrira.Sessions.Xml.Session GetSession()
        {
            return session != null ? manager.CopySession(session) : new Calrira.Sessions.Xml.Session();
        }

        protected abstract void UpdateSessionSensorData(Calrira.Sessions.Xml.Session session);

        public async Task UpdateSession(Calrira.Sessions.Xml.Session session, SessionData updateRequestor)
        {
            using (await updateLock.LockAsync())
            {
                // Identity fields are stamped on the object CopySession returns, not on the
                // caller's argument.
                var sessionCopy = manager.CopySession(session);

                // Must run before WriteSession so the written data carries this subclass's family,
                // model, serial and name.
                UpdateSessionSensorData(sessionCopy);

                var id = await manager.WriteSession(this, sessionCopy);

                // A changed ID (first write of a new session, or a moved file) raises
                // SessionUpdated. The stored session is replaced first, so handlers that reload
                // see what was written; the requestor is null for updates made by the manager.
                this.session = sessionCopy;
                // Compared before ID is assigned, so SessionUpdated handlers still read the old ID
                // from this object. An unchanged ID raises no event.
                if (id != ID)
                {
                    var eventArgs = new SessionUpdateEventArgs(updateRequestor);
                    if (SessionUpdated != null)
                        SessionUpdated(this, eventArgs);
                }

                ID = id;
            }
        }

        /// <summary>
        /// Waits on the same lock, so a removal starts only after any write in progress has
        /// finished.
        /// </summary>
        public async Task DeleteSession()
        {
            using (await updateLock.LockAsync())
            {
                await manager.RemoveSession(this);
            }
        }


        /// <summary>
        /// Precedence uses the stored session. If model and serial are both set, it builds the
        /// specific sensor name; else if a name is set, the preset name; else the family default.
        /// Example: Model "A", Serial null, Name "Lab" gives PresetName(family, "Lab").
        /// </summary>
        public string CreateFileName(ISessionFileNameCreator creator)
        {
            if (session.Model != null && session.Serial != null)
                return creator.SpecificSensorName(session.ModelFamily, session.Model, session.Serial);
            if (session.Name != null)
                return creator.PresetName(session.ModelFamily, session.Name);
            return creator.DefaultPresetName(session.ModelFamily);
        }

        public Task WriteToStream(Stream stream)
        {
            return manager.WriteSessionToStream(this, stream);
        }

        /// <summary>
        /// Every CheckSessionInUse handler may set InUse, and the value left by the last one is
        /// returned. With no subscribers the result is false, InUse's default.
        /// </summary>
        public bool SessionInUse()
        {
            var eventArgs = new CheckSensorInUseEventArgs();
            if(CheckSessionInUse == null) {} else
                CheckSessionInUse(this, eventArgs);
            return eventArgs.InUse;
        }
    }

    internal sealed class SessionModelSerial : SessionModelBase
    {
        public SessionModelSerial(SessionManager manager, SessionID? id, ModelFamily modelFamily, string model, string serial, Calrira.Sessions.Xml.Session session) : base(manager, id, session)
        {
            ModelFamily = modelFamily;
            Model = model;
            Serial = serial;
        }

        public override ModelFamily ModelFamily { get; }
        public string Model { get; }
        public string Serial { get; }

        public override SessionManager.SessionLookupBase CreateLookup()
        {
            return new BrilaNo.UIModel.SessionManager.SessionLookupSerial(ModelFamily, Serial);
        }

        /// <summary>
        /// Clearing Name makes CreateFileName on the written session take the specific-sensor
        /// branch when model and serial are non-null.
        /// </summary>
        protected override void UpdateSessionSensorData(Calrira.Sessions.Xml.Session session)
        {
            session.ModelFamily = ModelFamily.Name;
            session.Model = Model;
            session.Serial = Serial;
            session.Name = null;
        }
    }

    internal sealed class SessionModelDefaultPreset : SessionModelBase
    {
        public SessionModelDefaultPreset(SessionManager manager, SessionID? id, ModelFamily modelFamily, Calrira.Sessions.Xml.Session session) : base(manager, id, session)
        {
            ModelFamily = modelFamily;
        }

        public override ModelFamily ModelFamily { get; }

        public override SessionManager.SessionLookupBase CreateLookup()
        {
            return new BrilaNo.UIModel.SessionManager.SessionLookupDefaultPreset(ModelFamily);
        }

        /// <summary>
        /// With model, serial and name all cleared, CreateFileName can only reach
        /// DefaultPresetName.
        /// </summary>
        protected override void UpdateSessionSensorData(Calrira.Sessions.Xml.Session session)
        {
            session.ModelFamily = ModelFamily.Name;
            session.Model = null;
            session.Serial = null;
            session.Name = null;
        }
    }

    internal sealed class SessionModelPreset : SessionModelBase
    {
        public SessionModelPreset(SessionManager manager, SessionID? id, ModelFamily modelFamily, string name, Calrira.Sessions.Xml.Session session) : base(manager, id, session)
        {
            ModelFamily = modelFamily;
            Name = name;
        }

        public override ModelFamily ModelFamily { get; }
        public string Name { get; }

        public override SessionManager.SessionLookupBase CreateLookup()
        {
            return new BrilaNo.UIModel.SessionManager.SessionLookupPreset(ModelFamily, Name);
        }

        /// <summary>
        /// Model and serial are cleared because CreateFileName would otherwise prefer the
        /// specific-sensor name over this preset name.
        /// </summary>
        protected override void UpdateSessionSensorData(Calrira.Sessions.Xml.Session session)
        {
            session.ModelFamily = ModelFamily.Name;
            session.Model = null;
            session.Serial = null;
            session.Name = Name;
        }
    }

    public sealed class SessionUpdateEventArgs : EventArgs
    {
        public SessionUpdateEventArgs(SessionData updateRequestor)
        {
            UpdatedRequestor = updateRequestor;
        }

        public SessionData UpdatedRequestor { get; }
    }

    /// <summary>
    /// Filled in by CheckSessionInUse handlers; InUse starts false.
    /// </summary>
    public sealed class CheckSensorInUseEventArgs : EventArgs
    {
        public CheckSensorInUseEventArgs() {}

        public bool InUse { get; set; }
    }
}
