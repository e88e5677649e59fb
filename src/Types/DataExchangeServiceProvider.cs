using DataExchange.Interfaces;

namespace DataExchange.Types
{
	/// <summary>
	/// Base class of the parts that reach the hosting data exchange service.
	/// </summary>
	public class DataExchangeServiceProvider
	{
		/// <summary>
		/// The service of the process, handed in by the host.
		/// </summary>
		private static IDataExchangeService dataExchangeService;

		/// <summary>
		/// The hosting data exchange service, null until the host sets it.
		/// </summary>
		public IDataExchangeService DataExchangeService
		{
			get
			{
				return dataExchangeService;
			}
		}

		/// <summary>
		/// Sets the hosting data exchange service of the process.
		/// </summary>
		/// <param name="service"></param>
		public static void SetDataExchangeService( IDataExchangeService service )
		{
			dataExchangeService = service;
		}
	}
}
