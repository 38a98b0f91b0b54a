/*
 * Static wrappers that forward plugin messages to the shared logging service, tagged with the
 * MAPSPlugin originator; the service is looked up on every call rather than cached.
 */
using Maps.Common.Services;
using Maps.Common.Services.Logging;
using System;

namespace Maps.Avizo2D.Plugin.Properties
{
	public static class Log
	{
		static ILoggingService LoggingService => MapsServices.GetService<ILoggingService>();

		public static void Info(string logMessage)
		{
			LoggingService.LogInfo(logMessage, Originator.MAPSPlugin);
		}

		public static void Warning(string logMessage)
		{
			LoggingService.LogWarning(logMessage, Originator.MAPSPlugin, null);
		}

		public static void Error(string logMessage, Exception exception = null)
		{
			LoggingService.LogError(logMessage, Originator.MAPSPlugin, exception);
		}
	}
}
