/*
 * Runs the housekeeper's short, minute and hour work when called, then clears the matching busy
 * flag on IServerStatus. Minute and hour runs are wrapped in an Application Insights dependency
 * operation so their duration is tracked, and exceptions from the housekeeper are logged rather
 * than rethrown. Each callback skips housekeeping while a stop is in progress.
 */
using System;
using Garmevan.StoragePlatform.Common.Interface;
using Garmevan.StoragePlatform.Common.Properties;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using NLog;

namespace Garmevan.StoragePlatform.Common
{
    public class SPTimerCallbacks : ISPTimerCallbacks
    {
        private readonly IServerStatus _serverStatus;
        private readonly ISPTelemetryHelper _telemetryHelper;
        private readonly ISPHouseKeeper _houseKeeper;
        /// <summary>
        /// Resolved once, at type initialisation, from ServerStatus.Instance; falls back to
        /// SPServerManager when no logger name is set.
        /// </summary>
        private static readonly Logger _logger = LogManager.GetLogger(ServerStatus.Instance.LoggerName ?? "SPServerManager");
        protected bool StopInProgress => _serverStatus.StopInProgress;

        public SPTimerCallbacks(IServerStatus serverStatus, ISPHouseKeeper houseKeeper, ISPTelemetryHelper telemetryHelper)
        {
            _serverStatus = serverStatus;
            _houseKeeper = houseKeeper;
            _telemetryHelper = telemetryHelper;
        }

        public void ShortTimerCallback(TimeSpan timeOfDay)
        {
            // Returning here skips the finally below, so ShortTimerBusy keeps its value; the hour
            // callback instead clears its flag before returning.
            if (StopInProgress)
            {
                return;
            }

            try
            {
                _houseKeeper.OnShortTimer();
            }
            catch (Exception exc)
            {
                _logger.Error(exc, Resources.x_in_short_timer, exc.GetType().Name);
            }
            finally
            {
                // Placed in finally so the flag resets whether OnShortTimer returns or throws.
                _serverStatus.ShortTimerBusy = false;
            }
        }

        public void MinuteTimerCallback(TimeSpan timeOfDay)
        {
            if (StopInProgress)
                return;

            // The using covers the whole try statement, so the operation ends after the flag is
            // cleared. The "c" format gives the time of day as, for example, 13:05:00.
            using (_telemetryHelper.TelemetryClient.StartOperation(new DependencyTelemetry("Timer", null,
                "Minute Timer", timeOfDay.ToString("c"))))
                try
                {
                    _houseKeeper.OnMinuteTimer(timeOfDay);
                }
                catch (Exception exc)
                {
                    _logger.Error(exc, Resources.x_in_minute_timer, exc.GetType().Name);
                }
                finally
                {
                    _serverStatus.MinuteTimerBusy = false;
                }
        }

        public void HourTimerCallback(TimeSpan timeOfDay)
        {
            if (StopInProgress)
            {
                _serverStatus.HourTimerBusy = false;
                return;
            }

            using (_telemetryHelper.TelemetryClient.StartOperation(new DependencyTelemetry("Timer", null,
                "Hour Timer", timeOfDay.ToString("c"))))
            {
                try
                {
                    _houseKeeper.OnHourTimer(timeOfDay);
                }
                catch (Exception exc)
                {
                    _serverStatus.HourTimerBusy = false;
                    _logger.Error(exc, Resources.x_in_hourly_timer, exc.GetType().Name);
                }
                finally
                {
                    _serverStatus.HourTimerBusy = false;
                }
            }
        }
    }
}
