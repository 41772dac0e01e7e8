namespace dalreNor.Core
{
	/// <summary>
	/// Обязанность протокола - создать новый объект данного класса в случае возникновения ошибки сети.
	/// В поле ErrorString помещать текст ошибки, которую необходимо показать пользователю
	/// </summary>
	public class dalreNorNetworkErrorMessage
	{
		public dalreNorNetworkStatus status;
		/// <summary>
		/// Fields keep their defaults unless set: strings null, FatalError false, ErrorCode 0.
		/// </summary>
		public bool FatalError;
		public int ErrorCode;
		public string message;
		public string ErrorString;
		public string protocol;
	}
}
