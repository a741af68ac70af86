using Android.Content.PM;
using System.Linq;

namespace BrilaNo.AndroidApp
{
    /// <summary>
    /// The answer to a runtime permission request, as the activity received it.
    /// </summary>
    public class PermissionResultData
    {
        public PermissionResultData(int requestCode, string[] permissions, Permission[] grantResults)
        {
            this.RequestCode = requestCode;
            this.Permissions = permissions;
            this.GrantResults = grantResults;
        }

        public int RequestCode { get; }

        public string[] Permissions { get; }

        public Permission[] GrantResults { get; }

        /// <summary>
        /// False when the request was cancelled, which gives no results.
        /// </summary>
        public bool AllGranted => this.GrantResults.Length > 0 && this.GrantResults.All(result => result == Permission.Granted);
    }
}
