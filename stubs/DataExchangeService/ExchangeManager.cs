// Stand-in for the exchange engine of the data exchange service: a session transports nothing,
// it reports a full copy's tables as progress, lasts the configured time or until it is stopped,
// and calls back as the real engine does.
using System;
using System.Collections.Generic;
using System.Threading;
using DataExchange.Interfaces;
using DataExchange.Types;

namespace DataExchange.Service
{
	/// <summary>
	/// Starts and stops client data exchange sessions on the thread pool.
	/// </summary>
	public class ExchangeManager : IExchangeManager, ITaskAnalizer
	{
		/// <summary>
		/// Gives the one transport of the stand-in.
		/// </summary>
		public IClientTransport[] GetAvailableClientTransports( IDataDescription dataDescription )
		{
			return new IClientTransport[] { new ClientTransport() };
		}

		/// <summary>
		/// Starts a session on the thread pool.
		/// </summary>
		/// <returns>The new session ID.</returns>
		public Guid StartClientDataExchange( IClientTransport[] transports, IDataDescription dataDescription, ExchangeFinishedDelegate finished )
		{
			Guid id = Guid.NewGuid();
			ManualResetEvent stopped = new ManualResetEvent( false );
			lock( sessions )
				sessions.Add( id, Tuple.Create( dataDescription, stopped, finished ) );
			ThreadPool.QueueUserWorkItem( delegate( object state )
			{
				if( DataDescription.IsFullSynchroPackage( dataDescription ) )
				{
					string[] tables = SettingsParser.GetSetting( dataDescription.DataInfo, "EventTable" ).Split( new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries );
					for( int i = 0; i < tables.Length; i++ )
					{
						dataDescription.Properties[ "DataProvider:FullSynchroLastTable" ] = tables[ i ].Trim();
						dataDescription.Properties[ "DataProvider:FullSynchroLastId" ] = i + 1;
						finished( id, new SessionState( dataDescription, false ) );
					}
				}
				int duration;
				if( !int.TryParse( SettingsParser.GetSetting( dataDescription.AdditionalInfo, "ExchangeDuration" ), out duration ) )
					duration = SettingsParser.GetAppSetting( "DEExchangeDuration", 0 );
				stopped.WaitOne( duration );
				bool running;
				lock( sessions )
					running = sessions.Remove( id );
				// A stopped session has already called back.
				if( running )
					finished( id, new SessionState( dataDescription, true ) );
			} );
			return id;
		}

		/// <summary>
		/// Stops a running session: it ends with TransportingJobExceptionParam set, calling back
		/// on the caller's thread before this returns.
		/// </summary>
		public void StopClientDataExchange( Guid sessionId )
		{
			Tuple<IDataDescription, ManualResetEvent, ExchangeFinishedDelegate> session;
			lock( sessions )
			{
				if( !sessions.TryGetValue( sessionId, out session ) )
					return;
				sessions.Remove( sessionId );
			}
			session.Item1.Properties[ "TransportingJobExceptionParam" ] = new OperationCanceledException( "The data exchange session was stopped." );
			session.Item2.Set();
			session.Item3( sessionId, new SessionState( session.Item1, true ) );
		}

		/// <summary>
		/// Returns the description as given: the stand-in needs nothing more.
		/// </summary>
		public IDataDescription FillDataDescriptionForTask( ITask task, IDataDescription dataDescription )
		{
			return dataDescription;
		}

		private readonly Dictionary<Guid, Tuple<IDataDescription, ManualResetEvent, ExchangeFinishedDelegate>> sessions = new Dictionary<Guid, Tuple<IDataDescription, ManualResetEvent, ExchangeFinishedDelegate>>();

		/// <summary>
		/// The transport of the stand-in.
		/// </summary>
		private class ClientTransport : IClientTransport
		{
		}

		/// <summary>
		/// State handed to the callback: the description, and whether the session has ended.
		/// </summary>
		private class SessionState : IAsyncResult
		{
			public SessionState( IDataDescription dataDescription, bool isCompleted )
			{
				AsyncState = dataDescription;
				IsCompleted = isCompleted;
			}

			public object AsyncState { get; private set; }

			public bool IsCompleted { get; private set; }

			public WaitHandle AsyncWaitHandle
			{
				get { return null; }
			}

			public bool CompletedSynchronously
			{
				get { return false; }
			}
		}
	}
}
