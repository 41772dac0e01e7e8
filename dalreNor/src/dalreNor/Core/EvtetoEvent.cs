/*
 * Carries a command name with optional object and string parameters.
 */
namespace dalreNor.Core
{
	public class EvtetoEvent
	{
		public string Command = string.Empty;
		public object ParamObject = null; 
		public string ParamString = null;
	}
}
