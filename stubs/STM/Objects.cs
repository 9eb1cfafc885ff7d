// Stand-in for the classroom state manager's objects (STM.Objects): users, sessions, classrooms
// and their states, kept in memory. See README.md.
using System.Collections.Generic;

namespace STM.Objects
{
    /// <summary>
    /// Anything audio can be routed to or from: a user or a session.
    /// </summary>
    public interface IItem
    {
    }

    public interface IUser : IItem
    {
        IStateList StateListInterface { get; }
    }

    public interface ISession : IItem
    {
        string SessionId { get; }
    }

    public interface IClassRoom
    {
        string Name { get; }
        UserList UserListInterface { get; }
        SessionList SessionListInterface { get; }
    }

    /// <summary>
    /// A user's states by name. In a property change, Value is the value the change is about.
    /// </summary>
    public interface IStateList
    {
        object Value { get; }
        object GetProperty(string name);
    }

    internal class StateList : Dictionary<string, object>, IStateList
    {
        public StateList()
        {
        }

        public StateList(object value)
        {
            Value = value;
        }

        public object Value { get; private set; }

        public object GetProperty(string name)
        {
            object value;
            TryGetValue(name, out value);
            return value;
        }
    }

    /// <summary>
    /// One object for each user, whichever classroom holds it, so Equals matches the user.
    /// </summary>
    public class User : IUser
    {
        private readonly string id;
        private readonly StateList states = new StateList();

        public User(string id)
        {
            this.id = id;
        }

        public IStateList StateListInterface { get { return states; } }

        internal StateList States { get { return states; } }

        public override string ToString()
        {
            return id;
        }
    }

    internal class Session : ISession
    {
        public Session(string id)
        {
            SessionId = id;
        }

        public string SessionId { get; private set; }

        public override string ToString()
        {
            return SessionId;
        }
    }

    internal class ClassRoom : IClassRoom
    {
        public ClassRoom(string name)
        {
            Name = name;
            UserListInterface = new UserList();
            SessionListInterface = new SessionList();
        }

        public string Name { get; private set; }
        public UserList UserListInterface { get; private set; }
        public SessionList SessionListInterface { get; private set; }
    }

    public class ClassRoomList : List<IClassRoom>
    {
        public IClassRoom GetClassRoomInterface(int index)
        {
            return this[index];
        }

        public IClassRoom GetClassRoomInterface(string name)
        {
            return Find(c => c.Name == name);
        }
    }

    public class UserList : List<IUser>
    {
        /// <summary>
        /// The classroom's object for the user, or null when the classroom does not hold it.
        /// </summary>
        public IUser GetUserInterface(IUser user)
        {
            return Find(u => u.Equals(user));
        }
    }

    public class SessionList : List<ISession>
    {
        public ISession GetSessionInterface(int index)
        {
            return this[index];
        }
    }

    /// <summary>
    /// Named values for a state change or an audio operation. VisibleToAll false keeps a state
    /// change to the user's own connection.
    /// </summary>
    public class PropertyBag : Dictionary<string, object>
    {
        public bool VisibleToAll { get; set; }

        public void SetProperty(string name, object value)
        {
            this[name] = value;
        }
    }
}
