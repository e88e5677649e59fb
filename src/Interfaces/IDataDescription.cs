using System.Collections;
using System.Data;

namespace DataExchange.Interfaces
{
	/// <summary>
	/// Description of the data one exchange session transports.
	/// </summary>
	public interface IDataDescription
	{
		/// <summary>
		/// Additional data supplied by the task and the caller.
		/// </summary>
		DataSet AdditionalInfo { get; }

		/// <summary>
		/// Settings of the source and target providers.
		/// </summary>
		DataSet ProviderInfo { get; }

		/// <summary>
		/// Settings of the transported data.
		/// </summary>
		DataSet DataInfo { get; }

		/// <summary>
		/// Settings of the data transformation.
		/// </summary>
		DataSet TransformationInfo { get; }

		/// <summary>
		/// Settings of the task.
		/// </summary>
		DataSet TaskInfo { get; }

		/// <summary>
		/// Values handed between the task manager and the exchange session.
		/// </summary>
		IDictionary Properties { get; }
	}
}
