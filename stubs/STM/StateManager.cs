// Stand-in for the classroom state manager: one user's connection to the classroom server, with
// its state, audio and player operations. See README.md.
using System;
using STM.Enums;
using STM.Objects;

namespace STM
{
    public interface IStateManager
    {
        void WhoAmI(ref IUser user);
        ClassRoomList ClassRoomListInterface { get; }
        STM.Events.EventsInterface Events { get; }
        CommonOperations CommonOperationsInterface { get; }
        AudioOperations AudioOperationsInterface { get; }
        PlayerOperations PlayerOperationsInterface { get; }
    }

    internal class StateManager : IStateManager
    {
        private readonly Server server;

        public StateManager(Server server, IUser user)
        {
            this.server = server;
            User = user;
            Events = new STM.Events.EventsInterface();
            CommonOperationsInterface = new CommonOperations(server);
            AudioOperationsInterface = new AudioOperations(server, user);
            PlayerOperationsInterface = new PlayerOperations(user);
        }

        public IUser User { get; private set; }

        public void WhoAmI(ref IUser user)
        {
            user = User;
        }

        public ClassRoomList ClassRoomListInterface { get { return server.ClassRooms; } }
        public STM.Events.EventsInterface Events { get; private set; }
        public CommonOperations CommonOperationsInterface { get; private set; }
        public AudioOperations AudioOperationsInterface { get; private set; }
        public PlayerOperations PlayerOperationsInterface { get; private set; }
    }

    /// <summary>
    /// States of any user: a teacher's console sets the students' states this way too.
    /// </summary>
    public class CommonOperations
    {
        private readonly Server server;

        internal CommonOperations(Server server)
        {
            this.server = server;
        }

        /// <summary>
        /// Stores each property on the user, then raises an Add with its value.
        /// </summary>
        public void SetState(IClassRoom classroom, IUser user, PropertyBag bag)
        {
            StateList states = ((User)user).States;
            foreach (string name in bag.Keys)
                states[name] = bag[name];
            foreach (string name in bag.Keys)
                server.RaiseProperty(classroom, user, name, bag[name], StateOperation.Add, bag.VisibleToAll);
        }

        /// <summary>
        /// Removes each named property the user holds, then raises a Remove with the value it
        /// held. The values in the bag are not read.
        /// </summary>
        public void RemoveState(IClassRoom classroom, IUser user, PropertyBag bag)
        {
            StateList states = ((User)user).States;
            foreach (string name in bag.Keys)
            {
                object old;
                if (!states.TryGetValue(name, out old))
                    continue;
                states.Remove(name);
                server.RaiseProperty(classroom, user, name, old, StateOperation.Remove, bag.VisibleToAll);
            }
        }
    }

    /// <summary>
    /// The recording player of one connection. It keeps the last event it was sent.
    /// </summary>
    public class PlayerOperations
    {
        private readonly IUser user;

        internal PlayerOperations(IUser user)
        {
            this.user = user;
            State = NCommon.TEventCall.StartIdle;
        }

        public NCommon.TEventCall State { get; private set; }

        public void EventCall(NCommon.TEventCall call, ref NCommon.TError err, int param)
        {
            State = call;
            err = NCommon.TError.Success;
            Console.WriteLine("player {0}: {1}", user, call);
        }
    }
}
