using System;

namespace WebSafetyAnalyser.DAL
{
	/// <summary>
	/// Argumentos dos eventos de SRSyncProcess: o texto de cada execução terminada.
	/// </summary>
	public class CustomEventArgs : EventArgs
	{
		private string message;

		public string Message {
			get {
				return message;
			}
		}

		public CustomEventArgs(string message)
		{
			this.message = message;
		}
	}
}
