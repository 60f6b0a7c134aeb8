/*
 * Carries a ProjectError in an exception; when no message is given, the error's ToString text
 * becomes the message.
 */
using System;

namespace BadgeMaker
{
	public class ProjectException : Exception
	{
		public ProjectException(ProjectError error, string message = null, Exception innerException = null)
			: base(message ?? error.ToString(), innerException)
		{
			Error = error;
		}

		public ProjectError Error { get; }
	}
}
