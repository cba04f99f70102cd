/*
 * Adapts a log4net ILog to ISimpleLog so code written against ISimpleLog can write through
 * log4net. Level methods call the matching ILog method directly. AppEvent, AppEventDetail and both
 * ExceptionHandled overloads go through LogHelper static methods, passing the wrapped logger
 * along.
 */
using System;
using log4net;

namespace Jalsatro.Install.Common
{
    public class LogWrapper : ISimpleLog
    {
        /// <summary>
        /// Kept for the wrapper's lifetime. The constructor does not check it for null, so a null
        /// logger shows up only when a method first uses it.
        /// </summary>
        private readonly ILog _logger;

        public LogWrapper(ILog logger)
        {
            _logger = logger;
        }

        public void AppEvent(string message, params object[] args)
        {
            LogHelper.AppEvent(_logger, message, args);
        }

        public void AppEventDetail(string message, params object[] args)
        {
            LogHelper.AppEventDetail(_logger, message, args);
        }

        public void Info(string message)
        {
            _logger.Info(message);
        }

        public void Warn(string message)
        {
            _logger.Warn(message);
        }

        public void Error(string message)
        {
            _logger.Error(message);
        }

        public void Warn(string message, Exception ex)
        {
            _logger.Warn(message, ex);
        }

        public void Error(string message, Exception ex)
        {
            _logger.Error(message, ex);
        }

        public void Debug(string message)
        {
            _logger.Debug(message);
        }

        public void DebugFormat(string message, params object[] args)
        {
            // args are passed on unchanged, so log4net does the formatting after its own level
            // check.
            _logger.DebugFormat(message, args);
        }

        public void InfoFormat(string message, params object[] args)
        {
            _logger.InfoFormat(message, args);
        }

        public void ExceptionHandled(Exception ex)
        {
            LogHelper.ExceptionHandled(_logger, ex);
        }

        public void ExceptionHandled(string errorDetail, Exception ex)
        {
            LogHelper.ExceptionHandled(_logger, errorDetail, ex);
        }
    }
}
