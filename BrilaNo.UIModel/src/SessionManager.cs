/*
 * Keeps the in-memory set of stored sensor sessions, keyed by lookup objects, and reads, imports,
 * copies, writes and removes their XML files through the ISystemData backend. Create builds the
 * manager and loads each stored file once. LoadSessionStream parses each file, choosing the legacy
 * or current serializer by the root version attribute, and the result becomes a serial, preset or
 * default-preset model. Sensor lookups fall back from the serial to the family's default preset,
 * and unmatched requests get unregistered models with no ID. A model joins the dictionary on its
 * first WriteSession and leaves through RemoveSession, and each step raises its event.
 */
namespace BrilaNo.UIModel
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading.Tasks;
    using System.Xml.Linq;
    using System.Xml.Serialization;
    using BrilaNo.CommonResources;
    using Calrira.Sessions;
    using Calrira.Sessions.Xml;
    using Calrira.SensorLibrary;

    public class SessionManager
    {
        public event EventHandler<SessionAddedEventArgs> SessionAdded;

        public event EventHandler<SessionRemovedEventArgs> SessionRemoved;

        private readonly ISystemData systemData;

        /// <summary>
        /// One model per lookup key; writing with the indexer means a later entry with an equal key
        /// replaces the earlier one instead of throwing.
        /// </summary>
        private readonly Dictionary<SessionLookupBase, SessionModelBase> sessions = new Dictionary<SessionLookupBase, SessionModelBase>();

        /// <summary>
        /// Both serializers are built once and reused for every load, copy and write.
        /// </summary>
        private readonly XmlSerializer serializer = new XmlSerializer(typeof(Session));

        private readonly XmlSerializer oldSerializer = new XmlSerializer(typeof(Calrira.Sessions.Xml.Old.Session));

        /// <summary>
        /// Private so that callers must go through Create, which runs Init before the manager is
        /// handed out.
        /// </summary>
        private SessionManager(ISystemData systemData)
        {
            this.systemData = systemData;
        }

        private async Task Init()
        {
            var sessionIDs = await this.systemData.FindSessions();
            foreach (var id in sessionIDs)
            {
                var stream = await this.systemData.ReadSession(id);
                // A null stream from the backend skips that ID, leaving it out of the dictionary.
                if (stream == null)
                {
                    continue;
                }

                // Closed at once, also when the file does not parse, so the file can be replaced or
                // removed later (Windows refuses to delete an open file).
                Session session;
                using (stream)
                {
                    session = await this.LoadSessionStream(stream);
                }
                var modelFamily = new ModelFamily(session.ModelFamily);
                SessionModelBase model;
                // The model kind follows from which fields are set: a serial wins over a name, and
                // a session with neither becomes the family's default preset.
                if (session.Serial != null)
                {
                    model = new SessionModelSerial(this, id, modelFamily, session.Model, session.Serial, session);
                }
                else if (session.Name != null)
                {
                    model = new SessionModelPreset(this, id, modelFamily, session.Name, session);
                }
                else
                {
                    model = new SessionModelDefaultPreset(this, id, modelFamily, session);
                }

                // If two files map to the same lookup, the one read last is kept.
                this.sessions[model.CreateLookup()] = model;
            }
        }

        private async Task<Session> LoadSessionStream(Stream stream)
        {
            // Parsing runs on the thread pool. The result is then fed as an XDocument reader to
            // whichever serializer the version selects.
            var xDoc = await Task.Run(() => XDocument.Load(stream));
            // The explicit XAttribute conversion gives null when the attribute is absent, so
            // unversioned files take the current-format branch.
            var version = (uint?)xDoc.Root.Attribute("version");
            Session session;
            // Example: version="5" is read with the legacy serializer and then upgraded;
            // version="6" or no attribute goes straight to the current serializer.
            if (version.HasValue && version.Value <= 5)
            {
                var oldSession = (Calrira.Sessions.Xml.Old.Session)this.oldSerializer.Deserialize(xDoc.CreateReader());
                session = oldSession.Upgrade();
            }
            else
            {
                session = (Session)this.serializer.Deserialize(xDoc.CreateReader());
            }

            return session;
        }

        public static async Task<SessionManager> Create(ISystemData systemData)
        {
            var manager = new SessionManager(systemData);
            await manager.Init();
            return manager;
        }

        public ISystemData SystemData
        {
            get
            {
                return this.systemData;
            }
        }

        /// <summary>
        /// Enumerates the live dictionary values in no defined order; FindAllModelFamilySessions
        /// gives a sorted view.
        /// </summary>
        public IEnumerable<SessionModelBase> SessionModels
        {
            get
            {
                return this.sessions.Values;
            }
        }

        /// <summary>
        /// Key type for the sessions dictionary. Each subclass defines its own equality, so keys of
        /// different subclasses never match even within one family, and CompareTo gives an order
        /// across all three kinds.
        /// </summary>
        public abstract class SessionLookupBase : ISessionLookup, IComparable<SessionLookupBase>
        {
            public SessionLookupBase(ModelFamily modelFamily)
            {
                this.ModelFamily = modelFamily;
            }

            public ModelFamily ModelFamily { get; }

            /// <summary>
            /// Explicit implementation exposes only the family name string to ISessionLookup users.
            /// </summary>
            string ISessionLookup.ModelFamily
            {
                get
                {
                    return this.ModelFamily.Name;
                }
            }

            public abstract string Description { get; }

            public abstract int CompareTo(SessionLookupBase other);
        }

        public sealed class SessionLookupSerial : SessionLookupBase
        {
            public SessionLookupSerial(ModelFamily modelFamily, string serial)
                : base(modelFamily)
            {
                this.Serial = serial;
            }

            public string Serial { get; }

            public override string Description
            {
                get
                {
                    return string.Format(Properties.Resources.SessionDescriptionSerial, this.Serial);
                }
            }

            /// <summary>
            /// Serials sort after the default preset and named presets, and among themselves by
            /// ordinal-free string CompareTo of the serial.
            /// </summary>
            public override int CompareTo(SessionLookupBase other)
            {
                if (other is SessionLookupDefaultPreset || other is SessionLookupPreset)
                {
                    return 1;
                }

                var otherSerial = other as SessionLookupSerial;
                if (otherSerial == null)
                {
                    // We do not know what we are comparing against.
                    return -1;
                }

                return this.Serial.CompareTo(otherSerial.Serial);
            }

            public override bool Equals(object obj)
            {
                var sl = obj as SessionLookupSerial;
                if (sl == null)
                {
                    return false;
                }

                return this.ModelFamily == sl.ModelFamily && this.Serial == sl.Serial;
            }

            /// <summary>
            /// Hash mixes the family and serial so that equal keys, which need both to match, land
            /// in the same bucket.
            /// </summary>
            public override int GetHashCode()
            {
                return this.ModelFamily.GetHashCode() + 3 * this.Serial.GetHashCode();
            }
        }

        public sealed class SessionLookupDefaultPreset : SessionLookupBase
        {
            public SessionLookupDefaultPreset(ModelFamily modelFamily)
                : base(modelFamily)
            {
            }

            public override string Description
            {
                get
                {
                    return CommonResources.Properties.Resources.DefaultPreset;
                }
            }

            /// <summary>
            /// The default preset sorts before every other kind and ties only with another default
            /// preset.
            /// </summary>
            public override int CompareTo(SessionLookupBase other)
            {
                if (other is SessionLookupDefaultPreset)
                {
                    return 0;
                }

                return -1;
            }

            public override bool Equals(object obj)
            {
                var sl = obj as SessionLookupDefaultPreset;
                if (sl == null)
                {
                    return false;
                }

                return this.ModelFamily == sl.ModelFamily;
            }

            public override int GetHashCode()
            {
                return this.ModelFamily.GetHashCode();
            }
        }

        public sealed class SessionLookupPreset : SessionLookupBase
        {
            public SessionLookupPreset(ModelFamily modelFamily, string name)
                : base(modelFamily)
            {
                this.Name = name;
            }

            public string Name { get; }

            public override string Description
            {
                get
                {
                    return string.Format(Properties.Resources.SessionDescriptionPreset, this.Name);
                }
            }

            /// <summary>
            /// Named presets sit between the default preset and serial sessions, ordered by name.
            /// </summary>
            public override int CompareTo(SessionLookupBase other)
            {
                if (other is SessionLookupDefaultPreset)
                {
                    return 1;
                }

                var otherPreset = other as SessionLookupPreset;
                if (otherPreset == null)
                {
                    // We do not know what we are comparing against.
                    return -1;
                }

                return this.Name.CompareTo(otherPreset.Name);
            }

            public override bool Equals(object obj)
            {
                var sl = obj as SessionLookupPreset;
                if (sl == null)
                {
                    return false;
                }

                return this.ModelFamily == sl.ModelFamily && this.Name == sl.Name;
            }

            public override int GetHashCode()
            {
                return this.ModelFamily.GetHashCode() + 3 * this.Name.GetHashCode();
            }
        }

        internal SessionModelBase FindSession(SensorBase sensor)
        {
            return this.FindSession(sensor.ModelFamily, sensor.Model, sensor.Serial);
        }

        /// <summary>
        /// Resolution order: exact serial match in this family, else the family's default preset,
        /// else a fresh serial model. Named presets are never chosen here.
        /// </summary>
        internal SessionModelBase FindSession(ModelFamily modelFamily, string model, string serial)
        {
            SessionModelBase session;

            if (this.sessions.TryGetValue(new SessionLookupSerial(modelFamily, serial), out session))
            {
                return session;
            }

            if (this.sessions.TryGetValue(new SessionLookupDefaultPreset(modelFamily), out session))
            {
                return session;
            }

            // The fallback model has a null ID and an empty session and is not added to the
            // dictionary. WriteSession registers it only when it is first written.
            return new SessionModelSerial(this, null, modelFamily, model, serial, new Session());
        }

        /// <summary>
        /// Reuses the registered default preset if present, otherwise starts an unregistered one
        /// with an empty session, then hands the new content to the model.
        /// </summary>
        internal async Task UpdateDefaultPresetSession(ModelFamily modelFamily, Session session)
        {
            SessionModelBase model;
            if (!this.sessions.TryGetValue(new SessionLookupDefaultPreset(modelFamily), out model))
            {
                model = new SessionModelDefaultPreset(this, null, modelFamily, new Session());
            }

            await model.UpdateSession(session, null);
        }

        internal async Task UpdatePresetSession(ModelFamily modelFamily, string name, Session session)
        {
            SessionModelBase model;
            if (!this.sessions.TryGetValue(new SessionLookupPreset(modelFamily, name), out model))
            {
                model = new SessionModelPreset(this, null, modelFamily, name, new Session());
            }

            await model.UpdateSession(session, null);
        }

        /// <summary>
        /// Filters by the key's family and sorts with the lookup order. Example: default preset,
        /// presets "A" then "B", then serials "S1" then "S2".
        /// </summary>
        internal IEnumerable<SessionModelBase> FindAllModelFamilySessions(ModelFamily modelFamily)
        {
            var result = new List<SessionModelBase>();
            foreach (var kvp in this.sessions)
            {
                if (kvp.Key.ModelFamily == modelFamily)
                {
                    result.Add(kvp.Value);
                }
            }

            // New lookups are built from the models for each comparison rather than reusing the
            // dictionary keys.
            result.Sort((a, b) => a.CreateLookup().CompareTo(b.CreateLookup()));
            return result;
        }

        /// <summary>
        /// Routes an external session file to the model it belongs to, using the same serial, name,
        /// default precedence as Init.
        /// </summary>
        public async Task ImportSession(Stream stream)
        {
            var session = await this.LoadSessionStream(stream);
            // A file without a model family cannot be keyed, so it is rejected before any model is
            // touched.
            if (session.ModelFamily == null)
            {
                throw new InvalidSensorFileException();
            }

            var modelFamily = new ModelFamily(session.ModelFamily);
            if (session.Serial != null)
            {
                SessionModelBase sessionModel;
                if (!this.sessions.TryGetValue(new SessionLookupSerial(modelFamily, session.Serial), out sessionModel))
                {
                    sessionModel = new SessionModelSerial(this, null, modelFamily, session.Model, session.Serial, new Session());
                }
                // Only serial imports check for an in-use session; preset imports go straight to
                // the update.
                if (sessionModel.SessionInUse())
                {
                    throw new SessionInUseException();
                }

                await sessionModel.UpdateSession(session, null);
                return;
            }

            if (session.Name != null)
            {
                await this.UpdatePresetSession(modelFamily, session.Name, session);
                return;
            }

            await this.UpdateDefaultPresetSession(modelFamily, session);
        }

        /// <summary>
        /// Deep copy by a round trip through the current serializer in memory.
        /// </summary>
        public Session CopySession(Session session)
        {
            var memoryStream = new MemoryStream();
            this.serializer.Serialize(memoryStream, session);
            // Rewinds the buffer so deserialization reads from the start of what was just written.
            memoryStream.Position = 0;

            try
            {
                return (Session)this.serializer.Deserialize(memoryStream);
            }
            catch (System.Xml.XmlException)
            {
                // This only happens if the session is badly formed, so we log it.
                StringWriter sw = new StringWriter();
                // Serializes again into text only to put the failing XML into the log before
                // rethrowing the original exception.
                this.serializer.Serialize(sw, session);
                this.systemData.LogHandler.LogError("Error copying session file: " + sw.ToString());
                throw;
            }
        }

        /// <summary>
        /// Writes the session to a fresh backend slot and returns that slot's ID. It registers
        /// models that had no ID and deletes the previous file of models that did.
        /// </summary>
        internal async Task<SessionID?> WriteSession(SessionModelBase sessionModel, Session session)
        {
            var result = await this.systemData.WriteNewSession();
            SessionID newID = result.Item2;

            using (var stream = result.Item1)
            {
                await Task.Run(() =>
                {
                    // Stamps the current version so a later load of this file takes the
                    // current-format branch in LoadSessionStream.
                    session.Version = Session.CurrentVersion;
                    this.serializer.Serialize(stream, session);
                });
            }

            // The session should rarely already have an id, as it is deleted on open, but this is just in case, because two
            // models of the same id is definitely very bad!
            SessionID? oldID = sessionModel.ID;

            // A null ID marks a model that has never been stored, such as those made by
            // FindSession or the update helpers.
            if (!oldID.HasValue)
            {
                // A model's first write registers it, so lookups find it and the lists show it.
                this.sessions[sessionModel.CreateLookup()] = sessionModel;
                this.SessionAdded?.Invoke(this, new SessionAddedEventArgs(sessionModel));
                return newID;
            }

            // The old file is deleted once the new one is written; the model takes the new ID from
            // the result, so one ID never backs two models.
            await this.systemData.RemoveSession(oldID.Value);
            return newID;
        }

        /// <summary>
        /// The backing file is deleted only when the model has an ID. The dictionary entry and the
        /// event are handled either way.
        /// </summary>
        internal async Task RemoveSession(SessionModelBase sessionModel)
        {
            if (sessionModel.ID != null)
            {
                await this.systemData.RemoveSession(sessionModel.ID.Value);
            }

            // Removal uses a lookup rebuilt from the model, so it finds the entry only if the
            // model still maps to the same key it was stored under.
            this.sessions.Remove(sessionModel.CreateLookup());
            if (this.SessionRemoved != null)
            {
                this.SessionRemoved(this, new SessionRemovedEventArgs(sessionModel));
            }
        }

        /// <summary>
        /// Exports the model's current session to a caller-owned stream on the thread pool. The
        /// stream is not closed here, and the version is stamped as in WriteSession.
        /// </summary>
        internal Task WriteSessionToStream(SessionModelBase sessionModel, Stream stream)
        {
            return Task.Run(() =>
            {
                var session = sessionModel.GetSession();
                session.Version = Session.CurrentVersion;
                this.serializer.Serialize(stream, session);
            });
        }
    }
}
