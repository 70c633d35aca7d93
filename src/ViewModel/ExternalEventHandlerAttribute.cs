using System;

namespace Zallatra.Visio.ViewModel
{
	/// <summary>
	/// Определяет события взаимодействия с Visio.
	/// </summary>
	public class ExternalEventHandlerAttribute : Attribute
	{
		/// <summary>
		/// Тип события.
		/// </summary>
		public EventType Type { get; set; }
	}
}
