/*
 * Keeps a grouped, sorted list of sessions in step with a session manager and gives each session a
 * set of actions. The constructor starts an asynchronous Init that waits for the manager, adds the
 * sessions it already holds, and then follows its added and removed events. Sessions are grouped
 * by model family. Groups are ordered by family name and entries by lookup comparison. A private
 * dictionary mirrors the visible groups so that add and remove can find a group by family. Emptied
 * groups are dropped from both the dictionary and the list.
 */
#region

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BrilaNo.CommonResources.Properties;
using Calrira.SensorLibrary;
using Calrira.Utilities;
using Nito.AsyncEx;

#endregion

namespace BrilaNo.UIModel
{
    internal partial class SessionListModel<TSensorModel> : ISessionListModel<TSensorModel>
        where TSensorModel : ISensorModel
    {
        #region Constructors

        /// <summary>
        /// The import action is created before Init runs. Init is async void and returns at its
        /// first await, so Entries can still be empty when the constructor returns, and any failure
        /// inside Init never reaches this caller.
        /// </summary>
        public SessionListModel(ContextModel<TSensorModel> context)
        {
            this.context = context;
            ImportSessionsAction = new ImportSessionsActionClass(this);
            Init();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Existing sessions are added first, and the event handlers are attached afterwards. Later
        /// additions and removals then arrive only through Manager_SessionAdded and
        /// Manager_SessionRemoved.
        /// </summary>
        private async void Init()
        {
            SessionManager manager = await context.SessionManagerTask;

            foreach (SessionModelBase sessionModel in manager.SessionModels)
                AddSession(sessionModel);

            manager.SessionAdded += Manager_SessionAdded;
            manager.SessionRemoved += Manager_SessionRemoved;
        }

        private void Manager_SessionAdded(object sender, SessionAddedEventArgs e)
            => AddSession(e.SessionModel);

        private void Manager_SessionRemoved(object sender, SessionRemovedEventArgs e)
            => RemoveSession(e.SessionModel);

        /// <summary>
        /// Both insert positions depend on the lists already being sorted, which holds because
        /// every insertion uses this same rule. Example: with groups "A" and "C", a new family "B"
        /// passes "A" (A &lt;= B) and stops at "C", so it gets index 1. Equal keys are counted too,
        /// so a new item lands after any existing equal ones.
        /// </summary>
        private void AddSession(SessionModelBase sessionModel)
        {
            // This lookup is used only to find the family. SessionEntry creates and keeps its own
            // lookup for sorting and display.
            ModelFamily modelFamily = sessionModel.CreateLookup().ModelFamily;

            ListGroup<ISessionListView<TSensorModel>> entryGroup;

            // The group is found through ModelFamily's equality. RemoveSession depends on the same
            // key, so adds and removes must resolve to the same family.
            if (!modelFamilyGroups.TryGetValue(modelFamily, out entryGroup))
            {
                entryGroup = new ListGroup<ISessionListView<TSensorModel>>(modelFamily.Name);
                modelFamilyGroups.Add(modelFamily, entryGroup);

                // string.CompareTo compares using the current culture, so group order can differ
                // between cultures.
                int groupIndex = Entries.TakeWhile(existingGroup => existingGroup.Name.CompareTo(modelFamily.Name) <= 0)
                                        .Count();

                Entries.Insert(groupIndex, entryGroup);
            }

            var newEntry = new SessionEntry(this, sessionModel);

            // Cast throws if any item in the group is not a SessionEntry. Every item this class
            // inserts is a SessionEntry.
            int index = entryGroup.Items
                                  .Cast<SessionEntry>()
                                  .TakeWhile(entry => entry.Lookup.CompareTo(newEntry.Lookup) <= 0)
                                  .Count();

            entryGroup.Items.Insert(index, newEntry);
        }

        /// <summary>
        /// Matching uses Lookup.Equals against a freshly created lookup rather than object
        /// identity. A new but equivalent session model therefore still removes its entry. If the
        /// family has no group, nothing happens.
        /// </summary>
        private void RemoveSession(SessionModelBase sessionModel)
        {
            SessionManager.SessionLookupBase lookup = sessionModel.CreateLookup();
            ModelFamily modelFamily = lookup.ModelFamily;

            ListGroup<ISessionListView<TSensorModel>> entryGroup;
            if (modelFamilyGroups.TryGetValue(modelFamily, out entryGroup))
            {
                // The loop walks backwards so that RemoveAt does not shift indices still to be
                // visited. Every entry with an equal lookup is removed, not only the first.
                for (int i = entryGroup.Items.Count - 1; i >= 0; i--)
                {
                    var entry = entryGroup.Items[i] as SessionEntry;
                    if (entry == null)
                        continue;

                    if (entry.Lookup.Equals(lookup))
                        entryGroup.Items.RemoveAt(i);
                }

                // Dropping the empty group from both collections keeps them in step. A later
                // session of the same family then recreates the group at its sorted position.
                if (!entryGroup.Items.Any())
                {
                    modelFamilyGroups.Remove(modelFamily);
                    Entries.Remove(entryGroup);
                }
            }
        }

        /// <summary>
        /// Nothing in the list changes here. Any new entry appears only through the manager's
        /// SessionAdded event handled above.
        /// </summary>
        public async Task ImportSession(Stream stream)
        {
            SessionManager manager = await context.SessionManagerTask;

            await manager.ImportSession(stream);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Observable so bound views receive each group insert and removal as AddSession and
        /// RemoveSession make them.
        /// </summary>
        public ObservableCollection<ListGroup<ISessionListView<TSensorModel>>> Entries { get; } =
            new ObservableCollection<ListGroup<ISessionListView<TSensorModel>>>();

        public IUIAction<ISessionListView<TSensorModel>> ImportSessionsAction { get; }

        #endregion

        #region Fields

        private readonly ContextModel<TSensorModel> context;

        /// <summary>
        /// Holds exactly one key for each group currently in Entries. It is used to find a group
        /// without scanning Entries.
        /// </summary>
        private readonly Dictionary<ModelFamily, ListGroup<ISessionListView<TSensorModel>>> modelFamilyGroups =
            new Dictionary<ModelFamily, ListGroup<ISessionListView<TSensorModel>>>();

        #endregion

        #region Nested Types

        #region Nested type: SessionEntry

        private sealed partial class SessionEntry : IListEntry<ISessionListView<TSensorModel>>, INotifyPropertyChanged
        {
            #region Constructors

            /// <summary>
            /// The lookup is taken once, so Name and sort position reflect the session as it was at
            /// construction. The actions are listed in a fixed order: edit, delete, export, save as
            /// preset.
            /// </summary>
            public SessionEntry(SessionListModel<TSensorModel> parent, SessionModelBase sessionModel)
            {
                this.sessionModel = sessionModel;

                lookup = sessionModel.CreateLookup();

                Actions = new IListEntryActionModel<ISessionListView<TSensorModel>>[]
                          {
                              new EditSessionAction(parent, sessionModel),
                              new DeleteSessionAction(sessionModel),
                              new ExportSessionAction(sessionModel),
                              new SaveAsPresetAction(sessionModel),
                          }.AsReadOnly();
            }

            #endregion

            #region Fields

            private readonly SessionModelBase sessionModel;
            private readonly SessionManager.SessionLookupBase lookup;

            #endregion

            #region Properties

            public string Name => lookup.Description;

            public SessionManager.SessionLookupBase Lookup => lookup;

            public IReadOnlyList<IListEntryActionModel<ISessionListView<TSensorModel>>> Actions { get; }

            /// <summary>
            /// Entries are never disabled.
            /// </summary>
            public bool IsEnabled => true;

            #endregion

            #region Methods

            /// <summary>
            /// There is no default action. A completed task is returned so callers that await it
            /// continue at once.
            /// </summary>
            public Task DefaultAction(ISessionListView<TSensorModel> view)
            {
                return Task.FromResult(0);
            }

            #endregion

            #region Events

            /// <summary>
            /// Both accessors are empty, so handlers are dropped and never called. None of this
            /// entry's properties change after construction.
            /// </summary>
            public event PropertyChangedEventHandler PropertyChanged
            {
                add { }
                remove { }
            }

            #endregion

            #region Nested Types

            #region Nested type: DeleteSessionAction

            /// <summary>
            /// This is the only action here marked destructive.
            /// </summary>
            private sealed class DeleteSessionAction : IListEntryActionModel<ISessionListView<TSensorModel>>
            {
                private readonly SessionModelBase sessionModel;

                public DeleteSessionAction(SessionModelBase sessionModel)
                {
                    this.sessionModel = sessionModel;
                }

                public string Name => BrilaNo.UIModel.Properties.Resources.DeleteSession;

                public bool IsDestructive => true;

                /// <summary>
                /// A session in use is not deleted. The view shows an error and the method returns
                /// without calling DeleteSession.
                /// </summary>
                public async Task Run(ISessionListView<TSensorModel> view)
                {
                    if (sessionModel.SessionInUse())
                    {
                        await view.ShowErrorMessage(BrilaNo.UIModel.Properties.Resources.SessionInUseDelete);
                        return;
                    }

                    await sessionModel.DeleteSession();
                }
            }

            #endregion

            #region Nested type: EditSessionAction

            private sealed partial class EditSessionAction : IListEntryActionModel<ISessionListView<TSensorModel>>
            {
                private readonly SessionListModel<TSensorModel> parent;
                private readonly SessionModelBase sessionModel;

                public EditSessionAction(SessionListModel<TSensorModel> parent, SessionModelBase sessionModel)
                {
                    this.parent = parent;
                    this.sessionModel = sessionModel;
                }

                public string Name => global::BrilaNo.CommonResources.Properties.Resources.EditSession;

                public bool IsDestructive => false;
            }

            #endregion

            #region Nested type: ExportSessionAction

            private sealed class ExportSessionAction : IListEntryActionModel<ISessionListView<TSensorModel>>
            {
                private readonly SessionModelBase sessionModel;

                public ExportSessionAction(SessionModelBase sessionModel)
                {
                    this.sessionModel = sessionModel;
                }

                public string Name => BrilaNo.CommonResources.Properties.Resources.ExportSession;

                public bool IsDestructive => false;

                /// <summary>
                /// Exporting is handed entirely to the view, together with the session model.
                /// </summary>
                public Task Run(ISessionListView<TSensorModel> view) => view.ExportSession(sessionModel);
            }

            #endregion

            #region Nested type: SaveAsPresetAction

            private sealed class SaveAsPresetAction : IListEntryActionModel<ISessionListView<TSensorModel>>
            {
                private readonly SessionModelBase sessionModel;

                public SaveAsPresetAction(SessionModelBase sessionModel)
                {
                    this.sessionModel = sessionModel;
                }

                public string Name => BrilaNo.UIModel.Properties.Resources.SaveAsPreset;

                public bool IsDestructive => false;

                /// <summary>
                /// The save goes ahead only when the dialog returns exactly true, so null and false
                /// both cancel. IsValid is checked again after the dialog closes. The session
                /// contents come from GetSession at save time. A default preset is stored per model
                /// family and needs no name.
                /// </summary>
                public async Task Run(ISessionListView<TSensorModel> view)
                {
                    var presetHandlerModel = new SavePresetHandlerModel();

                    bool? result = await view.ShowSavePresetHandler(presetHandlerModel);

                    if (result != true || !presetHandlerModel.IsValid)
                        return;

                    if (presetHandlerModel.IsDefaultPreset)
                        await sessionModel.Manager.UpdateDefaultPresetSession(sessionModel.CreateLookup().ModelFamily, sessionModel.GetSession());
                    else
                        await sessionModel.Manager.UpdatePresetSession(sessionModel.CreateLookup().ModelFamily, presetHandlerModel.PresetName, sessionModel.GetSession());
                }

                /// <summary>
                /// Dialog state for saving a preset. It starts as a default preset, so the
                /// constructor's UpdateIsValid sets IsValid to true before anyone can subscribe.
                /// Example: clearing IsDefaultPreset with no name makes it invalid, entering "  "
                /// keeps it invalid, and entering "Lab" makes it valid.
                /// </summary>
                private sealed class SavePresetHandlerModel : ISavePresetHandlerModel, INotifyPropertyChanged
                {
                    #region Constructors

                    public SavePresetHandlerModel()
                    {
                        UpdateIsValid();
                    }

                    #endregion

                    #region Properties

                    public string Title => BrilaNo.UIModel.Properties.Resources.SaveAsPreset;

                    public bool IsDefaultPreset
                    {
                        get { return isDefaultPreset; }
                        set
                        {
                            if (isDefaultPreset != value)
                            {
                                isDefaultPreset = value;
                                // PresetNameEnabled is derived from IsDefaultPreset and has no
                                // setter, so its change is raised here as well.
                                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof (IsDefaultPreset)));
                                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof (PresetNameEnabled)));
                                UpdateIsValid();
                            }
                        }
                    }

                    public bool IsValid
                    {
                        get { return isValid; }
                        private set
                        {
                            if (isValid != value)
                            {
                                isValid = value;
                                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof (IsValid)));
                            }
                        }
                    }

                    public bool PresetNameEnabled => !IsDefaultPreset;

                    public string PresetName
                    {
                        get { return presetName; }
                        set
                        {
                            // The equality check avoids raising events and revalidating when the
                            // same text is assigned again.
                            if (presetName != value)
                            {
                                presetName = value;
                                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof (PresetName)));
                                UpdateIsValid();
                            }
                        }
                    }

                    #endregion

                    #region Methods

                    /// <summary>
                    /// The rule: valid when saving the default preset, or when a named preset has a
                    /// name that is not null, empty or whitespace.
                    /// </summary>
                    private void UpdateIsValid() => IsValid = IsDefaultPreset || !string.IsNullOrWhiteSpace(PresetName);

                    #endregion

                    #region Events

                    public event PropertyChangedEventHandler PropertyChanged;

                    #endregion

                    #region Fields

                    /// <summary>
                    /// Starting as true means the dialog opens on the default preset with the name
                    /// field disabled.
                    /// </summary>
                    private bool isDefaultPreset = true;
                    private bool isValid;
                    private string presetName;

                    #endregion
                }
            }

            #endregion

            #endregion
        }

        #endregion

        #region Nested type: ImportSessionsActionClass

        /// <summary>
        /// The action passes the list model to the view, which can then call ImportSession on it
        /// with a stream.
        /// </summary>
        private sealed class ImportSessionsActionClass : IUIAction<ISessionListView<TSensorModel>>
        {
            #region Constructors

            public ImportSessionsActionClass(SessionListModel<TSensorModel> parent)
            {
                this.parent = parent;
            }

            #endregion

            #region Fields

            private readonly SessionListModel<TSensorModel> parent;

            #endregion

            #region Properties

            public string Name => BrilaNo.CommonResources.Properties.Resources.ImportSessions;
            /// <summary>
            /// The short name uses the same resource string as the full name.
            /// </summary>
            public string ShortName => BrilaNo.CommonResources.Properties.Resources.ImportSessions;

            #endregion

            #region Methods

            public Task Run(ISessionListView<TSensorModel> view) => view.ImportSessions(parent);

            #endregion
        }

        #endregion

        #endregion
    }

    /// <summary>
    /// Carries the removed session model. RemoveSession builds a lookup from it to find the
    /// matching entries.
    /// </summary>
    public class SessionRemovedEventArgs : EventArgs
    {
        #region Constructors

        public SessionRemovedEventArgs(SessionModelBase sessionModel)
        {
            SessionModel = sessionModel;
        }

        #endregion

        #region Properties

        public SessionModelBase SessionModel { get; }

        #endregion
    }
}
