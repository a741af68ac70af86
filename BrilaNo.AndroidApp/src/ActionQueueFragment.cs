/*
 * Lets the fragments that act as the model's views show dialogs, start activities and ask for
 * permissions in any lifecycle state. Each request goes through QueueAction. QueueAction runs it
 * at once while the fragment is started; otherwise it stores the request until OnStart replays the
 * stored requests in order. The dialog helpers return a task that completes when the user answers,
 * so model code can await a dialog across a stop and a restart. Permission answers come back
 * through the host SensorServiceConnectableActivity's PermissionResultTask. The file chooser's
 * answer comes back through OnActivityResult and activityResultTask.
 */
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using BrilaNo.AndroidApp.Dialogs;
using BrilaNo.UIModel;
using Calrira.Sessions;
using Calrira.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using X = BrilaNo.CommonResources.Properties;

namespace BrilaNo.AndroidApp
{
    /// <summary>
    /// Base of the fragments that act as the model's views. Dialogs can only be shown while the
    /// fragment is started, so what the model asks for while it is stopped is queued and shown
    /// when it starts again.
    /// </summary>
    public abstract class ActionQueueFragment : Fragment, ISensorView, IDeviceListView<IAndroidSensorModel>, ISessionListView<IAndroidSensorModel>
    {
        /// <summary>
        /// Request codes tell replies apart. OnActivityResult checks only ImportSessionsRequest;
        /// the other two go to RequestPermissions.
        /// </summary>
        private const int BluetoothPermissionRequest = 1;
        private const int FileSystemPermissionRequest = 2;
        private const int ImportSessionsRequest = 3;

        /// <summary>
        /// Actions waiting for OnStart. They run first in, first out, so a dialog's dismiss always
        /// runs after its show.
        /// </summary>
        private readonly Queue<Action> pendingActions = new Queue<Action>();
        private bool isStarted;
        /// <summary>
        /// Completion source for the current file-chooser request. Each ImportSessions call
        /// replaces it, so only the latest call receives the chooser's result.
        /// </summary>
        private TaskCompletionSource<Intent> activityResultTask;

        public override void OnStart()
        {
            base.OnStart();
            this.isStarted = true;
            // isStarted is checked again on each pass. If the fragment stops while an action runs,
            // the remaining actions stay queued for the next start.
            while (this.isStarted && this.pendingActions.Count > 0)
            {
                this.pendingActions.Dequeue()();
            }
        }

        public override void OnStop()
        {
            base.OnStop();
            this.isStarted = false;
        }

        public override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            if (requestCode == ImportSessionsRequest)
            {
                // A cancelled chooser yields null, which ImportSessions treats as nothing picked.
                this.activityResultTask?.TrySetResult(resultCode == Result.Ok ? data : null);
            }
        }

        protected void QueueAction(Action action)
        {
            if (this.isStarted)
            {
                action();
            }
            else
            {
                this.pendingActions.Enqueue(action);
            }
        }

        private Task<T> QueueDialog<T>(Func<FragmentManager, Task<T>> showDialog)
        {
            // This outer source is set only when the queued action actually shows the dialog.
            // After Unwrap, the returned task waits first for the fragment to start and then for
            // the dialog's own answer.
            var shown = new TaskCompletionSource<Task<T>>();
            this.QueueAction(() => shown.SetResult(showDialog(this.FragmentManager)));
            return shown.Task.Unwrap();
        }

        private Task QueueDialog(Func<FragmentManager, Task> showDialog)
        {
            // Gives the non-generic task a dummy result of 0, so both overloads share one queueing
            // path.
            return this.QueueDialog(async fm =>
            {
                await showDialog(fm);
                return 0;
            });
        }

        #region Permissions

        /// <summary>
        /// Asks for a permission at run time (API 23 on); true when it is granted.
        /// </summary>
        private async Task<bool> RequestPermission(string permission, int requestCode)
        {
            // Before API 23, permissions are granted at install, so no runtime request is made.
            if ((int)Build.VERSION.SdkInt < 23 || this.Activity.CheckSelfPermission(permission) == Permission.Granted)
            {
                return true;
            }
            // The host activity must be a SensorServiceConnectableActivity, or the cast throws.
            // The result source is stored before the request so the activity's permission callback
            // can complete it. A later request replaces the stored source.
            var activity = (SensorServiceConnectableActivity)this.Activity;
            var result = new TaskCompletionSource<PermissionResultData>();
            activity.PermissionResultTask = result;
            activity.RequestPermissions(new[] { permission }, requestCode);
            // True only when the activity reports every requested permission granted. Here only
            // one is requested.
            return (await result.Task).AllGranted;
        }

        /// <summary>
        /// A Bluetooth LE scan needs the location permission; without it the user is told why.
        /// </summary>
        public async Task RequestBluetoothPermission()
        {
            // A refusal only shows the explanation. The returned task still completes normally, so
            // callers cannot tell from it whether permission was given.
            if (!await this.RequestPermission(Manifest.Permission.AccessCoarseLocation, BluetoothPermissionRequest))
            {
                await this.ShowModalMessage(X.Resources.LocationBluetoothTitle, X.Resources.LocationBluetoothMessage);
            }
        }

        public Task<bool> RequestFileSystemPermission()
        {
            return this.RequestPermission(Manifest.Permission.WriteExternalStorage, FileSystemPermissionRequest);
        }

        #endregion

        #region IView

        public Task ShowErrorMessage(string message)
        {
            return this.QueueDialog(fm => CommonDialogHelper.ShowMessageDialog(fm, X.Resources.Error, message));
        }

        public async Task ShowTaskMessage(Func<Task> task, string message)
        {
            await this.ShowTaskMessage(async () =>
            {
                await task();
                return 0;
            }, message);
        }

        public async Task<T> ShowTaskMessage<T>(Func<Task<T>> task, string message)
        {
            // The task starts at once, while the progress dialog is only queued. Work can
            // therefore begin before the dialog appears, for example while the fragment is
            // stopped.
            var dialog = new ProgressDialogFragment(message);
            this.QueueAction(() => dialog.Show(this.FragmentManager, "progress_dialog"));
            try
            {
                return await task();
            }
            finally
            {
                // Dismiss is queued in finally, so the dialog goes away even when the task throws.
                // Because the queue is FIFO, the dismiss never runs before the show.
                this.QueueAction(() => dialog.Dismiss());
            }
        }

        public Task<Option<TChoice>> ShowChoiceDialog<TChoice>(string title, IReadOnlyList<TChoice> choices, INameSelector<TChoice> nameSelector)
        {
            return this.QueueDialog(fm => CommonDialogHelper.ShowChoiceDialog(fm, title, choices, nameSelector.GetName));
        }

        #endregion

        #region ISensorView

        public Task<Option<TChoice>> ShowChoiceSelectionDialog<TChoice>(string title, IReadOnlyList<TChoice> choices, int defaultIndex, INameSelector<TChoice> nameSelector)
        {
            return this.QueueDialog(fm => CommonDialogHelper.ShowChoiceSelectionDialog(fm, title, choices, defaultIndex, nameSelector.GetName));
        }

        public Task<Option<IReadOnlyList<TChoice>>> ShowMultipleChoiceSelector<TChoice>(string title, IReadOnlyList<Tuple<TChoice, bool>> choices, INameSelector<TChoice> nameSelector)
        {
            return this.QueueDialog(fm => CommonDialogHelper.ShowMultipleChoiceSelectionDialog(fm, title, choices, nameSelector));
        }

        public Task<bool> ShowNumericValueEditor(INumericValueEditorModel model)
        {
            return this.QueueDialog(fm => CommonDialogHelper.ShowNumericValueEditor(fm, model));
        }

        public Task<bool> ShowStringValueEditor(IStringValueEditorModel model)
        {
            return this.QueueDialog(fm => CommonDialogHelper.ShowStringValueEditor(fm, model));
        }

        public Task<UnitSelectionResult> ShowUnitSelectionEditor(IUnitSelectionEditorModel model)
        {
            return this.QueueDialog(fm => CommonDialogHelper.ShowUnitSelectionEditor(fm, model));
        }

        public Task<bool> ShowScaleEditor(IScaleEditorModel model)
        {
            return this.QueueDialog(fm => CommonDialogHelper.ShowScaleEditor(fm, model));
        }

        public Task<bool> ShowGraphCreatorDialog(IGraphCreatorModel model)
        {
            return this.QueueDialog(fm => CommonDialogHelper.ShowGraphCreatorDialog(fm, model));
        }

        /// <summary>
        /// The logging options dialog has its own OK and Cancel buttons.
        /// </summary>
        public Task<bool> ShowModalDialog(ILoggingOptionsEditorModel model, string okText, string cancelText)
        {
            return this.QueueDialog(fm => CommonDialogHelper.ShowLoggingOptionsEditorDialog(fm, model));
        }

        public Task ShowModalMessage(string title, string message)
        {
            return this.QueueDialog(fm => CommonDialogHelper.ShowMessageDialog(fm, title, message));
        }

        public Task<bool> ShowConfirmationDialog(string title, string message)
        {
            return this.QueueDialog(fm => CommonDialogHelper.ShowConfirmationDialog(fm, title, message));
        }

        public void ShareText(string title, string text)
        {
            // The intent is built immediately; only starting the chooser waits for the fragment to
            // be started.
            var intent = new Intent(Intent.ActionSend);
            intent.SetType("text/plain");
            intent.PutExtra(Intent.ExtraSubject, title);
            intent.PutExtra(Intent.ExtraText, text);
            this.QueueAction(() => this.StartActivity(Intent.CreateChooser(intent, title)));
        }

        #endregion

        #region IDeviceListView and ISessionListView

        public Task<bool> EditProperties(IPropertyEditorModel model)
        {
            return this.QueueDialog(fm => CommonDialogHelper.ShowPropertyEditDialog(fm, model));
        }

        /// <summary>
        /// The sensor screen receives the model through the sensor service's object store.
        /// </summary>
        public void OpenSensorView(IAndroidSensorModel sensor)
        {
            this.QueueAction(() =>
            {
                // The activity and its binder are read when the queued action runs, not when
                // OpenSensorView is called.
                var binder = ((SensorServiceConnectableActivity)this.Activity).ServiceConnection.Binder;
                var intent = new Intent(this.Activity, typeof(SensorActivity));
                intent.PutObjectExtra(SensorActivity.SensorModelExtra, binder, null, sensor);
                this.StartActivity(intent);
            });
        }

        /// <summary>
        /// Writes the session under the name the user confirms into the shared Sessions folder.
        /// </summary>
        public async Task ExportSession(ISessionModel session)
        {
            // For a specific sensor with model "M1" and serial "42", SpecificSensorName proposes
            // "M1-42".
            var fileName = session.CreateFileName(new SessionFileNameCreator());
            var name = await this.QueueDialog(fm => CommonDialogHelper.ShowExportSessionDialog(fm, fileName));
            // A null name means the user cancelled. A refused storage permission also ends the
            // export without a message.
            if (name == null || !await this.RequestFileSystemPermission())
            {
                return;
            }
            // A name of "M1-42" gives ExternalSessionsDir/M1-42.session.
            var path = Path.Combine(FileHelper.ExternalSessionsDir, name + FileHelper.SessionExtension);
            // An existing file is replaced only after confirmation; FileMode.Create then truncates
            // it.
            if (File.Exists(path) && !await this.ShowConfirmationDialog(X.Resources.FileAlreadyExists, X.Resources.OverwriteFilePrompt))
            {
                return;
            }
            try
            {
                // Creating a folder that already exists is not an error, so this runs on every
                // export.
                Directory.CreateDirectory(FileHelper.ExternalSessionsDir);
                using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    await session.WriteToStream(stream);
                }
            }
            catch (IOException)
            {
                // Only IOException is turned into a message; any other exception reaches the
                // caller.
                await this.ShowErrorMessage(X.Resources.ErrorSavingSession);
            }
        }

        /// <summary>
        /// The user picks a session file with the system's file chooser.
        /// </summary>
        public async Task ImportSessions(ISessionListModel<IAndroidSensorModel> sessionList)
        {
            var intent = new Intent(Intent.ActionGetContent);
            intent.SetType("*/*");
            intent.AddCategory(Intent.CategoryOpenable);
            // The source is created before the chooser is queued, so OnActivityResult finds it
            // whenever the result arrives.
            this.activityResultTask = new TaskCompletionSource<Intent>();
            this.QueueAction(() => this.StartActivityForResult(Intent.CreateChooser(intent, X.Resources.ImportSessions), ImportSessionsRequest));
            var result = await this.activityResultTask.Task;
            // Result is null when the chooser was cancelled. Data is null when the returned intent
            // carries no URI.
            if (result?.Data == null)
            {
                return;
            }
            try
            {
                using (var stream = this.Activity.ContentResolver.OpenInputStream(result.Data))
                {
                    await sessionList.ImportSession(stream);
                }
            }
            catch (SessionInUseException)
            {
                // This catch comes before the general one, since C# rejects a specific catch
                // placed after a broader one.
                await this.ShowErrorMessage(X.Resources.SessionInUseImport);
            }
            catch (Exception)
            {
                await this.ShowErrorMessage(X.Resources.ErrorImportingSession);
            }
        }

        public Task<bool> ShowSavePresetHandler(ISavePresetHandlerModel model)
        {
            return this.QueueDialog(fm => CommonDialogHelper.ShowSavePresetDialog(fm, model));
        }

        #endregion

        /// <summary>
        /// Names exported session files after the sensor, or after the preset.
        /// </summary>
        private sealed class SessionFileNameCreator : ISessionFileNameCreator
        {
            /// <summary>
            /// modelFamily is ignored here, while PresetName uses it: family "F" with preset "Home"
            /// gives "F-Home".
            /// </summary>
            public string SpecificSensorName(string modelFamily, string model, string serial) => model + "-" + serial;

            public string PresetName(string modelFamily, string name) => modelFamily + "-" + name;

            public string DefaultPresetName(string modelFamily) => modelFamily + "-" + X.Resources.DefaultPreset;
        }
    }
}
