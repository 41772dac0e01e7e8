using System;
namespace Agent.Plugins.MMP
{
	// Тут описываются объекты, которые находятся на клиентской части.
	// Эти файлы - абстрачация реальных объектов
	class MMPClientContactGroup
	{
		/// <summary>
		/// Defaults to an empty string, so a group that never got a name holds "" rather than null.
		/// </summary>
		public UInt64 id;
		public String name = String.Empty;
	}
}
