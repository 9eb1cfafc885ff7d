/*
 * Defines shared constants and enums: path-style state keys, a session name string, highlight
 * colors, and the main state, role, control and command value sets.
 */
using System.Drawing;
using System.Windows.Forms;
using CMCCommon;
using System.Runtime.CompilerServices;

namespace InterpretingControl
{
	/// <summary>
	/// Class containing the state names used in the event processing
	/// </summary>
	public class STMStates
	{
		public const string STSRole = "STS/Role";
		public const string STSInterpreterNum = "STS/InterpreterNum";

		public const string STSSessionName = "STS/Session";

		public const string STSInterpreterLanquage = "STS/InterpreterLanquage";

		public const string STSInterpreterSession = "STS/InterpreterSession";

		/// <summary>
		/// The key text ends in "InterpreterUnmute", not "OverrideMute", so anything matching on
		/// this constant sees that text.
		/// </summary>
		public const string STSInterpreterOverrideMute = "STS/InterpreterUnmute";

		public const string STSInterpreterOnAir = "STS/InterpreterOnAir";

		public const string STSDelegateMute = "STS/DelegateMute";

		public STMStates()
		{
		}
	}

	/// <summary>
	/// Class containing the strings used in the event processing
	/// </summary>
	public class Strings
	{
        /// <summary>
        /// This shares its name with STMStates.STSSessionName but holds a different value, so
        /// references must name the class.
        /// </summary>
        public const string STSSessionName = "STSDelegates";

		public Strings()
		{
		}
	}
	class GuiColors
	{
		public GuiColors()
		{
		}
		/// <summary>
		/// FromArgb with three arguments gives full opacity (alpha 255).
		/// </summary>
		public static Color UserSelected = Color.FromArgb(179, 211, 235);
		public static Color CallActive = Color.FromArgb(84, 234, 101);
		public static Color SetupCall = Color.FromArgb(150, 234, 87);
	}

	/// <summary>
	/// Members take implicit values 0, 1, 2 in declaration order, so reordering them changes their
	/// numeric values.
	/// </summary>
	public enum MainState
	{
		Enabled,
		Disabled,
		Paused
	}

	public enum Role
	{
		None,
		Delegate,
		Interpreter,
		Observer
	}

	public enum ControlType
	{
		ButtonInterpreterPrev,
		ButtonInterpreterNext,
		/// <summary>
		/// The four presets hold consecutive values 2 through 5.
		/// </summary>
		Preset0,
		Preset1,
		Preset2,
		Preset3,
		ButtonRecord,
		ButtonMute
	}

	public enum CommandType
	{
		Enable,
		Disable,
		Pause
	}
}
