/*
 * Static helpers that percent-encode and decode URL text and query strings. MakeUrl adds a
 * parameter dictionary to a base URL through the dictionary UrlEncode, which passes each key and
 * value to the private StringBuilder encoder, so text is escaped byte by byte from its UTF-8 form.
 * UrlDecode reverses this, turning '+' into a space and %XX into a byte, then reads the collected
 * bytes as UTF-8.
 */
using UnityEngine;
using System;
using System.Text;
using System.Collections.Generic;

namespace Quaravel.Http
{
	/// <summary>
	/// Http utility functions.
	/// 
	/// Does not rely on any threading or stateful implementations
	/// and should thus be thread-safe
	/// </summary>
	internal static class HttpUtility
	{
		private const string UrlEncodeReservedCharacters = "!*'();:@&=+$,/?#[]";
		/// <summary>
		/// A byte in the reserved set, or outside this set, is written as %xx; a non-ASCII
		/// character is escaped once per UTF-8 byte, so "é" becomes "%c3%a9".
		/// </summary>
		private const string UrlEncodeUnreservedCharacters = "abcdefghijklmnopqrstuvwxyzABCEFGHIJKLMNOPQRSTUVWXYZ0123456789-_.~";

		public static string UrlDecode ( this string pString )
		{
			// Each input character yields at most one byte, and a three-character %XX yields one,
			// so the string length bounds the buffer.
			byte[] lBytes = new byte[pString.Length];
			int lBytesIndex = 0;
			for ( int i = 0; i < pString.Length; i++ )
			{
				if ( pString[i] == '+' )
				{
					lBytes[lBytesIndex++] = (byte)' ';
				}
				else if ( pString[i] == '%' )
				{
					// If there are fewer than two characters after '%', the escape can't be
					// parsed, or a character is above 255, decoding stops and only the bytes
					// gathered so far are returned.
					if ( pString.Length < i + 3 )
					{
						Console.WriteLine ( "HttpUtility.cs. (Error): Bad urlencoded string" );
						break;
					}

					string lHexValText = pString.Substring ( i + 1, 2 );
					i += 2;

					byte lVal;
					if ( !byte.TryParse ( lHexValText, System.Globalization.NumberStyles.AllowLeadingWhite | System.Globalization.NumberStyles.AllowTrailingWhite | System.Globalization.NumberStyles.AllowHexSpecifier, null, out lVal ) )
					{
						Console.WriteLine ( "HttpUtility.cs. (Error): Bad urlencode entity: " + lHexValText );
						break;
					}

					lBytes[lBytesIndex++] = lVal;
				}
				else
				{
					if ( pString[i] >= 256 )
					{
						Console.WriteLine ( "HttpUtility.cs. (Error): Character out of range" );
						break;
					}

					lBytes[lBytesIndex++] = (byte)pString[i];
				}
			}

			return Encoding.UTF8.GetString ( lBytes, 0, lBytesIndex );
		}

		private static void UrlEncode ( string pString, StringBuilder pSB )
		{
			byte[] lBytes = Encoding.UTF8.GetBytes ( pString );
			for ( int i = 0; i < lBytes.Length; i++ )
			{
				if ( UrlEncodeReservedCharacters.IndexOf ( (char)lBytes[i] ) >= 0 || UrlEncodeUnreservedCharacters.IndexOf ( (char)lBytes[i] ) < 0 )
				{
					pSB.AppendFormat ( "%{0:x2}", lBytes[i] );
				}
				else
				{
					pSB.Append ( (char)lBytes[i] );
				}
			}
		}

		public static string UrlEncode ( this string pString )
		{
			StringBuilder lSB = new StringBuilder ();
			UrlEncode ( pString, lSB );
			return lSB.ToString ();
		}

		public static string UrlEncode ( this Dictionary<string, string> pParameters )
		{
			StringBuilder lSB = new StringBuilder ();
			foreach ( KeyValuePair<string, string> lParam in pParameters )
			{
				// An ampersand goes before every pair but the first, so {a:1, b:2} gives
				// "a=1&b=2".
				if ( lSB.Length != 0 )
				{
					lSB.Append ( "&" );
				}

				UrlEncode ( lParam.Key, lSB );
				lSB.Append ( "=" );
				UrlEncode ( lParam.Value, lSB );
			}

			return lSB.ToString ();
		}

		public static Dictionary<string, string> URLDecodeParameters ( string pParameters )
		{
			Dictionary<string, string> lVals = new Dictionary<string, string> ();
			foreach ( string param in pParameters.Split ( '&' ) )
			{
				string[] lTuple = param.Split ( '=' );
				// Dictionary.Add throws when a decoded key repeats.
				lVals.Add ( lTuple[0].UrlDecode (), lTuple[1].UrlDecode () );
			}

			return lVals;
		}

		public static string MakeUrl ( string pBaseURL, Dictionary<string, string> pParameters )
		{
			string lUrl = pBaseURL;
			// A null or empty dictionary returns the base URL unchanged, with no '?'.
			if ( pParameters != null && pParameters.Count > 0 )
			{
				lUrl += "?" + pParameters.UrlEncode ();
			}

			return lUrl;
		}
	}
}
