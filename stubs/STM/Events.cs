// Stand-in for the classroom state manager's events (STM.Events, STM.Enums), raised in process
// and synchronously on each connection. See README.md.
using System;
using System.Collections.Generic;
using STM.Enums;
using STM.Objects;

namespace STM.Enums
{
    public enum StateOperation
    {
        Add,
        Remove
    }

    public enum UtilPropertySetType
    {
        SetPropertyOfAudio
    }
}

namespace STM.Events
{
    public delegate void STMUserPropertyChanged(IClassRoom classroom, IUser user, string name, IStateList states, StateOperation operation);
    public delegate void STMClassRoomChanged(IClassRoom a_pClassRoom, StateOperation a_StateOperation);
    public delegate void STMClassRoomUserChanged(IClassRoom a_pClassRoom, IUser a_pUser, StateOperation a_StateOperation);
    public delegate void STMClassRoomSessionChanged(IClassRoom a_pClassRoom, ISession a_pSession, StateOperation a_StateOperation);
    public delegate void STMSessionUserChanged(IClassRoom a_pClassRoom, ISession a_pSession, IUser a_pUser, StateOperation a_StateOperation);

    /// <summary>
    /// The events of one connection.
    /// </summary>
    public class EventsInterface
    {
        // Hooked property keys with their handlers, in the order they were hooked
        private readonly List<KeyValuePair<string, STMUserPropertyChanged>> hooks = new List<KeyValuePair<string, STMUserPropertyChanged>>();

        public event STMClassRoomChanged eventClassRoomChanged;
        public event STMClassRoomUserChanged eventClassRoomUserChanged;
        public event STMClassRoomSessionChanged eventClassRoomSessionChanged;

        // The stand-in keeps no users in sessions, so this is never raised.
#pragma warning disable 67
        public event STMSessionUserChanged eventSessionUserChanged;
#pragma warning restore 67

        /// <summary>
        /// A key ending in "/*" matches every property under that prefix.
        /// </summary>
        public void HookProperty(string key, STMUserPropertyChanged handler)
        {
            hooks.Add(new KeyValuePair<string, STMUserPropertyChanged>(key, handler));
        }

        /// <summary>
        /// Removes one hook of the key whose handler equals the given one: a new delegate for the
        /// same method and object matches.
        /// </summary>
        public void UnhookProperty(string key, Delegate handler)
        {
            int i = hooks.FindIndex(h => h.Key == key && h.Value.Equals(handler));
            if (i >= 0)
                hooks.RemoveAt(i);
        }

        internal void RaiseProperty(IClassRoom classroom, IUser user, string name, object value, StateOperation operation)
        {
            // A handler may hook, unhook or set states, so the hooks are read from a copy.
            foreach (KeyValuePair<string, STMUserPropertyChanged> h in hooks.ToArray())
            {
                if (h.Key == name || (h.Key.EndsWith("/*") && name.StartsWith(h.Key.Substring(0, h.Key.Length - 1))))
                    h.Value(classroom, user, name, new StateList(value), operation);
            }
        }

        internal void RaiseClassRoom(IClassRoom classroom, StateOperation operation)
        {
            if (eventClassRoomChanged != null)
                eventClassRoomChanged(classroom, operation);
        }

        internal void RaiseClassRoomUser(IClassRoom classroom, IUser user, StateOperation operation)
        {
            if (eventClassRoomUserChanged != null)
                eventClassRoomUserChanged(classroom, user, operation);
        }

        internal void RaiseClassRoomSession(IClassRoom classroom, ISession session, StateOperation operation)
        {
            if (eventClassRoomSessionChanged != null)
                eventClassRoomSessionChanged(classroom, session, operation);
        }
    }
}
