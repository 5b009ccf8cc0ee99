// Stand-in for the PS4 dialog plugin (Sony.PS4.Dialog): the console's system dialogs and on-screen
// keyboard are absent on this machine. Dialogs never open, so no result ever arrives.
namespace Sony.PS4.Dialog
{
	public class PluginMessage
	{
	}

	namespace Messages
	{
		public delegate void MessageEventHandler(PluginMessage msg);
	}

	public static class Main
	{
		public static void Update()
		{
		}
	}

	public static class Common
	{
		public enum UserMessageType
		{
			OK,
			YESNO,
		}

		public enum SystemMessageType
		{
			PSN_CHAT_RESTRICTION,
			PSN_UGC_RESTRICTION,
		}

		public static bool ShowUserMessage(UserMessageType type, bool infoBar, string message)
		{
			return false;
		}

		public static bool ShowSystemMessage(SystemMessageType type, int userId)
		{
			return false;
		}
	}

	public static class Ime
	{
		public enum FlagsSupportedLanguages
		{
			ENGLISH,
			FRENCH,
			GERMAN,
			ITALIAN,
			JAPANESE,
			KOREAN,
			POLISH,
			RUSSIAN,
			SPANISH,
			SIMPLIFIED_CHINESE,
			TRADITIONAL_CHINESE,
		}

		public enum Option
		{
			DEFAULT,
			MULTILINE,
		}

		public enum EnumImeDialogResult
		{
			RESULT_OK,
			RESULT_USER_CANCELED,
			RESULT_ABORTED,
		}

		public class SceImeDialogParam
		{
			public FlagsSupportedLanguages supportedLanguages;
			public Option option;
			public string title;
			public uint maxTextLength;
			public string inputTextBuffer;
		}

		public class SceImeParamExtended
		{
		}

		public class ImeDialogResult
		{
			public EnumImeDialogResult result = EnumImeDialogResult.RESULT_ABORTED;
			public string text = "";
		}

		public static event Messages.MessageEventHandler OnGotIMEDialogResult;

		public static bool IsDialogOpen
		{
			get { return false; }
		}

		public static bool Open(SceImeDialogParam param, SceImeParamExtended extended)
		{
			return false;
		}

		public static void Abort()
		{
		}

		public static ImeDialogResult GetResult()
		{
			return new ImeDialogResult();
		}
	}
}
