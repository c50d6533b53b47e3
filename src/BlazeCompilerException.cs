/*
 * Defines this compiler's exception, passing a log entry or a message and error ID to the base
 * exception.
 */
using System;
using TELTATRO.CatapultCompilerKit;
using TELTATRO.CoreKit;

namespace TELTATRO.CatapultCompilerBlazeKit
{
	public class BlazeCompilerException : TargetCompilerException
	{
		public BlazeCompilerException( LogEntry e )
			: base( e )
		{
		}

		public BlazeCompilerException( String msg, int errorID )
			: base( msg, errorID )
		{
		}

		/// <summary>
		/// Packs the subsystem, message and ID into a new log entry for the base.
		/// </summary>
		public BlazeCompilerException( String subsystem, String msg, int errorID )
			: base( new LogEntry( subsystem, msg, errorID ) )
		{
		}
	}
}
