using System;

namespace BrilaNo.UIModel
{
    /// <summary>
    /// Names one stored session. The platform storage chooses the text (a file name on the
    /// desktop and on Android); two IDs are equal when their texts are.
    /// </summary>
    public struct SessionID : IEquatable<SessionID>
    {
        public SessionID(string id)
        {
            ID = id;
        }

        public string ID { get; }

        public bool Equals(SessionID other) => ID == other.ID;

        public override bool Equals(object obj) => obj is SessionID other && Equals(other);

        public override int GetHashCode() => ID == null ? 0 : ID.GetHashCode();

        public static bool operator ==(SessionID a, SessionID b) => a.Equals(b);

        public static bool operator !=(SessionID a, SessionID b) => !a.Equals(b);

        public override string ToString() => ID;
    }
}
