// Replacement for the maker's Logging library: the logger interface the product writes to, its level and a tag prefixer.
using System;

namespace Logging
{
	public enum LogLevel
	{
		Debug,
		Info,
		Warning
	}

	public interface ILogger
	{
		LogLevel LogLevel { get; }
		void Info(string message);
		void Info(string format, params object[] args);
		void Warning(string message);
		void Warning(string message, Exception ex);
		void Warning(string format, params object[] args);
		void Debug(string message);
	}

	/// <summary>Prefixes every message with "[tag] " and passes it on to the inner logger.</summary>
	public class TaggedLogger : ILogger
	{
		private readonly string _prefix;
		private readonly ILogger _logger;

		public TaggedLogger(string tag, ILogger logger)
		{
			_prefix = "[" + tag + "] ";
			_logger = logger;
		}

		public LogLevel LogLevel => _logger.LogLevel;

		public void Info(string message) => _logger.Info(_prefix + message);

		public void Info(string format, params object[] args) => _logger.Info(_prefix + string.Format(format, args));

		public void Warning(string message) => _logger.Warning(_prefix + message);

		public void Warning(string message, Exception ex) => _logger.Warning(_prefix + message, ex);

		public void Warning(string format, params object[] args) => _logger.Warning(_prefix + string.Format(format, args));

		public void Debug(string message) => _logger.Debug(_prefix + message);
	}
}
