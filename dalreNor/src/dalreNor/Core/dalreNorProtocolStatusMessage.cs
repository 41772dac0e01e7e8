/*
 * Reports a protocol's state and status, with a message and four integer slots.
 */
namespace dalreNor.Core
{
	public class dalreNorProtocolStatusMessage 
	{
		public dalreNorProtocolState status;
		public string message = string.Empty;
		public string protocol;
		public dalreNorProtocolStatus data;
		public int[] idata = new int[4];
	}
}
