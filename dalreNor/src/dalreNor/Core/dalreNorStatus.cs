namespace dalreNor.Core
{
	/// <summary>
	/// Статус пользователя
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
