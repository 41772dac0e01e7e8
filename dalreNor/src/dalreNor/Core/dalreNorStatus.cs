namespace dalreNor.Core
{
	/// <summary>
	/// —татус пользовател€
	/// </summary>
	public class dalreNorStatus
	{
		/// <summary>
		/// A plain int here, not fenlerenContactStatus.
		/// </summary>
		public int status;
		public string protocol;
	}
}
