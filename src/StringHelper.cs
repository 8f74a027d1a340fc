/*
 * Applies each replacement in the dictionary's enumeration order to the previous result, so later
 * keys can match text inserted by earlier ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PlayerBuildProgramLibrary
{
	public static class StringHelper
	{
		public static string Replace(this string text, Dictionary<string, string> replace)
		{
			return replace.Aggregate(text, (current, keyValuePair) => current.Replace(keyValuePair.Key, keyValuePair.Value));
		}
	}
}
