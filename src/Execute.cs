/*
 * Runs the schedule: Start loads the configuration once, starts a one-minute timer and runs the
 * first pass at once, and every later pass comes from the timer. A pass drops finished
 * ChangeMonitor objects, rereads the configuration, and for each batch timer due today moves the
 * batch to its automatic step, pushes that timer to the same time tomorrow, saves the
 * configuration and starts a monitor. The monitor list is the only state kept between passes.
 */
using System;
using System.Collections.Generic;
using System.Timers;

namespace DrariVan
{
    public static class Execute
    {
        private static int _timerInterval = 60000; // 1 min
        private static List<ChangeMonitor> _changeMonitorList = new List<ChangeMonitor>();
        private static System.Timers.Timer _timer;

        public static void Start()
        {
            // Wait for five seconds so VS can attach itself if debugging and resume running.
            System.Threading.Thread.Sleep(5000); 

            Exception exc;
            // Reading Settings here also fixes the configuration paths; a false result, including
            // a first run that only creates a new file, stops before any timer starts.
            if (!Configuration.Settings.ReadConfigurationSettings(out exc)) // Did not read configuration settings properly for first time run. Exit!
            {
                Log.WriteLog("There was an error while loading configuration." + Environment.NewLine + "Filename: " + Configuration.ConfigurationFilename + Environment.NewLine + exc.Message + Environment.NewLine + exc.StackTrace);
                return;
            }

            _timer = new System.Timers.Timer(_timerInterval);
            _timer.Elapsed += _timer_Elapsed;
            _timer.Enabled = true;

            Log.Debug("Main timer started.");
            Log.Debug("Running first pass.");
            Process();
        }

        public static void Stop()
        {
            // Start returns before creating the timer when the configuration cannot be read, and
            // the null check covers that case.
            if(_timer != null)
            {
                _timer.Enabled = false;
                _changeMonitorList.Clear();
            }
        }

        private static void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Process();
        }

        private static void Process()
        {
            Log.Debug("Main timer tick: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

            // Drops monitors that report IsDone, including those that gave up after retries.
            _changeMonitorList.RemoveAll(elem => elem.IsDone);
            // Picks wording from the count: 0 gives no active monitors, 1 the singular form, and 2
            // or more the plural with the number.
            Log.Debug("Currently" + (_changeMonitorList.Count > 1 ? " there are " + _changeMonitorList.Count + " change monitors active." : _changeMonitorList.Count == 0 ? " there are no active change monitors." : " there is 1 active change monitor."));

            Exception exc;
            // Rereading on each pass picks up edits to the file and the Start times saved by
            // earlier passes.
            if (!Configuration.Settings.ReadConfigurationSettings(out exc)) // Did not read configuration settings properly. Exit!
            {
                Log.WriteLog("There was an error while loading configuration." + Environment.NewLine + exc.Message + Environment.NewLine + exc.StackTrace);
                return;
            }

            foreach (Batch batch in Configuration.Settings.Batches)
            {
                Log.Debug("Checking timers for batch id: " + batch.BatchId);
                foreach (Timer timer in batch.Timers)
                {
                    // A timer is due once its full Start date and time has passed; after it fires,
                    // Start is moved to tomorrow below, and the saved value keeps it from matching
                    // on later passes today.
                    if (timer.Start < DateTime.Now)
                    {
                        // Example: on a Wednesday DayOfWeek casts to 3, so Days "12345" matches
                        // and "06" does not.
                        if (timer.Days.IndexOf(((int)DateTime.Now.DayOfWeek).ToString()) > -1) // We have time to execute
                        {
                            Log.Debug("Found timer to execute. " + timer.Start.ToString("yyyy-MM-dd HH:mm:ss"));
                            // IsBatchOwned returns false only for STATUS "1", so any other status
                            // skips this timer without moving its Start forward, and the next pass
                            // tries again.
                            if (Queries.IsBatchOwned(batch.BatchId))
                            {
                                Log.WriteLog("Batch Id " + batch.BatchId + " is already owned.");
                                continue;
                            }
                            int autocreateId;
                            string error;
                            // The error text from Queries is discarded here; only the step name
                            // reaches the log.
                            if (!Queries.GetStepId(batch.BatchId, batch.AutocreateStep, out autocreateId, out error))
                            {
                                Log.WriteLog("Could not get AUTOCREATE_STEP (" + batch.AutocreateStep + ") id for batch id " + batch.BatchId + ". Invalid name?");
                                continue;
                            }
                            int inactiveId;
                            if(!Queries.GetStepId(batch.BatchId, batch.InactiveStep, out inactiveId, out error))
                            {
                                Log.WriteLog("Could not get INACTIVE_STEP (" + batch.InactiveStep + ") id for batch id " + batch.BatchId + ". Invalid name?");
                                continue;
                            }
                            Log.Debug("Found id for steps. " + Environment.NewLine + batch.AutocreateStep + ": " + autocreateId + Environment.NewLine + batch.InactiveStep + ": " + inactiveId);

                            // Do stuff now.
                            string stepStart;
                            string lastUpdate;
                            // The updated batch row supplies STEPSTART and LASTUPDATE, which the
                            // monitor uses as its baseline.
                            if(!Queries.SetBatchToStep(batch.BatchId,autocreateId, out stepStart, out lastUpdate, out error))
                            {
                                Log.WriteLog("Was not able to update step id." + Environment.NewLine + "Batch id: " + batch.BatchId + Environment.NewLine + "Desired step id: " + autocreateId);
                                continue;
                            }

                            // Spawn change monitor
                            Log.Debug("Creating and initializing change monitor for batch id " + batch.BatchId + ".");
                            ChangeMonitor cm = new ChangeMonitor();
                            cm.BatchId = batch.BatchId;
                            cm.AutocreateStepId = autocreateId;
                            cm.InactiveStepId = inactiveId;
                            cm.StepStart = stepStart;
                            cm.LastUpdate = lastUpdate;
                            // Get older date out of the way
                            DateTime tomorrow = DateTime.Now.AddDays(1);
                            // Only the time of day is kept: a Start of 06:30:00 on any earlier day
                            // becomes 06:30:00 on the day after the current one, so missed days
                            // are not made up.
                            timer.Start = new DateTime(tomorrow.Year, tomorrow.Month, tomorrow.Day, timer.Start.Hour, timer.Start.Minute, timer.Start.Second);
                            // The batch has already moved to the automatic step, so a failed save
                            // is logged and the batch is still monitored.
                            if (!Configuration.Settings.WriteConfigurationSettings(out exc)) // Could not save the configuration settings.
                            {
                                Log.WriteLog(exc.Message + Environment.NewLine + exc.StackTrace);
                            }
                            // The monitor is started before it is listed; it runs on its own timer
                            // and is removed by a later pass once it sets IsDone.
                            cm.Start();
                            _changeMonitorList.Add(cm);
                        }
                    }
                }
            }
        }
    }
}
