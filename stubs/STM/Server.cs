// Stand-in for the classroom server: it holds the classrooms, their users and sessions, the
// users' states and the audio routes, and serves one connection for each user. It runs in
// process and synchronously. See README.md.
using System.Collections.Generic;
using STM.Enums;
using STM.Objects;

namespace STM
{
    public class Server
    {
        private readonly ClassRoomList classrooms = new ClassRoomList();
        private readonly List<StateManager> connections = new List<StateManager>();
        private readonly List<AudioRoute> routes = new List<AudioRoute>();

        internal ClassRoomList ClassRooms { get { return classrooms; } }

        internal List<AudioRoute> Routes { get { return routes; } }

        /// <summary>
        /// The connection of one user, as that user's client gets it.
        /// </summary>
        public IStateManager Connect(IUser user)
        {
            StateManager stm = new StateManager(this, user);
            connections.Add(stm);
            return stm;
        }

        public IClassRoom AddClassRoom(string name)
        {
            ClassRoom classroom = new ClassRoom(name);
            classrooms.Add(classroom);
            foreach (StateManager stm in connections.ToArray())
                stm.Events.RaiseClassRoom(classroom, StateOperation.Add);
            return classroom;
        }

        public ISession AddSession(IClassRoom classroom, string sessionid)
        {
            Session session = new Session(sessionid);
            classroom.SessionListInterface.Add(session);
            RaiseClassRoomSession(classroom, session, StateOperation.Add);
            return session;
        }

        /// <summary>
        /// Takes the session out of the classroom and ends all audio to it.
        /// </summary>
        public void RemoveSession(IClassRoom classroom, ISession session)
        {
            classroom.SessionListInterface.Remove(session);
            routes.RemoveAll(r => Equals(r.Target, session));
            RaiseClassRoomSession(classroom, session, StateOperation.Remove);
        }

        private void RaiseClassRoomSession(IClassRoom classroom, ISession session, StateOperation operation)
        {
            foreach (StateManager stm in connections.ToArray())
                stm.Events.RaiseClassRoomSession(classroom, session, operation);
        }

        public void AddUser(IClassRoom classroom, IUser user)
        {
            classroom.UserListInterface.Add(user);
            RaiseClassRoomUser(classroom, user, StateOperation.Add);
        }

        public void RemoveUser(IClassRoom classroom, IUser user)
        {
            classroom.UserListInterface.Remove(user);
            RaiseClassRoomUser(classroom, user, StateOperation.Remove);
        }

        private void RaiseClassRoomUser(IClassRoom classroom, IUser user, StateOperation operation)
        {
            foreach (StateManager stm in connections.ToArray())
                stm.Events.RaiseClassRoomUser(classroom, user, operation);
        }

        /// <summary>
        /// Raises a change of the user's state on every connection, or only on the user's own
        /// connection when the state is not visible to all.
        /// </summary>
        internal void RaiseProperty(IClassRoom classroom, IUser user, string name, object value, StateOperation operation, bool visibletoall)
        {
            foreach (StateManager stm in connections.ToArray())
            {
                if (visibletoall || stm.User.Equals(user))
                    stm.Events.RaiseProperty(classroom, user, name, value, operation);
            }
        }

        /// <summary>
        /// The audio route standing from src to dst, or null.
        /// </summary>
        public AudioRoute FindRoute(IItem src, IItem dst)
        {
            return routes.Find(r => Equals(r.Source, src) && Equals(r.Target, dst));
        }
    }
}
