/*
 * Event data that carries the session model that was just added.
 */
using System;

namespace BrilaNo.UIModel
{
    public class SessionAddedEventArgs : EventArgs
    {
        public SessionAddedEventArgs(SessionModelBase sessionModel)
        {
            SessionModel = sessionModel;
        }

        public SessionModelBase SessionModel { get; }
    }
}
