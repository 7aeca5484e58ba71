/*
 * Exception type for rejected input data, carrying only a message.
 */
using System;

namespace ChallengeControllerInternals
{
	public class InvalidInputDataException : Exception
	{
		public InvalidInputDataException(string message)
			: base(message)
		{
		}
	}
}
