/*
 * Forwards localized string lookups to the shared string manager, passing this class's type with
 * each numeric ID and fallback text; the Resources class holds no state.
 */
using System;

using TELTATRO.CoreKit;

namespace TELTATRO.CatapultCompilerBlazeKit
{
	public class Resources
	{
		public Resources()
		{
		}
	}

	abstract class LocalizedStrings : StringManager
	{
		public static string Get( int id, String s )
		{
			return TELTATRO.CoreKit.StringManager.Get( typeof( LocalizedStrings ), id, s );
		}

		public static string Get( StringList langs, int id, String s )
		{
			return TELTATRO.CoreKit.StringManager.Get( langs, typeof( LocalizedStrings ), id, s );
		}

		public static string GetSL( int id, String s )
		{
			return TELTATRO.CoreKit.StringManager.GetSL( typeof( LocalizedStrings ), id, s );
		}
	}

}
