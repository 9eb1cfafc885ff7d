/*
 * Drives the STSView panel against the in-memory Server that Classroom builds. Each test sets up
 * users, sessions and role states through the teacher's console. It then works the panel through
 * its commands, text boxes and simulated mouse presses, and checks two kinds of result: the
 * panel's labels, tooltips and visibility, and the audio routes and user states on the server.
 * Classroom's static helpers are imported, so Find, Text, Click, Hold, Press, Release, State,
 * Enable and Pump read as plain calls. The assembly-wide CollectionBehavior setting runs the tests
 * one at a time.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Resources;
using ButtonControl;
using InterpretingControl;
using STM.Objects;
using Xunit;
using static InterpretingControl.Tests.Classroom;

namespace InterpretingControl.Tests
{
    public class STSViewTests
    {
        /// <summary>
        /// Route property for the speaker side, checked next to the mic mute when a delegate's own
        /// floor audio is switched.
        /// </summary>
        private const string SpeakerMute = CMCCommon.CMCCommonDefs.CMC_AUDIO_SPEAKER_MUTE;

        // Job 1
        [Fact]
        public void NewPanelLoadsItsArtStartsDisabledAndHiddenAndTakesNewLooks()
        {
            // A panel with no handle and no server connection yet, so only its built-in defaults
            // can show.
            STSView view = new STSView();

            Assert.Equal(MainState.Disabled, view.ActivityState);
            Assert.False(view.Visible);
            Assert.Equal(new Size(64, 64), Find<Button>(view, "btnIntpPrev").Size);
            Assert.Equal("Press and hold to assign", Find<Button>(view, "btnPreset1").Tooltip);

            // All four bitmaps are 30x12, so whichever one sizes the button, the mute button is
            // expected to become 30x12.
            view.SetControlImage(ControlType.ButtonMute, new Bitmap(30, 12), new Bitmap(30, 12), new Bitmap(30, 12), new Bitmap(30, 12));
            Assert.Equal(new Size(30, 12), Find<Button>(view, "btnMute").Size);

            // The background image dictates the panel's own size, here 400x300.
            view.SetBackgroundImage(new Bitmap(400, 300));
            Assert.Equal(new Size(400, 300), view.Size);

            view.Show(new Point(5, 6));
            Assert.Equal(new Point(5, 6), view.Location);
            Assert.True(view.Visible);
        }

        /// <summary>
        /// Answers only from its own dictionary, so it lets a test supply some ids and leave others
        /// missing.
        /// </summary>
        private class Resources : ResourceManager
        {
            public Dictionary<string, string> Strings = new Dictionary<string, string>();

            public override string GetString(string name, CultureInfo culture)
            {
                string s;
                // On a missing id TryGetValue leaves s null, and null is what the panel receives
                // and must replace with its default text.
                Strings.TryGetValue(name, out s);
                return s;
            }
        }

        // Job 2
        [Fact]
        public void ResourceManagerGivesLabelsAndTooltipsWithDefaultsForMissingIds()
        {
            STSView view = new STSView();
            // Reading Handle creates the window handle, as Classroom.Panel does, so the updates
            // the panel queues after SetResourceManager have a target and Pump can run them.
            System.IntPtr handle = view.Handle;
            Resources rm = new Resources();
            // Only the floor id is supplied: preset 0's tooltip and the channel name take "Salen",
            // while preset 1 and the channel number keep their defaults.
            rm.Strings["STUD_ACT_STS_FLOOR"] = "Salen";

            view.SetResourceManager(rm);
            Pump();

            Assert.Equal("Salen", Find<Button>(view, "btnPreset0").Tooltip);
            Assert.Equal("Salen", Text(view, "lblChannelName"));
            Assert.Equal("Press and hold to assign", Find<Button>(view, "btnPreset1").Tooltip);
            Assert.Equal("CH 00", Text(view, "lblChannelNum"));
        }

        // Job 3
        [Fact]
        public void AnotherManagerUnhooksTheOldOne()
        {
            // Two separate servers hold the same user; the panel starts on a and is then moved to
            // b.
            Classroom a = new Classroom();
            Classroom b = new Classroom();
            User me = a.Join("dana");
            b.Server.AddUser(b.Room, me);
            STSView view = a.Panel(me);

            // After the switch, a's console no longer reaches the panel, so its role label stays
            // empty until b sets the role.
            view.SetSTMInterface(b.Server.Connect(me));
            a.Delegate(me, "Dana");
            Assert.Equal("", Text(view, "lblRole"));

            b.Delegate(me, "Dana");
            Assert.Equal("Delegate", Text(view, "lblRole"));

            // Passing null unhooks b as well, so the later Observer role leaves the label at
            // "Delegate".
            view.SetSTMInterface(null);
            b.Set(me, STMStates.STSRole, Role.Observer);
            Assert.Equal("Delegate", Text(view, "lblRole"));
        }

        // Job 3: my classroom is the first one without "corridor" in its name that holds me
        [Fact]
        public void PanelPublishesInItsOwnClassroomNotTheCorridorNorOneWithoutMe()
        {
            Classroom c = new Classroom();
            User me = c.Join("dana");
            // With the user out of Room, "Other room" holds nobody and "Late room" becomes the
            // first qualifying classroom.
            c.Server.RemoveUser(c.Room, me);
            c.Server.AddClassRoom("Other room");
            IClassRoom late = c.Server.AddClassRoom("Late room");
            c.Server.AddUser(late, me);
            IClassRoom published = null;
            // A second connection hooks "name" changes and records the classroom each one was
            // published in.
            c.Server.Connect(new User("watcher")).Events.HookProperty("name", (room, user, name, states, operation) => published = room);

            STSView view = c.Panel(me);
            view.Controls["txtName"].Text = "Dana";
            Assert.Same(late, published);

            // Room was added before Late room, so once it holds the user again it is the first
            // match and takes the next publish.
            c.Server.AddUser(c.Room, me);
            view.Controls["txtName"].Text = "Dana B";
            Assert.Same(c.Room, published);

            // The guest sits only in the corridor, so no classroom qualifies and nothing should be
            // published.
            published = null;
            User guest = new User("gus");
            c.Server.AddUser(c.Corridor, guest);
            c.Panel(guest).Controls["txtName"].Text = "Gus";
            Assert.Null(published);
        }

        // Job 4
        [Fact]
        public void EnableListensAndOpensMySessionMutedAndDisableTearsItAllDown()
        {
            Classroom c = new Classroom();
            (User me, STSView view, ISession mine) = c.Interpreter("Ivan", 1, "FI");
            List<MainState> changes = new List<MainState>();
            // Records every activity-state change so the whole sequence can be compared at the
            // end.
            view.OnActivityStateChanged += changes.Add;

            // Enabling an interpreter opens the floor mic (mute false) and opens its own session
            // with the mic muted (true).
            Enable(view);
            Assert.Equal(false, c.Mic(me, c.Floor));
            Assert.Equal(true, c.Mic(me, mine));

            Click(view, "btnRec");
            Assert.Equal(true, State(me, STMStates.STSInterpreterOnAir));
            Assert.Equal(NCommon.TEventCall.StartAttention, c.Player(me));

            // Pause and then Disable leave no route to either session, remove the on-air state
            // instead of setting it false, and return the player to idle.
            view.SetCommand(CommandType.Pause);
            view.SetCommand(CommandType.Disable);
            Assert.Null(c.Server.FindRoute(me, c.Floor));
            Assert.Null(c.Server.FindRoute(me, mine));
            Assert.Null(State(me, STMStates.STSInterpreterOnAir));
            Assert.Equal(NCommon.TEventCall.StartIdle, c.Player(me));
            Assert.Equal(new List<MainState> { MainState.Enabled, MainState.Paused, MainState.Disabled }, changes);
        }

        // Job 4: a delegate hears the floor in its own session
        [Fact]
        public void DelegateEnableUnmutesItsOwnAudioInTheFloor()
        {
            Classroom c = new Classroom();
            (User me, STSView view) = c.Delegate("Dana");

            // A delegate gets both mic and speaker unmuted on the floor; Disable mutes both but
            // keeps the route itself.
            Enable(view);
            Assert.Equal(false, c.Mic(me, c.Floor));
            Assert.Equal(false, c.Server.FindRoute(me, c.Floor).Properties[SpeakerMute]);

            view.SetCommand(CommandType.Disable);
            Assert.Equal(true, c.Mic(me, c.Floor));
            Assert.Equal(true, c.Server.FindRoute(me, c.Floor).Properties[SpeakerMute]);
        }

        // Job 5
        [Fact]
        public void RolePicksWhatThePanelShows()
        {
            Classroom c = new Classroom();
            User me = c.Join("ivan");
            // The panel is enabled before any role exists, so every change below comes only from
            // role states.
            STSView view = Enable(c.Panel(me));

            c.Set(me, STMStates.STSRole, Role.Delegate);
            Assert.True(view.Visible);
            Assert.Equal("Delegate", Text(view, "lblRole"));
            Assert.True(view.Controls["btnRec"].Visible);
            Assert.False(view.Controls["txtLanguage"].Visible);

            // The channel number is set before the role, so the interpreter label can format 7 as
            // "CH 07".
            c.Set(me, STMStates.STSInterpreterNum, 7);
            c.Set(me, STMStates.STSRole, Role.Interpreter);
            Assert.Equal("Interpreter - CH 07", Text(view, "lblRole"));
            Assert.True(view.Controls["txtLanguage"].Visible);
            Assert.True(view.Controls["btnMute"].Visible);

            c.Set(me, STMStates.STSRole, Role.Observer);
            Assert.Equal("Observer", Text(view, "lblRole"));
            Assert.False(view.Controls["btnRec"].Visible);

            // Removing the role, rather than setting another one, hides the whole panel.
            c.Remove(me, STMStates.STSRole);
            Assert.False(view.Visible);
        }

        // Job 6
        [Fact]
        public void TypingPublishesNameAndLanguageAndTheNameBoxShowsMyName()
        {
            Classroom c = new Classroom();
            (User me, STSView view, ISession mine) = c.Interpreter("Ivan", 1, "");
            Enable(view);
            Assert.Equal("Ivan", Text(view, "txtName"));

            // Setting Text alone is enough for both boxes to publish their states.
            view.Controls["txtName"].Text = "Iván";
            view.Controls["txtLanguage"].Text = "FI";
            Assert.Equal("Iván", State(me, "name"));
            Assert.Equal("FI", State(me, STMStates.STSInterpreterLanquage));

            c.Set(me, "name", "Ivo");
            Assert.Equal("Ivo", Text(view, "txtName"));
        }

        // Job 7
        [Fact]
        public void PrevMonitorsTheNextInterpreterUpAndShowsEveryoneOnIt()
        {
            Classroom c = new Classroom();
            (User me, STSView view) = c.Delegate("Dana");
            // Ivan is on channel 1, and Cleo and Carl share channel 3; Carl's empty language
            // leaves him without parentheses in the label.
            ISession one = c.Interpreter(c.Join("ivan"), "Ivan", 1, "FI");
            ISession three = c.Interpreter(c.Join("cleo"), "Cleo", 3, "SV");
            c.Interpreter(c.Join("carl"), "Carl", 3, "");
            Enable(view);

            // Prev steps upward from the floor: 0 to 1, then 1 to 3.
            Click(view, "btnIntpPrev");
            Click(view, "btnIntpPrev");
            Assert.Equal("CH 03", Text(view, "lblChannelNum"));
            Assert.Equal("Cleo (SV) - Carl", Text(view, "lblChannelName"));
            // Monitoring channel 3 means a route to its session with the mic muted, while the
            // route to channel 1 is taken away.
            Assert.Equal(true, c.Mic(me, three));
            Assert.Null(c.Server.FindRoute(me, one));
        }

        // Job 7: the nearest channel above or below, never my own, and the floor below the lowest
        [Fact]
        public void PrevAndNextStepToTheNearestChannelSkippingMyOwn()
        {
            Classroom c = new Classroom();
            (User me, STSView view, ISession mine) = c.Interpreter("Inga", 3, "DE");
            c.Interpreter(c.Join("ivan"), "Ivan", 1, "FI");
            c.Interpreter(c.Join("ines"), "Ines", 3, "DE");
            ISession five = c.Interpreter(c.Join("emil"), "Emil", 5, "EN");
            Enable(view);

            // Next from the floor stays at CH 00, because nothing lies below it.
            Click(view, "btnIntpNext");
            Assert.Equal("CH 00", Text(view, "lblChannelNum"));

            // Prev goes 0 to 1, then 1 to 5, skipping channel 3 because it is my own even though
            // Ines is on it; at 5 there is nothing higher, so it stays.
            Click(view, "btnIntpPrev");
            Assert.Equal("CH 01", Text(view, "lblChannelNum"));
            Click(view, "btnIntpPrev");
            Assert.Equal("CH 05", Text(view, "lblChannelNum"));
            Click(view, "btnIntpPrev");
            Assert.Equal("CH 05", Text(view, "lblChannelNum"));
            Assert.Equal(true, c.Mic(me, five));

            // Next goes back 5 to 1, then 1 to the floor, where the floor mic is open again.
            Click(view, "btnIntpNext");
            Assert.Equal("CH 01", Text(view, "lblChannelNum"));
            Click(view, "btnIntpNext");
            Assert.Equal("Floor", Text(view, "lblChannelName"));
            Assert.Equal(false, c.Mic(me, c.Floor));
        }

        // Job 8
        [Fact]
        public void HeldPresetStoresTheChannelAndAClickGoesBackToIt()
        {
            Classroom c = new Classroom();
            (User me, STSView view) = c.Delegate("Dana");
            c.Interpreter(c.Join("ivan"), "Ivan", 1, "FI");
            Enable(view);

            Click(view, "btnIntpPrev");
            // Hold pumps messages throughout, so the panel's hold timer can fire during the 1500
            // ms and store channel 1 in preset 2.
            Hold(view, "btnPreset2", 1500);
            Assert.Equal("Channel 1", Find<Button>(view, "btnPreset2").Tooltip);
            Assert.Equal("CH 01", Text(view, "lblChannelNum"));

            // Preset 0 goes back to the floor, and the stored preset 2 returns to channel 1.
            Click(view, "btnPreset0");
            Assert.Equal("CH 00", Text(view, "lblChannelNum"));

            Click(view, "btnPreset2");
            Assert.Equal("CH 01", Text(view, "lblChannelNum"));
        }

        // Job 8: a click or a short hold assigns nothing, and Disable clears what was assigned
        [Fact]
        public void OnlyAHoldOfASecondAssignsAPresetAndDisableClearsThem()
        {
            Classroom c = new Classroom();
            (User me, STSView view) = c.Delegate("Dana");
            c.Interpreter(c.Join("ivan"), "Ivan", 1, "FI");
            Enable(view);
            Click(view, "btnIntpPrev");

            // A 300 ms hold stores nothing: the tooltip keeps its default and the display reads CH
            // 00 afterwards.
            Hold(view, "btnPreset3", 300);
            Assert.Equal("CH 00", Text(view, "lblChannelNum"));
            Assert.Equal("Press and hold to assign", Find<Button>(view, "btnPreset3").Tooltip);

            Click(view, "btnIntpPrev");
            Hold(view, "btnPreset1", 1500);
            // A Disable and Enable cycle clears preset 1, so clicking it after stepping to channel
            // 1 lands on CH 00, not back on 01.
            view.SetCommand(CommandType.Disable);
            Enable(view);
            Assert.Equal("Press and hold to assign", Find<Button>(view, "btnPreset1").Tooltip);
            Click(view, "btnIntpPrev");
            Click(view, "btnPreset1");
            Assert.Equal("CH 00", Text(view, "lblChannelNum"));
        }

        // Job 9
        [Fact]
        public void RecPutsMeOnAirAndHeldMuteMutesTheMic()
        {
            Classroom c = new Classroom();
            (User me, STSView view, ISession mine) = c.Interpreter("Ivan", 1, "FI");
            Enable(view);

            // Going on air opens my session mic, sets the on-air state, lights the LED and sets
            // the player to attention.
            Click(view, "btnRec");
            Assert.Equal(false, c.Mic(me, mine));
            Assert.Equal(true, State(me, STMStates.STSInterpreterOnAir));
            Assert.True(view.Controls["picLedOn"].Visible);
            Assert.Equal(NCommon.TEventCall.StartAttention, c.Player(me));

            // Mute acts only while pressed: the mic is muted and the LED off until the release
            // reopens the mic.
            Press(view, "btnMute");
            Assert.Equal(true, c.Mic(me, mine));
            Assert.False(view.Controls["picLedOn"].Visible);
            Release(view, "btnMute");
            Assert.Equal(false, c.Mic(me, mine));

            // Going off air sets the on-air state to false, unlike Disable, which removes it.
            Click(view, "btnRec");
            Assert.Equal(true, c.Mic(me, mine));
            Assert.Equal(false, State(me, STMStates.STSInterpreterOnAir));
            Assert.True(view.Controls["picLedOff"].Visible);
            Assert.Equal(NCommon.TEventCall.StartIdle, c.Player(me));

            // Once my session is removed, going on air sends it nothing
            c.Server.RemoveSession(c.Room, mine);
            // With the session gone, going on air must not create a new route to it.
            Click(view, "btnRec");
            Assert.Null(c.Server.FindRoute(me, mine));
        }

        // Job 10
        [Fact]
        public void OverrideOpensTheMicUntilRemoved()
        {
            Classroom c = new Classroom();
            (User me, STSView view, ISession mine) = c.Interpreter("Ivan", 1, "FI");
            Enable(view);

            // The override opens the mic, disables Rec and lights the LED; removing the override
            // state restores all three.
            c.Set(me, STMStates.STSInterpreterOverrideMute, true);
            Assert.Equal(false, c.Mic(me, mine));
            Assert.False(view.Controls["btnRec"].Enabled);
            Assert.True(view.Controls["picLedOn"].Visible);
            Assert.Equal(NCommon.TEventCall.StartAttention, c.Player(me));

            c.Remove(me, STMStates.STSInterpreterOverrideMute);
            Assert.Equal(true, c.Mic(me, mine));
            Assert.True(view.Controls["btnRec"].Enabled);
            Assert.False(view.Controls["picLedOn"].Visible);
        }

        // Job 11
        [Fact]
        public void BoothPartnerOnAirTakesMeOffAndBackOn()
        {
            Classroom c = new Classroom();
            (User me, STSView view, ISession mine) = c.Interpreter("Ivan", 1, "FI");
            (User partner, STSView other, ISession theirs) = c.Interpreter("Ines", 1, "FI");
            Enable(view);
            Enable(other);

            // Both interpreters are on channel 1, so the partner going on air takes me off and
            // mutes my mic.
            Click(view, "btnRec");
            Click(other, "btnRec");
            Assert.Equal(false, State(me, STMStates.STSInterpreterOnAir));
            Assert.Equal(true, State(partner, STMStates.STSInterpreterOnAir));
            Assert.Equal(true, c.Mic(me, mine));

            Click(other, "btnRec");
            Assert.Equal(true, State(me, STMStates.STSInterpreterOnAir));
            Assert.Equal(false, c.Mic(me, mine));
        }

        // Job 12, with the "Audio/*" hook: any state under Audio/ whose value is a user
        [Fact]
        public void ListenersGetMyMicStateAsTheyComeAndGo()
        {
            Classroom c = new Classroom();
            (User me, STSView view, ISession mine) = c.Interpreter("Ivan", 1, "FI");
            User listener = c.Join("lena");
            User other = c.Join("olle");
            Enable(view);

            // Only the first state counts as a listener: "Audio/Volume" holds a number, not a
            // user, and "AudioListen" has no slash after Audio.
            c.Set(me, "Audio/Listen/1", listener);
            c.Set(me, "Audio/Volume", 5);
            c.Set(me, "AudioListen", other);
            Assert.Equal(true, c.Mic(me, listener));

            Click(view, "btnRec");
            Assert.Equal(false, c.Mic(me, listener));
            Assert.Null(c.Server.FindRoute(me, other));

            c.Remove(me, "Audio/Listen/1");
            Click(view, "btnRec");
            Assert.Equal(false, c.Mic(me, listener));
        }

        // Job 13
        [Fact]
        public void DelegateRecAndDelegateMuteSwitchTheMicUnderTheFloor()
        {
            Classroom c = new Classroom();
            (User me, STSView view) = c.Delegate("Dana");
            Enable(view);

            // The first click lights the LED; the second takes the delegate off again with the
            // floor mic muted.
            Click(view, "btnRec");
            Assert.True(view.Controls["picLedOn"].Visible);
            Click(view, "btnRec");
            Assert.Equal(true, c.Mic(me, c.Floor));

            // Setting the delegate-mute state switches the floor mic and the Rec button's look:
            // false gives Record with the mic open, true gives RecordForbidden with the mic muted.
            c.Set(me, STMStates.STSDelegateMute, false);
            Assert.Equal(false, c.Mic(me, c.Floor));
            Assert.Equal(ButtonToggleControl.ToggleButton.ToggleState.Record, Find<ButtonToggleControl.ToggleButton>(view, "btnRec").State);

            c.Set(me, STMStates.STSDelegateMute, true);
            Assert.Equal(true, c.Mic(me, c.Floor));
            Assert.Equal(ButtonToggleControl.ToggleButton.ToggleState.RecordForbidden, Find<ButtonToggleControl.ToggleButton>(view, "btnRec").State);

            // A delegate whose session is not there yet still goes on air
            User late = c.Join("dora");
            // This user has only a role, with no session-name state, yet Rec still lights the LED.
            STSView lateview = c.Panel(late);
            c.Set(late, STMStates.STSRole, Role.Delegate);
            Enable(lateview);
            Click(lateview, "btnRec");
            Assert.True(lateview.Controls["picLedOn"].Visible);
        }

        // Job 14
        [Fact]
        public void ParticipantChangesKeepTheChannelCurrentAndAnEmptyChannelFallsBackToTheFloor()
        {
            Classroom c = new Classroom();
            (User me, STSView view) = c.Delegate("Dana");
            User ivan = c.Join("ivan");
            ISession one = c.Interpreter(ivan, "Ivan", 1, "FI");
            Enable(view);
            // Monitors channel 1 before the participants change.
            Click(view, "btnIntpPrev");

            // Language and name changes on the monitored interpreter relabel the channel straight
            // away.
            c.Set(ivan, STMStates.STSInterpreterLanquage, "DE");
            c.Set(ivan, "name", "Ivo");
            Assert.Equal("Ivo (DE)", Text(view, "lblChannelName"));

            User emil = c.Join("emil");
            // Emil starts on channel 2 and is then moved to 1, so he is added to the channel 1
            // label.
            c.Interpreter(emil, "Emil", 2, "EN");
            c.Set(emil, STMStates.STSInterpreterNum, 1);
            Assert.Equal("Ivo (DE) - Emil (EN)", Text(view, "lblChannelName"));

            // Removing users from Room drops them from the label; once channel 1 is empty the
            // panel falls back to the floor and the route to channel 1 is removed.
            c.Server.RemoveUser(c.Room, emil);
            Assert.Equal("Ivo (DE)", Text(view, "lblChannelName"));
            c.Server.RemoveUser(c.Room, ivan);
            Assert.Equal("Floor", Text(view, "lblChannelName"));
            Assert.Null(c.Server.FindRoute(me, one));
        }
    }
}
