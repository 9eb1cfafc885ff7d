/*
 * A Windows Forms control that lets the local user hear either the floor or one numbered
 * interpreter channel, and go on or off air, through an STM state manager. SetSTMInterface hooks
 * classroom, session and per-user property events. Those handlers keep a room-wide list of other
 * users' roles, channels, languages and session names, and track my own role, channel and
 * sessions. SetListeningChannel turns that state into audio operations: it tears down the old
 * monitor or mute, then starts the new one. UpdateGUI then mirrors the state in the child
 * controls, while buttons and text boxes publish my own state back through SetMyState. Nothing
 * touches audio until SetSTMInterface has supplied an interface, and listening only starts once
 * SetCommand moves the activity to Enabled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace InterpretingControl
{
    public class STSView : UserControl
    {
        /// <summary>
        /// Set only through SetSTMInterface; while null, SetListeningChannel, SetMyState,
        /// RemoveMyState and UpdatePlayerRecordingState return without doing anything, and
        /// GetMyUserObject yields null.
        /// </summary>
        private STM.IStateManager stm = null;
        /// <summary>
        /// Backing field for ActivityState; SetListeningChannel, UpdateGUI and
        /// UpdatePlayerRecordingState treat any value other than Enabled as inactive.
        /// </summary>
        private MainState mainstate;

        // room-wide classroom that owns my session and has other users who own other sessions
        private STM.Objects.IClassRoom myclassroom = null;

        // My delegate session
        private STM.Objects.ISession delegateSes = null;
        /// <summary>
        /// Session id taken from my STSSessionName property; delegateSes is resolved from it either
        /// at once by UserSessionNameChanged or later, when a session with this id is added to the
        /// room.
        /// </summary>
        private string delegateSesName = null;

        // my role (delegate or interpreter)
        private Role myrole = Role.None;

        // My interpreter number
        private int myinterpnum = 0;

        // Recording state
        private bool recording = false;

        // Recording player's state
        private bool playerrecording = false;

        // Preset holding timer
        private System.Windows.Forms.Timer presetdowntimer = null;

        // "if interpretre presss and holds down preset" indicator
        private bool presetdown = false;

        // Interpreter's microphone override state
        private bool micoverride = false;

        //Interpreter on air state indicator
        private bool dualonair;

        // Users listening to my audio
        private List<STM.Objects.IUser> listListeners;

        // what channel to which I'm listening to - 0 is floor audio, other values are interpreter audio
        private int interpreterNum = 0;

        // array of presets
        private int[] presets;

        // Room-wide list of interpreters (including me)
        private List<STSUser> listInterpreters;

        // my own interpreter session which is always created, can be in different classroom than mine
        private STM.Objects.ISession myinterpses = null;
        /// <summary>
        /// Id of my own interpreter session from my STSInterpreterSession property, emptied on
        /// removal; Events_eventClassRoomSessionChanged compares incoming session ids with it to
        /// set or clear myinterpses.
        /// </summary>
        private string myinterpsesname = "";

        // The resource manager
        private System.Resources.ResourceManager rm = null;

        private System.ComponentModel.IContainer components = null;
        private ButtonControl.Button btnIntpPrev;
        private ButtonControl.Button btnIntpNext;
        private ButtonControl.Button btnPreset0;
        private ButtonControl.Button btnPreset1;
        private ButtonControl.Button btnPreset2;
        private ButtonControl.Button btnPreset3;
        private System.Windows.Forms.Label lblChannelNum;
        private ButtonToggleControl.ToggleButton btnRec;
        private System.Windows.Forms.Label lblChannelName;
        private System.Windows.Forms.Label lblLanguage;
        private System.Windows.Forms.TextBox txtLanguage;
        private System.Windows.Forms.TextBox txtName;
        private System.Windows.Forms.Label lblName;
        private ButtonControl.Button btnMute;
        private System.Windows.Forms.PictureBox picLedOn;
        private System.Windows.Forms.PictureBox picLedOff;
        private System.Windows.Forms.Label lblRole;

        /// <summary>
        /// Signature of OnActivityStateChanged, which receives the new state after the
        /// ActivityState setter has already run the Enable, Disable or Pause helper.
        /// </summary>
        public delegate void ActivityStateChangedHandler(MainState state);

        /* Constructor */
        public STSView()
        {
            // All fields are reset to idle values and InitializeComponent then creates the child
            // controls; the tooltip and image calls below must follow it because the buttons do
            // not exist before.
            stm = null;
            rm = null;
            myclassroom = null;

            myrole = Role.None;
            myinterpnum = 0;

            recording = false;
            playerrecording = false;
            micoverride = false;
            dualonair = false;

            // One-shot hold timer for presets 1 to 3: IsHoldingButton starts it on mouse down and
            // stops it on mouse up, so Presetdowntimer_Tick only fires after a press held for 1000
            // ms, and the tick stops the timer itself.
            presetdowntimer = new Timer();
            presetdowntimer.Tick += Presetdowntimer_Tick;
            presetdowntimer.Interval = 1000;
            presetdown = false;

            myinterpses = null;
            myinterpsesname = "";

            // Channel number stored per preset button, where 0 means the floor; slot 0 belongs to
            // btnPreset0 and is only ever set to 0 in this code.
            presets = new int[4];
            for (int i = 0; i < 4; i++)
            {
                presets[i] = 0;
            }

            listInterpreters = new List<STSUser>();
            listListeners = new List<STM.Objects.IUser>();

            InitializeComponent();

            // Tooltips for the long pressing buttons
            btnPreset3.Tooltip = GetLocalizedString("STUD_ACT_STS_TTIP_PRESET", "Press and hold to assign");
            btnPreset2.Tooltip = GetLocalizedString("STUD_ACT_STS_TTIP_PRESET", "Press and hold to assign");
            btnPreset1.Tooltip = GetLocalizedString("STUD_ACT_STS_TTIP_PRESET", "Press and hold to assign");
            btnPreset0.Tooltip = GetLocalizedString("STUD_ACT_STS_FLOOR", "Floor");

            // Prepare GUI
            ActivityState = MainState.Disabled;

            // Load button images
            SetControlImage(ControlType.ButtonInterpreterPrev, new Bitmap(GetEmbeddedResource("Images.InterpreterUP_UP.png")),
                                                            new Bitmap(GetEmbeddedResource("Images.InterpreterUP_HOVER.png")),
                                                            new Bitmap(GetEmbeddedResource("Images.InterpreterUP_DOWN.png")),
                                                            new Bitmap(GetEmbeddedResource("Images.InterpreterUP_DISABLED.png")));

            SetControlImage(ControlType.ButtonInterpreterNext, new Bitmap(GetEmbeddedResource("Images.InterpreterDOWN_UP.png")),
                                                            new Bitmap(GetEmbeddedResource("Images.InterpreterDOWN_HOVER.png")),
                                                            new Bitmap(GetEmbeddedResource("Images.InterpreterDOWN_DOWN.png")),
                                                            new Bitmap(GetEmbeddedResource("Images.InterpreterDOWN_DISABLED.png")));

            SetControlImage(ControlType.Preset0, new Bitmap(GetEmbeddedResource("Images.Preset_UP_FLOOR.png")),
                                                            new Bitmap(GetEmbeddedResource("Images.Preset_HOVER_FLOOR.png")),
                                                            new Bitmap(GetEmbeddedResource("Images.Preset_DOWN_FLOOR.png")),
                                                            new Bitmap(GetEmbeddedResource("Images.Preset_DISABLED_FLOOR.png")));

            // Presets 1 to 3 start unassigned, drawn with their disabled image as the normal face.
            SetControlImageForPreset(btnPreset1, false, 1);

            SetControlImageForPreset(btnPreset2, false, 2);

            SetControlImageForPreset(btnPreset3, false, 3);

            SetControlImage(ControlType.ButtonRecord, new Bitmap(GetEmbeddedResource("Images.RecUP.png")),
                                                            new Bitmap(GetEmbeddedResource("Images.RecHOVER.png")),
                                                            new Bitmap(GetEmbeddedResource("Images.RecDOWN.png")),
                                                            new Bitmap(GetEmbeddedResource("Images.RecDISABLED.png")));

            SetControlImage(ControlType.ButtonMute, new Bitmap(GetEmbeddedResource("Images.MuteUP.png")),
                                                            new Bitmap(GetEmbeddedResource("Images.MuteHOVER.png")),
                                                            new Bitmap(GetEmbeddedResource("Images.MuteDOWN.png")),
                                                            new Bitmap(GetEmbeddedResource("Images.MuteDISABLED.png")));
        }

        /* Destructor */
        ~STSView()
        {
        }

        public event ActivityStateChangedHandler OnActivityStateChanged;

        /*************************************************
        * Initialization and Localization functions
        *************************************************/
        public void SetResourceManager(System.Resources.ResourceManager resman)
        {
            // Tooltips are refreshed through UpdateStrings(true), which posts the work with
            // BeginInvoke; before the control has a window handle nothing is posted and the
            // tooltips keep the constructor's texts.
            rm = resman;
            UpdateStrings(true);
        }

        /// <summary>
        /// Falls back to defaultstr both when no resource manager has been supplied and when the
        /// key is missing from it.
        /// </summary>
        private string GetLocalizedString(string id, string defaultstr)
        {
            if (rm == null)
                return defaultstr;

            string s = rm.GetString(id);
            if (s == null)
                return defaultstr;

            return s;
        }

        /// <summary>
        /// Runs the disposing path and then stops the runtime from calling the finalizer for this
        /// object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// An entry counts as a listenable channel only with the Interpreter role, a non-zero
        /// channel number and a non-null session name; an empty session string still passes. The
        /// Prev/Next buttons, presets and SetListeningChannel all rely on this test.
        /// </summary>
        private bool IsValidInterpreter(STSUser usr)
        {
            return (usr != null) && (usr.role == Role.Interpreter) && (usr.interpNum != 0) && usr.session != null;
        }

        /// <summary>
        /// Redraws a preset button for its assigned or unassigned state. Assigned buttons get the
        /// numbered UP/HOVER/DOWN/DISABLED images and a tooltip naming the channel of the first
        /// user in preset, or the floor text when that list is null or empty; a list whose first
        /// entry has interpNum 4 gives "Channel 4". Unassigned buttons use the disabled image as
        /// their normal face. If a resource cannot be loaded, the Bitmap constructor throws before
        /// anything is applied, and the catch leaves the button as it was.
        /// </summary>
        private void SetControlImageForPreset(ButtonControl.Button btn, bool isPresetSet, int presetNum, List<STSUser> preset = null)
        {
            try
            {
                if (btn == null)
                    return;

                if (isPresetSet)
                {
                    SetButtonImages(new Bitmap(GetEmbeddedResource("Images.Preset_UP_" + presetNum.ToString() + ".png")),
                                       new Bitmap(GetEmbeddedResource("Images.Preset_HOVER_" + presetNum.ToString() + ".png")),
                                       new Bitmap(GetEmbeddedResource("Images.Preset_DOWN_" + presetNum.ToString() + ".png")),
                                       new Bitmap(GetEmbeddedResource("Images.Preset_DISABLED_" + presetNum.ToString() + ".png")),
                                       btn, null);

                    if (preset == null || preset.Count == 0)
                        btn.Tooltip = GetLocalizedString("STUD_ACT_STS_FLOOR_ASSIGNED", "Floor");
                    else
                        btn.Tooltip = string.Format(GetLocalizedString("STUD_ACT_STS_CHANNEL_ASSIGNED", "Channel {0}"), preset[0].interpNum);
                }
                else
                {
                    SetButtonImages(new Bitmap(GetEmbeddedResource("Images.Preset_DISABLED_" + presetNum.ToString() + ".png")),
                                        new Bitmap(GetEmbeddedResource("Images.Preset_HOVER_" + presetNum.ToString() + ".png")),
                                        new Bitmap(GetEmbeddedResource("Images.Preset_DOWN_" + presetNum.ToString() + ".png")),
                                        new Bitmap(GetEmbeddedResource("Images.Preset_DISABLED_" + presetNum.ToString() + ".png")),
                                        btn, null);

                    btn.Tooltip = GetLocalizedString("STUD_ACT_STS_TTIP_PRESET", "Press and hold to assign");
                }
            }
            catch (Exception) { }
        }

        /*************************************************
        * State Manager Events and Magic
        *************************************************/
        //Sets interface to the STM
        public void SetSTMInterface(STM.IStateManager istm)
        {
            // A new non-null interface while one is already held first recurses with null, which
            // unhooks the old one and clears stm; null alone only unhooks. For a non-null
            // interface, myclassroom becomes the first room whose name lacks "corridor"
            // (case-insensitive) and whose user list holds me, and then the room, session and
            // user-property handlers are hooked. stm is assigned last, after the hooks, so an
            // exception part-way through skips that assignment.
            try
            {
                if (stm != null && istm != null)
                    SetSTMInterface(null);

                //Define interface
                if (istm != null)
                {
                    STM.Objects.IUser tmpuser = null;
                    istm.WhoAmI(ref tmpuser);

                    myclassroom = null;
                    for (int i = 0; i < istm.ClassRoomListInterface.Count; i++)
                    {
                        STM.Objects.IClassRoom tmpclassroom = istm.ClassRoomListInterface.GetClassRoomInterface(i);
                        // Rooms containing "corridor" in their name are skipped, and so are rooms
                        // without a user list, so only a proper room that lists me becomes my
                        // classroom.
                        if (!tmpclassroom.Name.ToLowerInvariant().Contains("corridor"))
                            if (tmpclassroom.UserListInterface != null)
                                if (tmpclassroom.UserListInterface.Contains(tmpuser))
                                {
                                    myclassroom = istm.ClassRoomListInterface.GetClassRoomInterface(i);
                                    break;
                                }
                    }

                    //Hook to Connect events
                    if (stm == istm)
                        return;

                    //Hook to events
                    istm.Events.eventClassRoomSessionChanged += Events_eventClassRoomSessionChanged;
                    istm.Events.eventSessionUserChanged += Events_eventSessionUserChanged;
                    istm.Events.eventClassRoomChanged += Events_eventClassRoomChanged;
                    istm.Events.eventClassRoomUserChanged += Events_eventClassRoomUserChanged;

                    // Each property hook routes changes of one named user state to a handler that
                    // gets the classroom, user, property name, state list and operation; the
                    // handlers read the new value from states.Value on Add and treat other
                    // operations as removal.
                    istm.Events.HookProperty(STMStates.STSInterpreterNum, new STM.Events.STMUserPropertyChanged(UserInterpreterNumChanged));
                    istm.Events.HookProperty(STMStates.STSRole, new STM.Events.STMUserPropertyChanged(UserRoleChanged));
                    istm.Events.HookProperty(STMStates.STSSessionName, new STM.Events.STMUserPropertyChanged(UserSessionNameChanged));
                    istm.Events.HookProperty(STMStates.STSInterpreterLanquage, new STM.Events.STMUserPropertyChanged(UserInterpreterLanguageChanged));
                    istm.Events.HookProperty(STMStates.STSInterpreterSession, new STM.Events.STMUserPropertyChanged(UserInterpreterSessionChanged));
                    istm.Events.HookProperty(STMStates.STSInterpreterOverrideMute, new STM.Events.STMUserPropertyChanged(UserInterpreterOverrideChanged));
                    istm.Events.HookProperty(STMStates.STSInterpreterOnAir, new STM.Events.STMUserPropertyChanged(UserInterpreterOnAirChanged));
                    istm.Events.HookProperty(STMStates.STSDelegateMute, new STM.Events.STMUserPropertyChanged(UserDelegateMuteChanged));

                    istm.Events.HookProperty("name", new STM.Events.STMUserPropertyChanged(UserNameChanged));
                    istm.Events.HookProperty("Audio/*", new STM.Events.STMUserPropertyChanged(UserAudioChanged));
                }

                //Unhook to Connect events
                else if (stm != null)
                {
                    // The unhook list mirrors the hook list one for one against the old stm, so a
                    // handler added above must also be removed here or it keeps firing after an
                    // interface swap.
                    stm.Events.eventClassRoomSessionChanged -= Events_eventClassRoomSessionChanged;
                    stm.Events.eventSessionUserChanged -= Events_eventSessionUserChanged;
                    stm.Events.eventClassRoomChanged -= Events_eventClassRoomChanged;
                    stm.Events.eventClassRoomUserChanged -= Events_eventClassRoomUserChanged;

                    stm.Events.UnhookProperty(STMStates.STSInterpreterNum, new STM.Events.STMUserPropertyChanged(UserInterpreterNumChanged));
                    stm.Events.UnhookProperty(STMStates.STSRole, new STM.Events.STMUserPropertyChanged(UserRoleChanged));
                    stm.Events.UnhookProperty(STMStates.STSSessionName, new STM.Events.STMUserPropertyChanged(UserSessionNameChanged));
                    stm.Events.UnhookProperty(STMStates.STSInterpreterLanquage, new STM.Events.STMUserPropertyChanged(UserInterpreterLanguageChanged));
                    stm.Events.UnhookProperty(STMStates.STSInterpreterSession, new STM.Events.STMUserPropertyChanged(UserInterpreterSessionChanged));
                    stm.Events.UnhookProperty(STMStates.STSInterpreterOverrideMute, new STM.Events.STMUserPropertyChanged(UserInterpreterOverrideChanged));
                    stm.Events.UnhookProperty(STMStates.STSInterpreterOnAir, new STM.Events.STMUserPropertyChanged(UserInterpreterOnAirChanged));
                    stm.Events.UnhookProperty(STMStates.STSDelegateMute, new STM.Events.STMUserPropertyChanged(UserDelegateMuteChanged));

                    stm.Events.UnhookProperty("name", new STM.Events.STMUserPropertyChanged(UserNameChanged));
                    stm.Events.UnhookProperty("Audio/*", new STM.Events.STMUserPropertyChanged(UserAudioChanged));
                }

                stm = istm;
            }
            catch (Exception)
            {
            }
        }

        // User has selected the classroom (select one from a list) and inserts itself into it
        private void Events_eventClassRoomUserChanged(STM.Objects.IClassRoom a_pClassRoom, STM.Objects.IUser a_pUser, STM.Enums.StateOperation a_StateOperation)
        {
            try
            {
                STM.Objects.IUser myuob = GetMyUserObject();

                if (a_pUser.Equals(myuob))
                {
                    if (a_StateOperation == STM.Enums.StateOperation.Add)
                    {
                        //Check if this is usercorridor or user default classroom
                        if (!a_pClassRoom.Name.ToLowerInvariant().Contains("corridor"))
                        {
                            if (a_pClassRoom.UserListInterface != null)
                            {
                                if (a_pClassRoom.UserListInterface.Contains(myuob))
                                    myclassroom = a_pClassRoom;
                            }
                        }
                    }
                }
                else
                {
                    if (a_StateOperation != STM.Enums.StateOperation.Add)
                    {
                        STSUser usr = FindInterpreter(listInterpreters, a_pUser);
                        if (usr != null)
                        {
                            int oldnum = usr.interpNum;
                            usr.interpNum = 0;
                            listInterpreters.Remove(usr);

                            if (interpreterNum == oldnum)
                                if (FindInterpretersAt(listInterpreters, interpreterNum) == null)
                                {
                                    // The user has left the list, so the teardown in
                                    // SetListeningChannel cannot find their session: end its
                                    // monitor here.
                                    EndMonitoring(myuob, FindSession(usr.session));
                                    SetListeningChannel(null);
                                }

                            UpdateGUI();
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
        }


        private void Events_eventClassRoomChanged(STM.Objects.IClassRoom a_pClassRoom, STM.Enums.StateOperation a_StateOperation)
        {

        }

        /// <summary>
        /// Resolves delegateSesName against myclassroom's sessions; null when the name is unset or
        /// not present yet.
        /// </summary>
        private STM.Objects.ISession FindMyDelegateSession()
        {
            return FindSession(delegateSesName);
        }

        /// <summary>
        /// Linear search of myclassroom's session list by exact SessionId, returning null when
        /// nothing matches, including when id is null; myclassroom must already be set.
        /// </summary>
        private STM.Objects.ISession FindSession(string id)
        {
            for (int i = 0; i < myclassroom.SessionListInterface.Count; i++)
            {
                STM.Objects.ISession s = myclassroom.SessionListInterface.GetSessionInterface(i);

                if (s.SessionId.Equals(id))
                    return s;
            }

            return null;
        }

        /// <summary>
        /// Returns the session of channel num, taken from the first entry on that channel that has
        /// a non-empty session name, or null when no entry is on the channel; only that first name
        /// is used, so other session names on the same channel do not affect the result.
        /// </summary>
        private STM.Objects.ISession FindInterpreterSession(int num)
        {
            List<STSUser> interps = FindInterpretersAt(listInterpreters, num);
            if (interps == null)
                return null;

            string sesname = "";

            foreach (STSUser usr in interps)
            {
                if (usr.session != null && usr.session != "")
                {
                    sesname = usr.session;
                    break;
                }
            }

            return FindSession(sesname);
        }


        private void Events_eventSessionUserChanged(STM.Objects.IClassRoom a_pClassRoom, STM.Objects.ISession a_pSession, STM.Objects.IUser a_pUser, STM.Enums.StateOperation a_StateOperation)
        {
            try
            {
                STM.Objects.IUser myuob = GetMyUserObject();

                a_pUser.Equals(myuob);
            }
            catch (Exception) { }
        }

        /* New session in the class */
        private void Events_eventClassRoomSessionChanged(STM.Objects.IClassRoom a_pClassRoom, STM.Objects.ISession a_pSession, STM.Enums.StateOperation a_StateOperation)
        {
            // Keeps myinterpses and delegateSes in step with sessions appearing in the room by
            // matching session ids against the stored names. My interpreter session is set on Add
            // and cleared on Remove, while the delegate session is only picked up on Add.
            // UserInterpreterSessionChanged also calls this directly with a synthetic Add when the
            // session already exists.
            try
            {
                // If my interpreter session is updated
                if ((myinterpsesname != null) && (a_pSession.SessionId.Equals(myinterpsesname)))
                {
                    if (a_StateOperation == STM.Enums.StateOperation.Add)
                    {
                        myinterpses = a_pSession;
                    }
                    else if (a_StateOperation == STM.Enums.StateOperation.Remove)
                        myinterpses = null;
                }
                // Without a delegate session name there is nothing more to match; the
                // interpreter-session check above has already run.
                if (delegateSesName == null || delegateSesName == "")
                    return;
                if ((a_pSession.SessionId.Equals(delegateSesName)) && (a_StateOperation == STM.Enums.StateOperation.Add))
                {
                    delegateSes = a_pSession;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// First entry in list order that passes IsValidInterpreter; null for a null list or when
        /// none qualifies.
        /// </summary>
        private STSUser FindValidInterpreter(List<STSUser> lst)
        {
            if (lst == null)
                return null;

            foreach (STSUser itmp in lst)
            {
                if (IsValidInterpreter(itmp))
                    return itmp;
            }

            return null;
        }

        /// <summary>
        /// Collects every entry on channel intpnum and returns null instead of an empty list, so
        /// callers test for null. Example: entries on channels 2, 5, 2 with intpnum 2 give the
        /// first and third, and intpnum 7 gives null. Asking for 0 returns entries whose number is
        /// 0, which IsValidInterpreter later rejects.
        /// </summary>
        private List<STSUser> FindInterpretersAt(List<STSUser> lst, int intpnum)
        {
            if (lst == null)
                return null;

            List<STSUser> rtn = new List<STSUser>();
            for (int i = 0; i < lst.Count; i++)
            {
                if (lst[i].interpNum == intpnum)
                    rtn.Add(lst[i]);
            }

            if (rtn.Count == 0)
                return null;

            return rtn;
        }

        /// <summary>
        /// Matches by IUser.Equals and returns the first hit or null; lst must not be null.
        /// </summary>
        private STSUser FindInterpreter(List<STSUser> lst, STM.Objects.IUser user)
        {
            for (int i = 0; i < lst.Count; i++)
            {
                if (lst[i].user.Equals(user))
                    return lst[i];
            }

            return null;
        }

        /// <summary>
        /// Same match as FindInterpreter but returns the position, or -1 when the user is absent.
        /// </summary>
        private int FindInterpreterIndex(List<STSUser> lst, STM.Objects.IUser user)
        {
            for (int i = 0; i < lst.Count; i++)
            {
                if (lst[i].user.Equals(user))
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// For me, Add stores the number and, while enabled, queues a GUI refresh; any other
        /// operation resets it to 0. For others, the new number (0 on removal) goes to
        /// InterpreterChanged together with the role already stored for them, or None if they are
        /// not listed yet.
        /// </summary>
        private void UserInterpreterNumChanged(STM.Objects.IClassRoom classroom, STM.Objects.IUser user, string name, STM.Objects.IStateList states, STM.Enums.StateOperation operation)
        {
            try
            {
                STM.Objects.IUser myuob = GetMyUserObject();

                if (user.Equals(myuob))
                {
                    if (operation == STM.Enums.StateOperation.Add)
                    {
                        myinterpnum = (int)states.Value;
                        if (ActivityState == MainState.Enabled)
                            UpdateGUI(true);
                    }
                    else
                    {
                        myinterpnum = 0;
                    }
                }
                else
                {
                    STSUser usr = FindInterpreter(listInterpreters, user);
                    // Role None and number 0 act as "keep what is stored" values in
                    // InterpreterChanged, which never overwrites an existing entry with them.
                    Role rl = Role.None;
                    int interpnum = 0;

                    if (operation == STM.Enums.StateOperation.Add)
                    {
                        if (usr != null)
                            rl = usr.role;

                        interpnum = (int)states.Value;
                    }
                    else
                        interpnum = 0;

                    InterpreterChanged(user, interpnum, rl);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// For me, the current channel's audio is torn down first under the old role, because
        /// SetListeningChannel chooses between the mute path and the end-monitor path from myrole.
        /// Then the new role is stored; with a known delegate session, any role but Delegate
        /// re-runs channel selection onto the floor, and the GUI is refreshed. For others, the role
        /// goes to InterpreterChanged with their stored number.
        /// </summary>
        private void UserRoleChanged(STM.Objects.IClassRoom classroom, STM.Objects.IUser user, string name, STM.Objects.IStateList states, STM.Enums.StateOperation operation)
        {
            try
            {
                STM.Objects.IUser myuob = GetMyUserObject();

                if (user.Equals(myuob))
                {
                    // Passing the current channel's interpreter in Stop mode keeps interpreterNum
                    // while releasing the audio; a missing or invalid entry drops interpreterNum
                    // to 0.
                    SetListeningChannel(FindValidInterpreter(FindInterpretersAt(listInterpreters, interpreterNum)), ListeningMode.Stop);

                    // A removed role becomes None, which hides the whole control in UpdateGUI.
                    if (operation == STM.Enums.StateOperation.Add)
                        myrole = (Role)states.Value;
                    else
                        myrole = Role.None;

                    // If delegate session is valid and my new role is not delegate
                    if ((delegateSes != null) && (myrole != Role.Delegate))
                    {
                        // In NoChange mode with the activity enabled, this starts floor monitoring
                        // of delegateSes under the new role; when not enabled it is forced to
                        // Stop.
                        SetListeningChannel(null);
                    }

                    UpdateGUI();
                }
                else
                {
                    STSUser usr = FindInterpreter(listInterpreters, user);
                    int interpnum = 0;

                    if (operation == STM.Enums.StateOperation.Add)
                    {
                        if (usr != null) interpnum = usr.interpNum;
                    }
                    else
                        interpnum = 0;
                    InterpreterChanged(user, interpnum, (Role)states.Value);
                }
            }
            catch (Exception) { }
        }

        private void InterpreterChanged(STM.Objects.IUser user, int interpNum, Role role)
        {
            try
            {
                STSUser usr = FindInterpreter(listInterpreters, user);

                if (usr == null)
                {
                    usr = new STSUser(user, role, interpNum, GetParticipantLanguage(user));
                    usr.session = GetParticipantInterpreterSession(user);

                    listInterpreters.Add(usr);
                }
                else
                {
                    if (interpNum != 0)
                        usr.interpNum = interpNum;

                    if (role != Role.None)
                        usr.role = role;

                    if (usr.session == null)
                        usr.session = GetParticipantInterpreterSession(user);
                }

                // Only number and role are checked here; SetListeningChannel still applies
                // IsValidInterpreter, so an entry without a session name sends me to the floor
                // instead.
                if ((usr.interpNum != 0) && (usr.role == Role.Interpreter))
                {
                    if ((usr.interpNum == interpreterNum))
                        SetListeningChannel(usr);
                }
                else if ((usr.interpNum == 0) && (usr.role == Role.None))
                {
                    listInterpreters.Remove(usr);
                }

                UpdateGUI();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Releases the current channel's audio and, for an interpreter, the own group audio,
        /// without starting anything new.
        /// </summary>
        private void StopListening()
        {
            SetListeningChannel(null, ListeningMode.Stop);
        }

        /// <summary>
        /// Start also starts the interpreter's own group audio with its mic muted. Stop only tears
        /// down, ending an interpreter's group audio too. NoChange switches channel and leaves the
        /// own group audio alone.
        /// </summary>
        private enum ListeningMode
        {
            Start,
            Stop,
            NoChange
        }

        /* Listening machine */
        private void SetListeningChannel(STSUser ch)
        {
            // A call with only ch binds to this overload rather than to the one with the optional
            // parameter, and it forwards NoChange.
            SetListeningChannel(ch, ListeningMode.NoChange);
        }

        /// <summary>
        /// Central channel switch, run on the UI thread through a blocking Invoke. It tears down
        /// the audio of the channel in interpreterNum and adopts ch's number when ch is a valid
        /// interpreter, otherwise the floor (0). It then starts the new audio unless stopping and
        /// refreshes the GUI. The teardown depends on interpreterNum still naming the old channel,
        /// so interpreterNum must only be reassigned after that step.
        /// </summary>
        private void SetListeningChannel(STSUser ch, ListeningMode mode = ListeningMode.NoChange)
        {
            if (stm == null) return;

            try
            {
                if (InvokeRequired)
                {
                    Invoke(new Action<STSUser, ListeningMode>(SetListeningChannel), ch, mode);
                    return;
                }

                // Paused and Disabled both force Stop, so no new audio is started outside Enabled.
                if (ActivityState != MainState.Enabled)
                    mode = ListeningMode.Stop;

                /* Stop Listening */
                STM.Objects.IUser myuob = GetMyUserObject();

                // Teardown of the old channel: a delegate listens through its own delegate
                // session, so it mutes both mic and speaker there, while other roles end their
                // floor monitor of delegateSes. For an interpreter channel, the monitor of that
                // channel's session is ended, and a delegate also mutes its session.
                if (interpreterNum == 0)
                {
                    if (myrole == Role.Delegate)
                    {
                        SetMySessionAudioProperties(CMCCommon.CMCCommonDefs.CMC_AUDIO_MIC_MUTE, true);
                        SetMySessionAudioProperties(CMCCommon.CMCCommonDefs.CMC_AUDIO_SPEAKER_MUTE, true);
                    }
                    else
                    {
                        EndMonitoring(myuob, delegateSes);
                    }
                }
                else
                {
                    EndMonitoring(myuob, FindInterpreterSession(interpreterNum));
                    if (myrole == Role.Delegate)
                    {
                        SetMySessionAudioProperties(CMCCommon.CMCCommonDefs.CMC_AUDIO_MIC_MUTE, true);
                        SetMySessionAudioProperties(CMCCommon.CMCCommonDefs.CMC_AUDIO_SPEAKER_MUTE, true);
                    }
                }

                // ch is nulled when invalid, so the start step below treats it as the floor.
                if (IsValidInterpreter(ch))
                {
                    interpreterNum = ch.interpNum;
                }
                else
                {
                    interpreterNum = 0;
                    ch = null;
                }

                /* Start Listening*/
                if (mode != ListeningMode.Stop)
                {
                    // On the floor, a delegate unmutes mic and speaker on its delegate session,
                    // while other roles monitor delegateSes with mic mute false in the destination
                    // settings. On a channel, that channel's session is monitored with the
                    // destination mic muted, and a delegate unmutes its mic but keeps its session
                    // speaker muted.
                    if (ch == null)
                    {
                        if (myrole == Role.Delegate)
                        {
                            SetMySessionAudioProperties(CMCCommon.CMCCommonDefs.CMC_AUDIO_MIC_MUTE, false);
                            SetMySessionAudioProperties(CMCCommon.CMCCommonDefs.CMC_AUDIO_SPEAKER_MUTE, false);
                        }
                        else
                        {
                            StartMonitoring(myuob, delegateSes, false);
                        }
                    }
                    else
                    {
                        StartMonitoring(myuob, FindInterpreterSession(interpreterNum), true);

                        if (myrole == Role.Delegate)
                        { 
                            SetMySessionAudioProperties(CMCCommon.CMCCommonDefs.CMC_AUDIO_MIC_MUTE, false);
                            SetMySessionAudioProperties(CMCCommon.CMCCommonDefs.CMC_AUDIO_SPEAKER_MUTE, true);
                        }
                    }

                    /* Start my own channel when I switch to complete floor mode */
                    if (mode == ListeningMode.Start)
                    {
                        // Only Start mode launches the interpreter's own group audio; it comes up
                        // muted until the override, on-air or listener handlers change the mute,
                        // and NoChange switches leave it running.
                        if (myrole == Role.Interpreter)
                        {
                            StartInterpreterGroupAudio(myinterpses);
                            SetMyInterpreterSesMicMute(true);
                        }
                    }
                }
                else
                {
                    /* Stop own channel */
                    if ((mode == ListeningMode.Stop) && (myrole == Role.Interpreter))
                        EndGroupAudio(myinterpses);
                }

                UpdateGUI();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// On Add, the session is resolved at once; if it is not in the room yet,
        /// Events_eventClassRoomSessionChanged picks it up by name later. On removal only the name
        /// is cleared, and delegateSes keeps its last object.
        /// </summary>
        private void UserSessionNameChanged(STM.Objects.IClassRoom classroom, STM.Objects.IUser user, string name, STM.Objects.IStateList states, STM.Enums.StateOperation operation)
        {
            try
            {
                STM.Objects.IUser myuob = GetMyUserObject();

                if (!user.Equals(myuob))
                    return;

                if (operation == STM.Enums.StateOperation.Add)
                {
                    delegateSesName = (string)states.Value;
                    delegateSes = FindMyDelegateSession();
                    if (delegateSes == null)
                        return;
                }
                else
                {
                    delegateSesName = null;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Updates the language shown beside another user's name in the channel label; my own
        /// changes and users not in the list are ignored.
        /// </summary>
        private void UserInterpreterLanguageChanged(STM.Objects.IClassRoom classroom, STM.Objects.IUser user, string name, STM.Objects.IStateList states, STM.Enums.StateOperation operation)
        {
            try
            {
                STM.Objects.IUser myuob = GetMyUserObject();

                if (user.Equals(myuob)) return;

                STSUser usr = FindInterpreter(listInterpreters, user);

                if (usr == null) return;

                usr.language = (string)states.Value;
                UpdateGUI();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// For me, an Add with a new non-null name stores it and, if the session already exists,
        /// replays it through Events_eventClassRoomSessionChanged as an Add, so myinterpses is set
        /// by the same code as live session events; the same name again does nothing, and removal
        /// clears only the name. For other listed users the session name is stored, or set to null
        /// on removal, which makes them fail IsValidInterpreter.
        /// </summary>
        private void UserInterpreterSessionChanged(STM.Objects.IClassRoom classroom, STM.Objects.IUser user, string name, STM.Objects.IStateList states, STM.Enums.StateOperation operation)
        {
            try
            {
                STM.Objects.IUser myuob = GetMyUserObject();

                if (user.Equals(myuob))
                {
                    if (operation == STM.Enums.StateOperation.Add)
                    {
                        if ((string)states.Value != null)
                        {
                            // myinterpsesname has to be kept up to date for the microphone override to work for interpreters
                            if (!((string)states.Value).Equals(myinterpsesname))
                            {
                                myinterpsesname = (string)states.Value;

                                // Update my interpreter session
                                STM.Objects.ISession ses = FindSession(myinterpsesname);
                                if (ses != null)
                                {
                                    Events_eventClassRoomSessionChanged(myclassroom, ses, STM.Enums.StateOperation.Add);
                                }
                            }
                        }
                    }
                    else
                    {
                        myinterpsesname = "";
                    }
                }
                else
                {
                    STSUser usr = FindInterpreter(listInterpreters, user);

                    if (usr == null) return;

                    if (operation == STM.Enums.StateOperation.Add)
                    {
                        usr.session = (string)states.Value;
                    }
                    else
                    {
                        usr.session = null;
                    }

                    UpdateGUI();
                }
            }
            catch (Exception) { }
        }

        private void UserInterpreterOnAirChanged(STM.Objects.IClassRoom classroom, STM.Objects.IUser user, string name, STM.Objects.IStateList states, STM.Enums.StateOperation operation)
        {
            if (InvokeRequired)
            {
                Invoke(new STM.Events.STMUserPropertyChanged(UserInterpreterOnAirChanged), classroom, user, name, states, operation);
                return;
            }
            try
            {
                STM.Objects.IUser myuob = GetMyUserObject();
                if ((myrole != Role.Interpreter) || GetParticipantInterpreterNum(user) != myinterpnum)
                    return;

                if (user.Equals(myuob))
                {
                    btnRec.Enabled = true;
                    return;
                }

                bool state = false;
                if (operation == STM.Enums.StateOperation.Add)
                    state = (bool)states.Value;
                else
                    state = false;

                // dualonair feeds UpdatePlayerRecordingState, which keeps the player in attention
                // while any of recording, micoverride or dualonair is set; it is stored even when
                // the button switch below is skipped.
                dualonair = state;

                if ((ActivityState == MainState.Enabled) && btnRec.Enabled)
                {
                    if (dualonair)
                    {
                        // The button state is written before the event is replayed, so
                        // btnRec_EventButton runs with the button already in its new state; when
                        // it is there already, only the player state is refreshed.
                        if (btnRec.State != ButtonToggleControl.ToggleButton.ToggleState.RecordForbidden)
                        {
                            btnRec.State = ButtonToggleControl.ToggleButton.ToggleState.RecordForbidden;
                            btnRec_EventButton(btnRec, new ButtonToggleControl.MyEventArgs(ButtonToggleControl.EventTypeButton.EventUp));
                        }
                        else
                            UpdatePlayerRecordingState();
                    }
                    else
                    {
                        if (btnRec.State != ButtonToggleControl.ToggleButton.ToggleState.Record)
                        {
                            btnRec.State = ButtonToggleControl.ToggleButton.ToggleState.Record;
                            btnRec_EventButton(btnRec, new ButtonToggleControl.MyEventArgs(ButtonToggleControl.EventTypeButton.EventDown));
                        }
                        else
                            UpdatePlayerRecordingState();
                    }
                }
            }
            catch (Exception) { }
        }

        private void UserInterpreterOverrideChanged(STM.Objects.IClassRoom classroom, STM.Objects.IUser user, string name, STM.Objects.IStateList states, STM.Enums.StateOperation operation)
        {
            try
            {
                STM.Objects.IUser myuob = GetMyUserObject();
                if (!user.Equals(myuob) || (myrole != Role.Interpreter))
                    return;

                bool state = false;
                if (operation == STM.Enums.StateOperation.Add)
                    state = (bool)states.Value;

                micoverride = state;
                if (micoverride)
                    SetMyInterpreterSesMicMute(false);
                else
                    SetMyInterpreterSesMicMute((btnRec.State == ButtonToggleControl.ToggleButton.ToggleState.RecordForbidden) && (btnMute.State == ButtonControl.EventTypeButton.EventUp));

                UpdateGUI();
                UpdatePlayerRecordingState();
            }
            catch (Exception) { }
        }

        private void UserDelegateMuteChanged(STM.Objects.IClassRoom classroom, STM.Objects.IUser user, string name, STM.Objects.IStateList states, STM.Enums.StateOperation operation)
        {
            try
            {
                STM.Objects.IUser myuob = GetMyUserObject();
                if (!user.Equals(myuob) || (myrole != Role.Delegate))
                    return;

                bool state = true;
                if (operation == STM.Enums.StateOperation.Add)
                    state = (bool)states.Value;

                // NOTE: Mute is inverted, because if mute = true, then rec = false
                recording = !state;
                SetDelegateRecStatus(recording);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Applies a delegate's on-air state, posted with BeginInvoke when off the UI thread, so
        /// such callers return before it runs. It sets the record button to Record or
        /// RecordForbidden, writes the inverse as mic mute under the delegate session when one is
        /// known, and refreshes the GUI and player state.
        /// </summary>
        private void SetDelegateRecStatus(bool rec)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<bool>(SetDelegateRecStatus), rec);
                return;
            }

            if (!rec)
            {
                btnRec.State = ButtonToggleControl.ToggleButton.ToggleState.RecordForbidden;
            }
            else
            {
                btnRec.State = ButtonToggleControl.ToggleButton.ToggleState.Record;
            }

            if (delegateSes != null)
            {                
                SetSessionAudioPropertiesForDelegate(delegateSes.SessionId, CMCCommon.CMCCommonDefs.CMC_AUDIO_MIC_MUTE, !rec);
            }

            UpdateGUI();
            UpdatePlayerRecordingState();
        }

        /// <summary>
        /// Parameterless form used as the BeginInvoke target.
        /// </summary>
        private void UpdateStrings()
        {
            UpdateStrings(false);
        }

        /// <summary>
        /// Refreshes the tooltips and GUI texts after a language change, and does nothing before
        /// the window handle exists; with invoke true it posts itself even on the UI thread, so the
        /// refresh runs after the current message is handled.
        /// </summary>
        private void UpdateStrings(bool invoke)
        {
            try
            {
                if (IsHandleCreated)
                {
                    if (InvokeRequired || invoke)
                    {
                        BeginInvoke(new Action(UpdateStrings));
                        return;
                    }

                    btnPreset0.Tooltip = GetLocalizedString("STUD_ACT_STS_FLOOR", "Floor");
                    btnPreset1.Tooltip = GetLocalizedString("STUD_ACT_STS_TTIP_PRESET", "Press and hold to assign");
                    btnPreset2.Tooltip = GetLocalizedString("STUD_ACT_STS_TTIP_PRESET", "Press and hold to assign");
                    btnPreset3.Tooltip = GetLocalizedString("STUD_ACT_STS_TTIP_PRESET", "Press and hold to assign");

                    UpdateGUI(false);
                }
            }
            catch (Exception) { }
        }

        // Updates UI to the state of the role
        private void UpdateGUI()
        {
            // Parameterless form used by most handlers and as the BeginInvoke target; it updates
            // synchronously when already on the UI thread.
            UpdateGUI(false);
        }

        /// <summary>
        /// Rebuilds visibility and texts from myrole, ActivityState, recording, micoverride and
        /// interpreterNum, and invoke true defers the work through BeginInvoke even on the UI
        /// thread. Delegates see the name and record button, interpreters also the language and
        /// mute button, observers only the name, and None hides the whole control.
        /// </summary>
        private void UpdateGUI(bool invoke)
        {
            try
            {
                if (InvokeRequired || invoke)
                {
                    this.BeginInvoke(new Action(UpdateGUI));
                    return;
                }

                // en gates every per-role element, so nothing is shown unless the activity is
                // Enabled.
                bool en = ActivityState == MainState.Enabled;

                switch (myrole)
                {
                    case Role.Delegate:
                        Visible = en;

                        txtLanguage.Visible = false;
                        lblLanguage.Visible = false;

                        txtName.Visible = en;
                        lblName.Visible = en;

                        btnRec.Visible = en;
                        btnMute.Visible = false;

                        // The two LED pictures share one spot; while enabled exactly one is shown,
                        // the on one while recording.
                        picLedOff.Visible = !recording && en;
                        picLedOn.Visible = recording && en;

                        lblRole.Text = GetLocalizedString("STUD_ACT_STSROLE_DELEGATE", "Delegate");

                        btnRec.Enabled = true;
                        break;

                    case Role.Interpreter:
                        Visible = en;

                        txtLanguage.Visible = en;
                        lblLanguage.Visible = en;

                        txtName.Visible = en;
                        lblName.Visible = en;

                        btnRec.Visible = en;
                        btnMute.Visible = en;

                        // For an interpreter an active override also lights the on LED, because
                        // the override unmutes the interpreter session mic.
                        picLedOff.Visible = !recording && !micoverride && en;
                        picLedOn.Visible = (recording || micoverride) && en;

                        // Example: channel 7 gives "Interpreter - CH 07" with the default texts,
                        // as D2 pads to two digits.
                        lblRole.Text = GetLocalizedString("STUD_ACT_STSROLE_INTERPRETER", "Interpreter") + " - " +
                                   GetLocalizedString("STUD_ACT_STS_CHANNEL", "CH") + " " + myinterpnum.ToString("D2");

                        btnRec.Enabled = true;
                        break;

                    case Role.Observer:
                        Visible = en;

                        txtLanguage.Visible = false;
                        lblLanguage.Visible = false;

                        txtName.Visible = en;
                        lblName.Visible = en;

                        btnRec.Visible = false;
                        btnMute.Visible = false;

                        picLedOff.Visible = false;
                        picLedOn.Visible = false;

                        lblRole.Text = GetLocalizedString("STUD_ACT_STSROLE_OBSERVER", "Observer");
                        break;

                    case Role.None:
                        Visible = false;

                        lblRole.Text = "";
                        break;
                }

                // These two lines run for every role and override the btnRec.Enabled set above: an
                // active override locks both buttons, and mute only works while the record button
                // shows Record.
                btnRec.Enabled = !micoverride;
                btnMute.Enabled = (btnRec.State == ButtonToggleControl.ToggleButton.ToggleState.Record) ? !micoverride : false;

                lblChannelNum.Text = GetLocalizedString("STUD_ACT_STS_CHANNEL", "CH") + " " + interpreterNum.ToString("D2");

                STM.Objects.IUser myuob = GetMyUserObject();
                // Assigning txtName.Text raises txtName_TextChanged when the text differs, which
                // publishes it back as my name state.
                txtName.Text = GetParticipantName(myuob);

                if (interpreterNum != 0)
                {
                    // Lists every user on the channel, joined by " - ", each with their language
                    // in parentheses when set, so two users give "NameA (EN) - NameB"; a channel
                    // with no entries shows the empty-channel text.
                    List<STSUser> users = FindInterpretersAt(listInterpreters, interpreterNum);

                    if (users != null)
                    {
                        string str = "";
                        for (int i = 0; i < users.Count; i++)
                        {
                            str += GetParticipantName(users[i].user) + ((users[i].language != null && !users[i].language.Equals("")) ? " (" + users[i].language + ")" : "");
                            if (i != users.Count - 1)
                                str += " - ";
                        }

                        lblChannelName.Text = str;
                    }
                    else
                        lblChannelName.Text = GetLocalizedString("STUD_ACT_STS_EMPTY_CHANNEL", "Empty channel!");
                }
                else
                    lblChannelName.Text = GetLocalizedString("STUD_ACT_STS_FLOOR", "Floor");

                if (interpreterNum != 0)
                {
                    lblChannelNum.ForeColor = Color.Black;
                    lblChannelName.ForeColor = Color.Black;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Asks the state manager for my user object on every call; null without stm.
        /// </summary>
        private STM.Objects.IUser GetMyUserObject()
        {
            if (stm == null)
                return null;

            STM.Objects.IUser myuob = null;
            stm.WhoAmI(ref myuob);

            return myuob;
        }

        /// <summary>
        /// Drives the player between StartAttention and StartIdle: while enabled, any of recording,
        /// micoverride or dualonair means attention, otherwise idle, and when not enabled it is
        /// always idle. playerrecording holds the last state sent, so an event goes out only on a
        /// transition; the returned error code is not read.
        /// </summary>
        private void UpdatePlayerRecordingState()
        {
            try
            {
                if (stm != null)
                {
                    if (ActivityState == MainState.Enabled)
                    {
                        if (recording || micoverride || dualonair)
                        {
                            // Only set player state when needed (no state change)
                            if (!playerrecording)
                            {
                                NCommon.TError err = 0;
                                stm.PlayerOperationsInterface.EventCall(NCommon.TEventCall.StartAttention, ref err, 0);

                                playerrecording = true;
                            }
                        }
                        else
                        {
                            // Only set player state when needed (no state change)
                            if (playerrecording)
                            {
                                NCommon.TError err = 0;
                                stm.PlayerOperationsInterface.EventCall(NCommon.TEventCall.StartIdle, ref err, 0);

                                playerrecording = false;
                            }
                        }
                    }
                    else
                    {
                        // Only set player state when needed (no state change)
                        if (playerrecording)
                        {
                            NCommon.TError err = 0;
                            stm.PlayerOperationsInterface.EventCall(NCommon.TEventCall.StartIdle, ref err, 0);

                            playerrecording = false;
                        }

                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Any user's name change refreshes the GUI on the UI thread, because my name box and the
        /// channel label both show participant names.
        /// </summary>
        private void UserNameChanged(STM.Objects.IClassRoom classroom, STM.Objects.IUser user, string name, STM.Objects.IStateList states, STM.Enums.StateOperation operation)
        {
            try
            {
                if (InvokeRequired)
                {
                    Invoke(new Action<STM.Objects.IClassRoom, STM.Objects.IUser, string, STM.Objects.IStateList, STM.Enums.StateOperation>(UserNameChanged), classroom, user, name, states, operation);
                    return;
                }
                UpdateGUI();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// For an interpreter this tracks who receives my audio: each Add or removal of one of my
        /// audio properties whose value is a user adds or drops that listener, and the mic mute is
        /// then reapplied to all of them. Non-null values that are not users throw
        /// InvalidCastException and are ignored. For other roles the listener list is emptied, and
        /// a delegate's own audio changes reapply its record status.
        /// </summary>
        private void UserAudioChanged(STM.Objects.IClassRoom classroom, STM.Objects.IUser user, string name, STM.Objects.IStateList states, STM.Enums.StateOperation operation)
        {
            try
            {
                STM.Objects.IUser myuob = GetMyUserObject();

                if (myrole == Role.Interpreter)
                {
                    if (!user.Equals(myuob)) return;

                    //Only my Audio on my classroom always 0
                    //Check ALL my referenced audio in the Session! SessionList+UserList
                    //Handle single Audio Reference, or Audio Reference Array
                    try
                    {
                        STM.Objects.IUser userTarget = (STM.Objects.IUser)states.Value;
                        if (userTarget != null)
                        {
                            if (operation == STM.Enums.StateOperation.Add)
                            {
                                listListeners.Add(userTarget);
                            }
                            else
                            {
                                listListeners.Remove(userTarget);
                            }

                            SetMyInterpreterSesMicMute(!recording && !micoverride);
                        }
                    }
                    catch (InvalidCastException)
                    {
                    }
                }
                else
                {
                    listListeners.Clear();

                    if (myrole == Role.Delegate)
                    {
                        if (!user.Equals(myuob)) return;

                        SetDelegateRecStatus(recording);
                    }
                }
            }
            catch (Exception) { }
        }

        private void SetMyInterpreterSesMicMute(bool mute)
        {
            try
            {
                if ((myrole != Role.Interpreter) || (myinterpses == null))
                    return;

                STM.Objects.IUser myuob = GetMyUserObject();

                foreach (STM.Objects.IUser itmpListener in listListeners)
                {
                    SetMyMicMute(myuob, itmpListener, mute);
                }
                
                SetMyMicMute(myuob, myinterpses, mute);
            }
            catch (Exception)
            {
                return;
            }
        }

        /*************************************************
        * Button Events and Magic
        *************************************************/
        public void SetCommand(CommandType cmd)
        {
            // Maps external commands onto ActivityState; other command values leave the state
            // unchanged.
            try
            {
                switch (cmd)
                {
                    case CommandType.Enable:
                        ActivityState = MainState.Enabled;
                        break;
                    case CommandType.Disable:
                        ActivityState = MainState.Disabled;
                        break;
                    case CommandType.Pause:
                        ActivityState = MainState.Paused;
                        break;
                }
            }
            catch (Exception) { }
        }

        /*************************************************
        * Control Build functions
        *************************************************/

        private void btnIntpPrev_EventButton(object sender, ButtonControl.MyEventArgs e)
        {
            // Moves to the nearest higher channel: among valid interpreters not on my own channel,
            // it picks the smallest positive interpNum - interpreterNum. Example: channels 1, 3, 5
            // with mine 3, while hearing 1, gives 5. From the floor it picks the lowest channel,
            // and with no higher channel nothing changes.
            STSUser usr = null;
            int df = int.MaxValue;
            bool found = false;
            for (int i = 0; i < listInterpreters.Count; i++)
            {
                if (IsValidInterpreter(listInterpreters[i]) && listInterpreters[i].interpNum != myinterpnum)
                {
                    int thisdf = listInterpreters[i].interpNum - interpreterNum;

                    // If we're not listening to this interpreter
                    if (thisdf != 0)
                    {
                        // But the interpreter is at a higher value
                        if (thisdf >= 0)
                            if (thisdf < df)
                            {
                                df = thisdf;
                                usr = listInterpreters[i];
                                found = true;
                            }
                    }
                }
            }

            if (found)
                SetListeningChannel(usr);
        }

        /// <summary>
        /// Moves to the nearest lower channel: the smallest positive interpreterNum - interpNum
        /// among valid interpreters not on my channel. On the floor it does nothing; when no lower
        /// channel exists usr stays null and SetListeningChannel(null) returns me to the floor.
        /// Example: channels 2, 3, 6 with mine 3, hearing 6 gives 2, and hearing 2 gives the floor.
        /// </summary>
        private void btnIntpNext_EventButton(object sender, ButtonControl.MyEventArgs e)
        {
            if (interpreterNum == 0)
                return;

            STSUser usr = null;
            int df = int.MaxValue;

            for (int i = 0; i < listInterpreters.Count; i++)
            {
                if (IsValidInterpreter(listInterpreters[i]) && listInterpreters[i].interpNum != myinterpnum)
                {
                    int thisdf = interpreterNum - listInterpreters[i].interpNum;

                    // If we're not listening to this interpreter
                    if (thisdf != 0)
                    {
                        // But the interpreter is at equal or lower value
                        if (thisdf >= 0)
                            if (thisdf < df)
                            {
                                df = thisdf;
                                usr = listInterpreters[i];
                            }
                    }
                }
            }

            SetListeningChannel(usr);
        }

        /// <summary>
        /// Publishes every edit of the name box as my name state, visible to all; nothing is sent
        /// before stm and a classroom are known.
        /// </summary>
        private void txtName_TextChanged(object sender, EventArgs e)
        {
            SetMyState("name", txtName.Text);
        }

        /// <summary>
        /// Publishes every edit of the language box as my language state, which other clients show
        /// beside my name on their channel label.
        /// </summary>
        private void txtLanguage_TextChanged(object sender, EventArgs e)
        {
            SetMyState(STMStates.STSInterpreterLanquage, txtLanguage.Text);
        }

        private void btnMute_EventMouse(object sender, ButtonControl.MyMouseEventArgs e)
        {
            if ((btnRec.State == ButtonToggleControl.ToggleButton.ToggleState.Record) && (myrole == Role.Interpreter))
            {
                bool oldrec = recording;

                if (e.Event == ButtonControl.EventTypeButton.EventMouseDown)
                {
                    recording = false;
                    UpdateGUI(true);
                    UpdatePlayerRecordingState();
                }
                else if (e.Event == ButtonControl.EventTypeButton.EventMouseUp)
                {
                    recording = true;
                    UpdateGUI(true);
                    UpdatePlayerRecordingState();
                }

                if (oldrec != recording)
                    SetMyInterpreterSesMicMute(!recording && !micoverride);
            }
        }

        /// <summary>
        /// For an interpreter, EventUp takes me off air and EventDown puts me on air; on a real
        /// change the button is disabled, the mic mute is reapplied and my OnAir state is
        /// published, and its echo in UserInterpreterOnAirChanged re-enables the button. For a
        /// delegate, the mic mute under the delegate session is set directly and recording is
        /// updated; other roles are ignored.
        /// </summary>
        private void btnRec_EventButton(object sender, ButtonToggleControl.MyEventArgs e)
        {
            if (myrole == Role.Interpreter)
            {
                bool oldrec = recording;

                if (e.Event == ButtonToggleControl.EventTypeButton.EventUp)
                {
                    recording = false;
                    UpdateGUI(true);
                    UpdatePlayerRecordingState();
                }
                else if (e.Event == ButtonToggleControl.EventTypeButton.EventDown)
                {
                    recording = true;
                    UpdateGUI(true);
                    UpdatePlayerRecordingState();
                }

                if (oldrec != recording)
                {
                    btnRec.Enabled = false;
                    SetMyInterpreterSesMicMute(!recording && !micoverride);
                    SetMyState(STMStates.STSInterpreterOnAir, recording);
                }
            }
            else if (myrole == Role.Delegate)
            {
                if (e.Event == ButtonToggleControl.EventTypeButton.EventUp)
                {
                    if (delegateSes != null)
                        SetSessionAudioPropertiesForDelegate(delegateSes.SessionId, CMCCommon.CMCCommonDefs.CMC_AUDIO_MIC_MUTE, true);
                    recording = false;
                    UpdateGUI(true);
                    UpdatePlayerRecordingState();
                }
                else if (e.Event == ButtonToggleControl.EventTypeButton.EventDown)
                {
                    if (delegateSes != null)
                        SetSessionAudioPropertiesForDelegate(delegateSes.SessionId, CMCCommon.CMCCommonDefs.CMC_AUDIO_MIC_MUTE, false);
                    recording = true;
                    UpdateGUI(true);
                    UpdatePlayerRecordingState();
                }
            }
        }

        private void Presetdowntimer_Tick(object sender, EventArgs e)
        {
            presetdowntimer.Stop();
            presetdown = false;

            if (btnPreset1.State == ButtonControl.EventTypeButton.EventMouseDown)
            {
                presets[1] = interpreterNum;
                SetControlImageForPreset(btnPreset1, true, 1, FindInterpretersAt(listInterpreters, interpreterNum));
            }

            if (btnPreset2.State == ButtonControl.EventTypeButton.EventMouseDown)
            {
                presets[2] = interpreterNum;
                SetControlImageForPreset(btnPreset2, true, 2, FindInterpretersAt(listInterpreters, interpreterNum));
            }

            if (btnPreset3.State == ButtonControl.EventTypeButton.EventMouseDown)
            {
                presets[3] = interpreterNum;
                SetControlImageForPreset(btnPreset3, true, 3, FindInterpretersAt(listInterpreters, interpreterNum));
            }
        }

        private void btnPreset0_EventButton(object sender, ButtonControl.MyEventArgs e)
        {
            if (e.Event == ButtonControl.EventTypeButton.EventDown)
                if (interpreterNum != presets[0])
                    SetListeningChannel(FindValidInterpreter(FindInterpretersAt(listInterpreters, presets[0])));
        }

        /// <summary>
        /// Switches to the stored channel unless already on it; a channel whose interpreters are
        /// gone or invalid resolves to null and so to the floor.
        /// </summary>
        private void btnPreset1_EventButton(object sender, ButtonControl.MyEventArgs e)
        {
            if (e.Event == ButtonControl.EventTypeButton.EventDown)
                if (interpreterNum != presets[1])
                    SetListeningChannel(FindValidInterpreter(FindInterpretersAt(listInterpreters, presets[1])));
        }

        private void btnPreset2_EventButton(object sender, ButtonControl.MyEventArgs e)
        {
            if (e.Event == ButtonControl.EventTypeButton.EventDown)
                if (interpreterNum != presets[2])
                    SetListeningChannel(FindValidInterpreter(FindInterpretersAt(listInterpreters, presets[2])));
        }

        private void btnPreset3_EventButton(object sender, ButtonControl.MyEventArgs e)
        {
            if (e.Event == ButtonControl.EventTypeButton.EventDown)
                if (interpreterNum != presets[3])
                    SetListeningChannel(FindValidInterpreter(FindInterpretersAt(listInterpreters, presets[3])));
        }

        /// <summary>
        /// Preset 0 has no hold handling, so its channel is never reassigned.
        /// </summary>
        private void btnPreset0_EventMouse(object sender, ButtonControl.MyMouseEventArgs e)
        {
        }

        private void btnPreset1_EventMouse(object sender, ButtonControl.MyMouseEventArgs e)
        {
            IsHoldingButton(e);
        }

        private void btnPreset2_EventMouse(object sender, ButtonControl.MyMouseEventArgs e)
        {
            IsHoldingButton(e);
        }

        private void btnPreset3_EventMouse(object sender, ButtonControl.MyMouseEventArgs e)
        {
            IsHoldingButton(e);
        }

        /// <summary>
        /// The three holdable presets share one flag and one timer: the first mouse down starts the
        /// timer, further downs while held do not restart it, and any mouse up clears the flag and
        /// cancels it, so only an uninterrupted hold reaches Presetdowntimer_Tick.
        /// </summary>
        private void IsHoldingButton(ButtonControl.MyMouseEventArgs e)
        {
            if (e.Event == ButtonControl.EventTypeButton.EventMouseDown)
            {
                if (presetdown == false)
                {
                    presetdown = true;
                    presetdowntimer.Stop();
                    presetdowntimer.Start();
                }
            }
            else if (e.Event == ButtonControl.EventTypeButton.EventMouseUp)
            {
                presetdown = false;
                presetdowntimer.Stop();
            }
        }

        /*************************************************
        * CControl Interface
        *************************************************/

        public MainState ActivityState
        {
            // Public read of the activity state; it is written only inside this class, through
            // SetCommand and the constructor.
            get { return mainstate; }
            // Every assignment runs the matching Enable, Disable or Pause helper even when the
            // state is unchanged, but OnActivityStateChanged is raised only on a real change.
            private set
            {
                MainState oldstate = mainstate;
                mainstate = value;
                bool changed = !(oldstate == mainstate);

                switch (mainstate)
                {
                    case MainState.Enabled:
                        EnableSTS();
                        break;
                    case MainState.Disabled:
                        DisableSTS();
                        break;
                    case MainState.Paused:
                        PauseSTS();
                        break;
                }

                if (changed)
                    if (OnActivityStateChanged != null)
                        OnActivityStateChanged(mainstate);
            }
        }

        /// <summary>
        /// Applies four images, in the order the constructor passes them (UP, HOVER, DOWN, DISABLED
        /// files), to the control chosen by control; the record button takes the toggle path and
        /// unknown values change nothing.
        /// </summary>
        public void SetControlImage(ControlType control, Image i1, Image i2, Image i3, Image i4)
        {
            try
            {
                ButtonControl.Button btn = null;
                ButtonToggleControl.ToggleButton tgl = null;

                switch (control)
                {
                    case ControlType.ButtonInterpreterPrev:
                        btn = btnIntpPrev;
                        break;
                    case ControlType.ButtonInterpreterNext:
                        btn = btnIntpNext;
                        break;
                    case ControlType.Preset0:
                        btn = btnPreset0;
                        break;
                    case ControlType.Preset1:
                        btn = btnPreset1;
                        break;
                    case ControlType.Preset2:
                        btn = btnPreset2;
                        break;
                    case ControlType.Preset3:
                        btn = btnPreset3;
                        break;
                    case ControlType.ButtonRecord:
                        tgl = btnRec;
                        break;
                    case ControlType.ButtonMute:
                        btn = btnMute;
                        break;
                    default:
                        btn = null;
                        break;
                }
                SetButtonImages(i1, i2, i3, i4, btn, tgl);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// A plain button takes the four images in order, is resized to the first one and gets
        /// disabled painting switched on. The toggle takes eight slots, the four images followed by
        /// i3, i2, i1, i4, and is also resized to i1. Exceptions are swallowed.
        /// </summary>
        private static void SetButtonImages(Image i1, Image i2, Image i3, Image i4, ButtonControl.Button btn, ButtonToggleControl.ToggleButton tgl)
        {
            try
            {
                if (btn != null)
                {
                    Image[] tmp = new Image[4] { i1, i2, i3, i4 };
                    btn.SetImages(tmp);
                    btn.Size = new Size(i1.Width, i1.Height);
                    btn.SetProperty(ButtonControl.ButtonProperty.PropertyPaintDisabled, true);
                }

                if (tgl != null)
                {
                    Image[] tmp = new Image[8] { i1, i2, i3, i4, i3, i2, i1, i4 };
                    tgl.SetButtonImage(tmp);
                    tgl.Size = new Size(i1.Width, i1.Height);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Moves the control to point before showing it.
        /// </summary>
        public void Show(Point point)
        {
            Location = point;
            Show();
        }

        /// <summary>
        /// Null is ignored; otherwise the control takes the image as background and exactly its
        /// size.
        /// </summary>
        public void SetBackgroundImage(Image image)
        {
            if (image == null)
                return;
            BackgroundImage = image;
            Size = new Size(image.Width, image.Height);
        }

        /*************************************************
    * User and classroom Helper Functions
    *************************************************/
        //Return actual object interface for the specified user
        private STM.Objects.IUser GetUserFromClassroom(STM.Objects.IClassRoom c, STM.Objects.IUser u)
        {
            // Re-reads the classroom by name from the current stm and returns that room's
            // interface for u; null when the room is gone or any lookup throws, including when stm
            // is null.
            try
            {
                STM.Objects.IClassRoom classroom = stm.ClassRoomListInterface.GetClassRoomInterface(c.Name);
                if (classroom != null)
                {
                    return classroom.UserListInterface.GetUserInterface(u);
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The participant getters read one property of the user's state in my classroom and return
        /// an empty string or a neutral value when there is no classroom or the user cannot be
        /// found.
        /// </summary>
        private string GetParticipantName(STM.Objects.IUser usr)
        {
            if (myclassroom == null) return "";
            usr = GetUserFromClassroom(myclassroom, usr);
            if (usr == null) return "";
            return (string)usr.StateListInterface.GetProperty("name");
        }

        private string GetParticipantLanguage(STM.Objects.IUser usr)
        {
            if (myclassroom == null) return "";
            usr = GetUserFromClassroom(myclassroom, usr);
            if (usr == null) return "";
            return (string)usr.StateListInterface.GetProperty(STMStates.STSInterpreterLanquage);
        }

        /// <summary>
        /// Unlike the other getters, this returns null without a classroom but an empty string when
        /// the user is missing; InterpreterChanged refetches the session only while it is null, and
        /// IsValidInterpreter accepts an empty string.
        /// </summary>
        private string GetParticipantInterpreterSession(STM.Objects.IUser usr)
        {
            if (myclassroom == null) return null;
            usr = GetUserFromClassroom(myclassroom, usr);
            if (usr == null) return "";
            return (string)usr.StateListInterface.GetProperty(STMStates.STSInterpreterSession);
        }

        /// <summary>
        /// A missing role property maps to None, and a present one is cast straight to Role.
        /// </summary>
        private Role GetParticipantRole(STM.Objects.IUser usr)
        {
            if (myclassroom == null) return Role.None;
            usr = GetUserFromClassroom(myclassroom, usr);
            if (usr == null) return Role.None;
            object rl = usr.StateListInterface.GetProperty(STMStates.STSRole);

            if (rl == null)
                return Role.None;

            return (Role)rl;
        }

        /// <summary>
        /// A missing number maps to 0, the floor value, which UserInterpreterOnAirChanged compares
        /// against my own channel.
        /// </summary>
        private int GetParticipantInterpreterNum(STM.Objects.IUser usr)
        {
            if (myclassroom == null) return 0;
            usr = GetUserFromClassroom(myclassroom, usr);
            if (usr == null) return 0;
            object num = usr.StateListInterface.GetProperty(STMStates.STSInterpreterNum);

            if (num == null)
                return 0;

            return (int)num;
        }

        /// <summary>
        /// Publishes one property of my user in my classroom, marked visible to all, for name,
        /// language and on-air state; nothing is sent without stm or a classroom.
        /// </summary>
        private void SetMyState(string name, object value)
        {
            if (stm == null)
                return;

            if (myclassroom == null) return;
            STM.Objects.IUser myuob = GetMyUserObject();
            STM.Objects.PropertyBag p = new STM.Objects.PropertyBag();
            p.Add(name, value);
            p.VisibleToAll = true;
            stm.CommonOperationsInterface.SetState(myclassroom, myuob, p);
        }

        /// <summary>
        /// Removes one property of my user from my classroom; the bag carries the name with a null
        /// value.
        /// </summary>
        private void RemoveMyState(string name)
        {
            if (stm == null)
                return;

            if (myclassroom == null) return;
            STM.Objects.IUser myuob = GetMyUserObject();
            STM.Objects.PropertyBag p = new STM.Objects.PropertyBag();
            p.Add(name, null);
            p.VisibleToAll = true;
            stm.CommonOperationsInterface.RemoveState(myclassroom, myuob, p);
        }

        /// <summary>
        /// Opens a unicast monitor link from src to dst in my classroom. Both sides get the same
        /// stream settings, including the "STSHack" property, and only the destination carries the
        /// mic mute from mutedst and a muted speaker. SetListeningChannel passes false for the
        /// floor and true for interpreter channels.
        /// </summary>
        private void StartMonitoring(STM.Objects.IItem src, STM.Objects.IItem dst, bool mutedst)
        {
            STM.Objects.PropertyBag srcpb = new STM.Objects.PropertyBag();
            srcpb.SetProperty("STSHack", 1);
            srcpb.SetProperty(CMCCommon.CMCCommonDefs.CMC_AUDIO_CONNECTION_TYPE, "UNICAST");
            srcpb.SetProperty(CMCCommon.CMCCommonDefs.CMC_AUDIO_STREAM_LOOPBACK, 0);
            srcpb.SetProperty(CMCCommon.CMCCommonDefs.CMC_AUDIO_STREAM_CAPTURE_DEVICE, 1);
            STM.Objects.PropertyBag dstpb = new STM.Objects.PropertyBag();
            dstpb.SetProperty("STSHack", 1);
            dstpb.SetProperty(CMCCommon.CMCCommonDefs.CMC_AUDIO_CONNECTION_TYPE, "UNICAST");
            dstpb.SetProperty(CMCCommon.CMCCommonDefs.CMC_AUDIO_STREAM_LOOPBACK, 0);
            dstpb.SetProperty(CMCCommon.CMCCommonDefs.CMC_AUDIO_STREAM_CAPTURE_DEVICE, 1);
            dstpb.SetProperty(CMCCommon.CMCCommonDefs.CMC_AUDIO_MIC_MUTE, mutedst);
            dstpb.SetProperty(CMCCommon.CMCCommonDefs.CMC_AUDIO_SPEAKER_MUTE, true);
            stm.AudioOperationsInterface.Monitor(myclassroom, src, dst, srcpb, dstpb);
        }

        /// <summary>
        /// Starts audio on my own interpreter session, with recording routed to the student channel
        /// and the mic muted, so nothing goes out until a later mute change.
        /// </summary>
        private void StartInterpreterGroupAudio(STM.Objects.ISession dst)
        {
            STM.Objects.PropertyBag pb = new STM.Objects.PropertyBag();
            pb.SetProperty(CMCCommon.CMCCommonDefs.CMC_AUDIO_STREAM_LOOPBACK, 0);
            pb.SetProperty(CMCCommon.CMCCommonDefs.CMC_AUDIO_STREAM_CAPTURE_DEVICE, 1);
            pb.SetProperty(CMCCommon.CMCCommonDefs.CMC_AUDIO_RECORD_TO, CMCCommon.CMCCommonDefs.CMC_AUDIO_RECORD_TO_STUDENT_CH);
            pb.SetProperty(CMCCommon.CMCCommonDefs.CMC_AUDIO_MIC_MUTE, true);
            stm.AudioOperationsInterface.StartAudio(myclassroom, dst, pb);
        }

        /// <summary>
        /// Changes only the mic mute of the existing audio link between src and dst.
        /// </summary>
        private void SetMyMicMute(STM.Objects.IItem src, STM.Objects.IItem dst, bool mute)
        {
            STM.Objects.PropertyBag pb = new STM.Objects.PropertyBag();
            pb.SetProperty(CMCCommon.CMCCommonDefs.CMC_AUDIO_MIC_MUTE, mute);
            stm.AudioOperationsInterface.SetProperties(myclassroom, src, dst, pb, STM.Enums.UtilPropertySetType.SetPropertyOfAudio);
        }

        /// <summary>
        /// Ends the src-to-dst link and does nothing when either end is null, for example when a
        /// channel's session can no longer be found.
        /// </summary>
        private void EndMonitoring(STM.Objects.IItem src, STM.Objects.IItem dst)
        {
            if (src != null && dst != null)
            {
                stm.AudioOperationsInterface.EndAudio(myclassroom, src, dst);
            }
        }

        /// <summary>
        /// Ends all audio of a session; a null session is skipped.
        /// </summary>
        private void EndGroupAudio(STM.Objects.ISession ses)
        {
            if (ses != null)
            {
                stm.AudioOperationsInterface.EndAudio(myclassroom, ses);
            }
        }

        /// <summary>
        /// Sets one audio property on my link to delegateSes, which SetListeningChannel uses for a
        /// delegate's mic and speaker mutes; nothing happens while that session is unknown.
        /// </summary>
        private void SetMySessionAudioProperties(string prop, object val)
        {
            if (delegateSes == null) return;
            STM.Objects.IUser myuob = GetMyUserObject();
            STM.Objects.PropertyBag props = new STM.Objects.PropertyBag();
            props.SetProperty(prop, val);
            stm.AudioOperationsInterface.SetProperties(myclassroom, myuob, delegateSes, props, STM.Enums.UtilPropertySetType.SetPropertyOfAudio);
        }

        /// <summary>
        /// Same as above for a session looked up by id; nothing happens when it is not found.
        /// </summary>
        private void SetSessionAudioProperties(string sessionid, string prop, object val)
        {
            STM.Objects.ISession s = FindSession(sessionid);
            if (s == null) return;
            STM.Objects.IUser myuob = GetMyUserObject();
            STM.Objects.PropertyBag props = new STM.Objects.PropertyBag();
            props.SetProperty(prop, val);
            stm.AudioOperationsInterface.SetProperties(myclassroom, myuob, s, props, STM.Enums.UtilPropertySetType.SetPropertyOfAudio);
        }

        /// <summary>
        /// Like SetSessionAudioProperties, but through SetAudioPropertiesUnderSession, which takes
        /// the session before the user; used for a delegate's record mute.
        /// </summary>
        private void SetSessionAudioPropertiesForDelegate(string sessionid, string prop, object val)
        {
            STM.Objects.ISession s = FindSession(sessionid);
            if (s == null) return;
            STM.Objects.IUser myuob = GetMyUserObject();
            STM.Objects.PropertyBag props = new STM.Objects.PropertyBag();
            props.SetProperty(prop, val);
            stm.AudioOperationsInterface.SetAudioPropertiesUnderSession(myclassroom, s, myuob, props);
        }

        /*************************************************
        * Activity helper functions functions
        *************************************************/

        /* This function is called when the activity is Enabled */
        private void EnableSTS()
        {
            // Entering Enabled, on the UI thread: it refreshes my name, puts the toggle to its
            // off-air face and selects the floor in Start mode, which for an interpreter also
            // starts the own group audio. Each known entry is then replayed through
            // InterpreterChanged, which fills in missing sessions and drops entries with number 0
            // and role None.
            try
            {
                if (InvokeRequired)
                {
                    Invoke(new Action(EnableSTS));
                    return;
                }

                STM.Objects.IUser myuob = GetMyUserObject();
                txtName.Text = GetParticipantName(myuob);
                btnRec.State = ButtonToggleControl.ToggleButton.ToggleState.RecordForbidden;
                SetListeningChannel(null, ListeningMode.Start);

                foreach (STSUser itmp in listInterpreters)
                {
                    InterpreterChanged(itmp.user, itmp.interpNum, itmp.role);
                }

                UpdateGUI();
                UpdatePlayerRecordingState();
            }
            catch (Exception) { }
        }

        /* This function is called when the activity is Disabled */
        private void DisableSTS()
        {
            // Clears all presets and the images of presets 1 to 3, puts the record button to
            // RecordForbidden and clears recording and dual on-air, then tears down all audio, an
            // interpreter's group audio included. ActivityState is already Disabled at this point,
            // so the player is sent to idle, and my OnAir property is removed from the room last.
            try
            {
                // This call is just to clean up presets from other sessions
                for (int i = 0; i < 4; i++)
                {
                    presets[i] = 0;
                }
                SetControlImageForPreset(btnPreset1, false, 1);
                SetControlImageForPreset(btnPreset2, false, 2);
                SetControlImageForPreset(btnPreset3, false, 3);

                btnRec.State = ButtonToggleControl.ToggleButton.ToggleState.RecordForbidden;
                recording = false;
                dualonair = false;
                StopListening();
                UpdateGUI();
                UpdatePlayerRecordingState();
                RemoveMyState(STMStates.STSInterpreterOnAir);
            }
            catch (Exception) { }
        }

        /* This function is called when the activity is Paused */
        private void PauseSTS()
        {
            /* Nothing to be done on this control when pausing*/
        }

        /*************************************************
        * Helper functions
        *************************************************/

        /* Get the right resource file on this DLL */
        System.IO.Stream GetEmbeddedResource(string resname)
        {
            // Returns the first manifest resource of this assembly whose full name ends with
            // resname, so callers pass only the folder-and-file tail; null when nothing matches.
            string[] resnames = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceNames();
            for (int i = 0; i < resnames.Length; i++)
            {
                if (resnames[i].EndsWith(resname))
                    return System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resnames[i]);
            }
            return null;
        }

        /// <summary>
        /// components is disposed when present, and base.Dispose also disposes the child controls
        /// held in Controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates and lays out the child controls and wires their handlers. picLedOn and picLedOff
        /// share one location and start hidden, and UpdateGUI shows at most one of them. The button
        /// images set here are replaced at runtime by the constructor's SetControlImage calls.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(STSView));
            this.lblChannelNum = new System.Windows.Forms.Label();
            this.lblChannelName = new System.Windows.Forms.Label();
            this.lblLanguage = new System.Windows.Forms.Label();
            this.txtLanguage = new System.Windows.Forms.TextBox();
            this.txtName = new System.Windows.Forms.TextBox();
            this.lblName = new System.Windows.Forms.Label();
            this.picLedOn = new System.Windows.Forms.PictureBox();
            this.picLedOff = new System.Windows.Forms.PictureBox();
            this.btnMute = new ButtonControl.Button();
            this.btnRec = new ButtonToggleControl.ToggleButton();
            this.btnPreset3 = new ButtonControl.Button();
            this.btnPreset2 = new ButtonControl.Button();
            this.btnPreset1 = new ButtonControl.Button();
            this.btnPreset0 = new ButtonControl.Button();
            this.btnIntpNext = new ButtonControl.Button();
            this.btnIntpPrev = new ButtonControl.Button();
            this.lblRole = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.picLedOn)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.picLedOff)).BeginInit();
            this.SuspendLayout();
            // 
            // lblChannelNum
            // 
            this.lblChannelNum.AutoSize = true;
            this.lblChannelNum.BackColor = System.Drawing.Color.Transparent;
            this.lblChannelNum.Location = new System.Drawing.Point(26, 78);
            this.lblChannelNum.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.lblChannelNum.Name = "lblChannelNum";
            this.lblChannelNum.Size = new System.Drawing.Size(37, 13);
            this.lblChannelNum.TabIndex = 6;
            this.lblChannelNum.Text = "CH 00";
            // 
            // lblChannelName
            // 
            this.lblChannelName.AutoSize = true;
            this.lblChannelName.BackColor = System.Drawing.Color.Transparent;
            this.lblChannelName.Location = new System.Drawing.Point(65, 78);
            this.lblChannelName.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.lblChannelName.Name = "lblChannelName";
            this.lblChannelName.Size = new System.Drawing.Size(30, 13);
            this.lblChannelName.TabIndex = 9;
            this.lblChannelName.Text = "Floor";
            // 
            // lblLanguage
            // 
            this.lblLanguage.AutoSize = true;
            this.lblLanguage.BackColor = System.Drawing.Color.Transparent;
            this.lblLanguage.Location = new System.Drawing.Point(229, 26);
            this.lblLanguage.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.lblLanguage.Name = "lblLanguage";
            this.lblLanguage.Size = new System.Drawing.Size(55, 13);
            this.lblLanguage.TabIndex = 10;
            this.lblLanguage.Text = "Language";
            // 
            // txtLanguage
            // 
            this.txtLanguage.Location = new System.Drawing.Point(232, 40);
            this.txtLanguage.Margin = new System.Windows.Forms.Padding(2);
            this.txtLanguage.Name = "txtLanguage";
            this.txtLanguage.Size = new System.Drawing.Size(81, 20);
            this.txtLanguage.TabIndex = 11;
            this.txtLanguage.Tag = "gg";
            this.txtLanguage.TextChanged += new System.EventHandler(this.txtLanguage_TextChanged);
            // 
            // txtName
            // 
            this.txtName.Location = new System.Drawing.Point(125, 40);
            this.txtName.Margin = new System.Windows.Forms.Padding(2);
            this.txtName.Name = "txtName";
            this.txtName.Size = new System.Drawing.Size(102, 20);
            this.txtName.TabIndex = 13;
            this.txtName.TextChanged += new System.EventHandler(this.txtName_TextChanged);
            // 
            // lblName
            // 
            this.lblName.AutoSize = true;
            this.lblName.BackColor = System.Drawing.Color.Transparent;
            this.lblName.Location = new System.Drawing.Point(122, 26);
            this.lblName.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.lblName.Name = "lblName";
            this.lblName.Size = new System.Drawing.Size(35, 13);
            this.lblName.TabIndex = 12;
            this.lblName.Text = "Name";
            // 
            // picLedOn
            // 
            this.picLedOn.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(209)))), ((int)(((byte)(229)))), ((int)(((byte)(246)))));
            this.picLedOn.Image = ((System.Drawing.Image)(resources.GetObject("picLedOn.Image")));
            this.picLedOn.Location = new System.Drawing.Point(194, 115);
            this.picLedOn.Margin = new System.Windows.Forms.Padding(2);
            this.picLedOn.Name = "picLedOn";
            this.picLedOn.Size = new System.Drawing.Size(16, 16);
            this.picLedOn.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.picLedOn.TabIndex = 15;
            this.picLedOn.TabStop = false;
            this.picLedOn.Visible = false;
            // 
            // picLedOff
            // 
            this.picLedOff.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(209)))), ((int)(((byte)(229)))), ((int)(((byte)(246)))));
            this.picLedOff.Image = ((System.Drawing.Image)(resources.GetObject("picLedOff.Image")));
            this.picLedOff.Location = new System.Drawing.Point(194, 115);
            this.picLedOff.Margin = new System.Windows.Forms.Padding(2);
            this.picLedOff.Name = "picLedOff";
            this.picLedOff.Size = new System.Drawing.Size(16, 16);
            this.picLedOff.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.picLedOff.TabIndex = 16;
            this.picLedOff.TabStop = false;
            this.picLedOff.Visible = false;
            // 
            // btnMute
            // 
            this.btnMute.BackColor = System.Drawing.Color.Transparent;
            this.btnMute.ButtonImage = null;
            this.btnMute.ButtonText = "";
            this.btnMute.ColorizeWith = System.Drawing.Color.Empty;
            this.btnMute.Location = new System.Drawing.Point(250, 134);
            this.btnMute.Margin = new System.Windows.Forms.Padding(2);
            this.btnMute.Name = "btnMute";
            this.btnMute.Size = new System.Drawing.Size(55, 25);
            this.btnMute.State = ButtonControl.EventTypeButton.EventUp;
            this.btnMute.TabIndex = 14;
            this.btnMute.Tooltip = "";
            this.btnMute.Visible = false;
            this.btnMute.EventMouse += new ButtonControl.MyMouseEventHandler(this.btnMute_EventMouse);
            // 
            // btnRec
            // 
            this.btnRec.BackColor = System.Drawing.Color.Transparent;
            this.btnRec.ButtonText = "";
            this.btnRec.Location = new System.Drawing.Point(158, 134);
            this.btnRec.Margin = new System.Windows.Forms.Padding(2);
            this.btnRec.Name = "btnRec";
            this.btnRec.Size = new System.Drawing.Size(79, 22);
            this.btnRec.State = ButtonToggleControl.ToggleButton.ToggleState.RecordForbidden;
            this.btnRec.TabIndex = 7;
            this.btnRec.Visible = false;
            this.btnRec.EventButton += new ButtonToggleControl.MyEventHandler(this.btnRec_EventButton);
            // 
            // btnPreset3
            // 
            this.btnPreset3.BackColor = System.Drawing.Color.Transparent;
            this.btnPreset3.ButtonImage = null;
            this.btnPreset3.ButtonText = "";
            this.btnPreset3.ColorizeWith = System.Drawing.Color.Empty;
            this.btnPreset3.Location = new System.Drawing.Point(268, 186);
            this.btnPreset3.Margin = new System.Windows.Forms.Padding(2);
            this.btnPreset3.Name = "btnPreset3";
            this.btnPreset3.Size = new System.Drawing.Size(85, 18);
            this.btnPreset3.State = ButtonControl.EventTypeButton.EventUp;
            this.btnPreset3.TabIndex = 5;
            this.btnPreset3.Tooltip = "";
            this.btnPreset3.EventButton += new ButtonControl.MyEventHandler(this.btnPreset3_EventButton);
            this.btnPreset3.EventMouse += new ButtonControl.MyMouseEventHandler(this.btnPreset3_EventMouse);
            // 
            // btnPreset2
            // 
            this.btnPreset2.BackColor = System.Drawing.Color.Transparent;
            this.btnPreset2.ButtonImage = null;
            this.btnPreset2.ButtonText = "";
            this.btnPreset2.ColorizeWith = System.Drawing.Color.Empty;
            this.btnPreset2.Location = new System.Drawing.Point(180, 186);
            this.btnPreset2.Margin = new System.Windows.Forms.Padding(2);
            this.btnPreset2.Name = "btnPreset2";
            this.btnPreset2.Size = new System.Drawing.Size(85, 18);
            this.btnPreset2.State = ButtonControl.EventTypeButton.EventUp;
            this.btnPreset2.TabIndex = 4;
            this.btnPreset2.Tooltip = "";
            this.btnPreset2.EventButton += new ButtonControl.MyEventHandler(this.btnPreset2_EventButton);
            this.btnPreset2.EventMouse += new ButtonControl.MyMouseEventHandler(this.btnPreset2_EventMouse);
            // 
            // btnPreset1
            // 
            this.btnPreset1.BackColor = System.Drawing.Color.Transparent;
            this.btnPreset1.ButtonImage = null;
            this.btnPreset1.ButtonText = "";
            this.btnPreset1.ColorizeWith = System.Drawing.Color.Empty;
            this.btnPreset1.Location = new System.Drawing.Point(92, 186);
            this.btnPreset1.Margin = new System.Windows.Forms.Padding(2);
            this.btnPreset1.Name = "btnPreset1";
            this.btnPreset1.Size = new System.Drawing.Size(85, 18);
            this.btnPreset1.State = ButtonControl.EventTypeButton.EventUp;
            this.btnPreset1.TabIndex = 3;
            this.btnPreset1.Tooltip = "";
            this.btnPreset1.EventButton += new ButtonControl.MyEventHandler(this.btnPreset1_EventButton);
            this.btnPreset1.EventMouse += new ButtonControl.MyMouseEventHandler(this.btnPreset1_EventMouse);
            // 
            // btnPreset0
            // 
            this.btnPreset0.BackColor = System.Drawing.Color.Transparent;
            this.btnPreset0.ButtonImage = null;
            this.btnPreset0.ButtonText = "";
            this.btnPreset0.ColorizeWith = System.Drawing.Color.Empty;
            this.btnPreset0.Location = new System.Drawing.Point(5, 186);
            this.btnPreset0.Margin = new System.Windows.Forms.Padding(2);
            this.btnPreset0.Name = "btnPreset0";
            this.btnPreset0.Size = new System.Drawing.Size(85, 18);
            this.btnPreset0.State = ButtonControl.EventTypeButton.EventUp;
            this.btnPreset0.TabIndex = 2;
            this.btnPreset0.Tooltip = "";
            this.btnPreset0.EventButton += new ButtonControl.MyEventHandler(this.btnPreset0_EventButton);
            this.btnPreset0.EventMouse += new ButtonControl.MyMouseEventHandler(this.btnPreset0_EventMouse);
            // 
            // btnIntpNext
            // 
            this.btnIntpNext.BackColor = System.Drawing.Color.Transparent;
            this.btnIntpNext.ButtonImage = null;
            this.btnIntpNext.ButtonText = "";
            this.btnIntpNext.ColorizeWith = System.Drawing.Color.Empty;
            this.btnIntpNext.Location = new System.Drawing.Point(46, 92);
            this.btnIntpNext.Margin = new System.Windows.Forms.Padding(2);
            this.btnIntpNext.Name = "btnIntpNext";
            this.btnIntpNext.Size = new System.Drawing.Size(64, 64);
            this.btnIntpNext.State = ButtonControl.EventTypeButton.EventUp;
            this.btnIntpNext.TabIndex = 1;
            this.btnIntpNext.Tooltip = "";
            this.btnIntpNext.EventButton += new ButtonControl.MyEventHandler(this.btnIntpNext_EventButton);
            // 
            // btnIntpPrev
            // 
            this.btnIntpPrev.BackColor = System.Drawing.Color.Transparent;
            this.btnIntpPrev.ButtonImage = null;
            this.btnIntpPrev.ButtonText = "";
            this.btnIntpPrev.ColorizeWith = System.Drawing.Color.Empty;
            this.btnIntpPrev.Location = new System.Drawing.Point(46, 12);
            this.btnIntpPrev.Margin = new System.Windows.Forms.Padding(2);
            this.btnIntpPrev.Name = "btnIntpPrev";
            this.btnIntpPrev.Size = new System.Drawing.Size(64, 64);
            this.btnIntpPrev.State = ButtonControl.EventTypeButton.EventUp;
            this.btnIntpPrev.TabIndex = 0;
            this.btnIntpPrev.Tooltip = "";
            this.btnIntpPrev.EventButton += new ButtonControl.MyEventHandler(this.btnIntpPrev_EventButton);
            // 
            // lblRole
            // 
            this.lblRole.AutoSize = true;
            this.lblRole.BackColor = System.Drawing.Color.Transparent;
            this.lblRole.Font = new System.Drawing.Font("Microsoft Sans Serif", 10.125F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblRole.Location = new System.Drawing.Point(225, 0);
            this.lblRole.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.lblRole.Name = "lblRole";
            this.lblRole.Size = new System.Drawing.Size(0, 17);
            this.lblRole.TabIndex = 17;
            // 
            // STSView
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoSize = true;
            this.BackColor = System.Drawing.Color.Transparent;
            this.Controls.Add(this.lblRole);
            this.Controls.Add(this.picLedOff);
            this.Controls.Add(this.picLedOn);
            this.Controls.Add(this.btnMute);
            this.Controls.Add(this.txtName);
            this.Controls.Add(this.lblName);
            this.Controls.Add(this.txtLanguage);
            this.Controls.Add(this.lblLanguage);
            this.Controls.Add(this.lblChannelName);
            this.Controls.Add(this.btnRec);
            this.Controls.Add(this.lblChannelNum);
            this.Controls.Add(this.btnPreset3);
            this.Controls.Add(this.btnPreset2);
            this.Controls.Add(this.btnPreset1);
            this.Controls.Add(this.btnPreset0);
            this.Controls.Add(this.btnIntpNext);
            this.Controls.Add(this.btnIntpPrev);
            this.Name = "STSView";
            this.Size = new System.Drawing.Size(359, 212);
            this.Tag = "g";
            ((System.ComponentModel.ISupportInitialize)(this.picLedOn)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.picLedOff)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// One entry per other user who has reported a role or channel; role, channel, language and
        /// session name mirror their published STM properties, and number 0 with role None gets the
        /// entry dropped.
        /// </summary>
        private class STSUser
        {
            public STM.Objects.IUser user = null;
            public Role role = Role.None;
            /// <summary>
            /// Channel number, where 0 means no channel.
            /// </summary>
            public int interpNum = 0;
            public string language = null;
            /// <summary>
            /// Name of the user's interpreter session; null when unknown, which makes the entry
            /// fail IsValidInterpreter.
            /// </summary>
            public string session = null;

            /// <summary>
            /// Leaves language at its null initializer, so such an entry shows no language suffix
            /// in the channel label.
            /// </summary>
            public STSUser()
            {
                user = null;
                role = Role.None;
                interpNum = 0;
                session = null;
            }

            public STSUser(STM.Objects.IUser usr, Role rl, int intpr, string lang)
            {
                user = usr;
                role = rl;
                interpNum = intpr;
                language = lang;
            }


        }
    }
}
