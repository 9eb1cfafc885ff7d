using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using InterpretingControl;
using STM;
using STM.Objects;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace InterpretingControl.Tests
{
    /// <summary>
    /// A classroom on the stand-in server, behind a "Corridor" that holds everyone, with the
    /// delegate session (the floor) and a teacher's console that sets everyone's states. Panels
    /// are joined as a host joins them, and pressed through their buttons' mouse events.
    /// </summary>
    class Classroom
    {
        public readonly Server Server = new Server();
        public readonly IClassRoom Corridor;
        public readonly IClassRoom Room;
        public readonly ISession Floor;
        private readonly IStateManager console;
        private readonly Dictionary<IUser, IStateManager> connections = new Dictionary<IUser, IStateManager>();

        public Classroom()
        {
            Corridor = Server.AddClassRoom("Corridor");
            Room = Server.AddClassRoom("Room");
            Floor = Server.AddSession(Room, Strings.STSSessionName);
            console = Server.Connect(new User("teacher"));
        }

        public User Join(string id)
        {
            User user = new User(id);
            Server.AddUser(Corridor, user);
            Server.AddUser(Room, user);
            return user;
        }

        public STSView Panel(IUser user)
        {
            STSView view = new STSView();
            IntPtr handle = view.Handle;
            connections[user] = Server.Connect(user);
            view.SetSTMInterface(connections[user]);
            return view;
        }

        public NCommon.TEventCall Player(IUser user)
        {
            return connections[user].PlayerOperationsInterface.State;
        }

        public void Set(IUser user, string key, object value)
        {
            PropertyBag bag = new PropertyBag();
            bag.Add(key, value);
            bag.VisibleToAll = true;
            console.CommonOperationsInterface.SetState(Room, user, bag);
        }

        public void Remove(IUser user, string key)
        {
            PropertyBag bag = new PropertyBag();
            bag.Add(key, null);
            bag.VisibleToAll = true;
            console.CommonOperationsInterface.RemoveState(Room, user, bag);
        }

        /// <summary>
        /// A new delegate with a panel, joined before the delegate's states arrive.
        /// </summary>
        public (User, STSView) Delegate(string name)
        {
            User user = Join(name.ToLowerInvariant());
            STSView view = Panel(user);
            Delegate(user, name);
            return (user, view);
        }

        /// <summary>
        /// A new interpreter with a panel, joined before the interpreter's states arrive, and the
        /// interpreter's own session.
        /// </summary>
        public (User, STSView, ISession) Interpreter(string name, int num, string language)
        {
            User user = Join(name.ToLowerInvariant());
            STSView view = Panel(user);
            return (user, view, Interpreter(user, name, num, language));
        }

        public void Delegate(IUser user, string name)
        {
            Set(user, "name", name);
            Set(user, STMStates.STSSessionName, Strings.STSSessionName);
            Set(user, STMStates.STSRole, Role.Delegate);
        }

        public ISession Interpreter(IUser user, string name, int num, string language)
        {
            ISession session = Server.AddSession(Room, "Interpreter-" + user);
            Set(user, "name", name);
            Set(user, STMStates.STSInterpreterLanquage, language);
            Set(user, STMStates.STSSessionName, Strings.STSSessionName);
            Set(user, STMStates.STSInterpreterSession, session.SessionId);
            Set(user, STMStates.STSInterpreterNum, num);
            Set(user, STMStates.STSRole, Role.Interpreter);
            return session;
        }

        public static STSView Enable(STSView view)
        {
            view.SetCommand(CommandType.Enable);
            Pump();
            return view;
        }

        /// <summary>
        /// The mic mute of the audio from src to dst, or null when no audio stands there.
        /// </summary>
        public object Mic(IItem src, IItem dst)
        {
            AudioRoute route = Server.FindRoute(src, dst);
            if (route == null)
                return null;
            return route.Properties[CMCCommon.CMCCommonDefs.CMC_AUDIO_MIC_MUTE];
        }

        public static object State(IUser user, string key)
        {
            return user.StateListInterface.GetProperty(key);
        }

        public static T Find<T>(STSView view, string name) where T : Control
        {
            return (T)view.Controls[name];
        }

        public static string Text(STSView view, string label)
        {
            return view.Controls[label].Text;
        }

        public static void Click(STSView view, string button)
        {
            Press(view, button);
            Release(view, button);
        }

        /// <summary>
        /// Presses the button, keeps it down for the time given while the panel's timers run, and
        /// releases it.
        /// </summary>
        public static void Hold(STSView view, string button, int milliseconds)
        {
            Press(view, button);
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < milliseconds)
                Pump();
            Release(view, button);
        }

        public static void Press(STSView view, string button)
        {
            Mouse(view.Controls[button], "OnMouseDown");
        }

        public static void Release(STSView view, string button)
        {
            Mouse(view.Controls[button], "OnMouseUp");
        }

        private static void Mouse(Control control, string handler)
        {
            typeof(Control).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(control, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 2, 2, 0) });
            Pump();
        }

        /// <summary>
        /// Runs the redraws the panel queued with BeginInvoke.
        /// </summary>
        public static void Pump()
        {
            Application.DoEvents();
        }
    }
}
