using System;
using System.Drawing;
using System.Windows.Forms;
using InterpretingControl;

namespace Example
{
    /// <summary>
    /// Does the host's part for three participants of one classroom, a delegate and interpreters
    /// on channels 1 and 2, each with a panel on their own connection to the stand-in server. The
    /// server prints the audio routes and player states the panels ask for.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main()
        {
            STM.Server server = new STM.Server();

            // The lobby holds everyone and comes first; the panels skip it.
            STM.Objects.IClassRoom corridor = server.AddClassRoom("Corridor");
            STM.Objects.IClassRoom classroom = server.AddClassRoom("Classroom 1");
            server.AddSession(classroom, Strings.STSSessionName);

            string[] names = { "Dana", "Ivan", "Inga" };
            Role[] roles = { Role.Delegate, Role.Interpreter, Role.Interpreter };
            int[] channels = { 0, 1, 2 };
            string[] languages = { "", "FI", "SV" };

            Form form = new Form();
            form.Text = "Interpreting panels";
            form.ClientSize = new Size(3 * 370, 230);

            STM.IStateManager console = server.Connect(new STM.Objects.User("teacher"));
            STSView[] views = new STSView[names.Length];
            STM.Objects.IUser[] users = new STM.Objects.IUser[names.Length];

            for (int i = 0; i < names.Length; i++)
            {
                users[i] = new STM.Objects.User(names[i].ToLowerInvariant());
                server.AddUser(corridor, users[i]);
                server.AddUser(classroom, users[i]);
                if (roles[i] == Role.Interpreter)
                    server.AddSession(classroom, "Interpreter" + channels[i]);

                views[i] = new STSView();
                views[i].Location = new Point(5 + i * 370, 10);
                views[i].SetSTMInterface(server.Connect(users[i]));
                form.Controls.Add(views[i]);
            }

            form.Shown += (sender, e) =>
            {
                // The teacher's console sets everyone's states; the delegate session is the floor
                // that everyone hears.
                for (int i = 0; i < names.Length; i++)
                {
                    STM.Objects.PropertyBag bag = new STM.Objects.PropertyBag();
                    bag.Add(STMStates.STSRole, roles[i]);
                    bag.Add(STMStates.STSSessionName, Strings.STSSessionName);
                    bag.Add("name", names[i]);
                    if (roles[i] == Role.Interpreter)
                    {
                        bag.Add(STMStates.STSInterpreterNum, channels[i]);
                        bag.Add(STMStates.STSInterpreterSession, "Interpreter" + channels[i]);
                        bag.Add(STMStates.STSInterpreterLanquage, languages[i]);
                    }
                    bag.VisibleToAll = true;
                    console.CommonOperationsInterface.SetState(classroom, users[i], bag);
                }

                foreach (STSView view in views)
                    view.SetCommand(CommandType.Enable);
            };

            Application.Run(form);
        }
    }
}
