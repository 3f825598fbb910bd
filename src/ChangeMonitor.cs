/*
 * Watches one batch after the scheduler has moved it to its automatic step. Start records the
 * batch's LASTUPDATE text and starts a five-second timer, and each tick rereads the batch row
 * through Queries. When LASTUPDATE differs from the stored text and STATUS reads "1", the batch is
 * moved to InactiveStepId and the monitor stops itself. IsDone is the only signal back to Execute,
 * which removes finished monitors on its next one-minute pass.
 */
using System;
using System.Timers;

namespace DrariVan
{
    public class ChangeMonitor
    {
        private static int _timerInterval = 5000; // 5 sec
        private const int MAX_RETRIES = 3;
        private System.Timers.Timer _timer;
        public bool IsDone;

        private DateTime _startDateTime;
        private DateTime _lastUpdateDateTime;
        private int retry;


        public int BatchId { get; set; }
        public int AutocreateStepId { get; set; }
        public int InactiveStepId { get; set; }
        public string StepStart { get; set; }
        public string LastUpdate { get; set; }

        public void Start()
        {
            Log.Debug(BatchId.ToString() + " | Change monitor started... (" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ").");
            _startDateTime = DateTime.Now;
            // LastUpdate must be set before Start and must parse as a date, or Start throws before
            // the timer exists.
            _lastUpdateDateTime = DateTime.Parse(LastUpdate);

            _timer = new System.Timers.Timer(_timerInterval);
            _timer.Elapsed += _timer_Elapsed;
            _timer.Enabled = true;
        }

        private void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Process();
        }

        private void Process()
        {
            Log.Debug(BatchId + " | Change monitor timer tick: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            // run queries
            int stepId;
            string batchStatus;
            string stepStart;
            string lastUpdate;
            string error;
            if(!Queries.GetBatchInformation(this.BatchId, out stepId, out batchStatus, out stepStart, out lastUpdate, out error))
            {
                // After three failed reads, the timer stops and IsDone lets the scheduler drop it.
                if (retry >= MAX_RETRIES)
                {
                    _timer.Enabled = false;
                    IsDone = true;
                    Log.WriteLog("Was not able to retrieve batch information to monitor step.  Will try " + (MAX_RETRIES - retry) + " more time" + ((MAX_RETRIES - retry) == 1 ? "" : "s") + "." + Environment.NewLine + "Batch id: " + BatchId);
                    return;
                }
                else
                {
                    retry++;
                    Log.WriteLog("Was not able to retrieve batch information to monitor step.  Will try " + (MAX_RETRIES - retry) + " more time" + ((MAX_RETRIES - retry) == 1 ? "" : "s") + "." + Environment.NewLine + "Batch id: " + BatchId);
                }
            }

            Log.Debug(BatchId + " | Step: " + stepId + " | Status: " + batchStatus + " | Step start: " + stepStart + " | Last Update: " + lastUpdate);
            // An unchanged LASTUPDATE text means nothing has changed yet, so the timer stays on
            // and the next tick checks again.
            if (lastUpdate == this.LastUpdate)
                return;
            if(batchStatus != "1")
                return;

            // Moving to the inactive step ends monitoring whether or not it succeeds; a failure is
            // logged with the database error text.
            if(!Queries.SetBatchToStep(BatchId,InactiveStepId, out error))
            {
                _timer.Enabled = false;
                Log.WriteLog("Could not change batch to inactive step, will stop monitor for batch id " + BatchId + "." + Environment.NewLine + error);
                IsDone = true;
                return;
            }

            _timer.Enabled = false;
            Log.Debug("Batch id '" + BatchId + "' was successfully set to inactive step, will stop change monitor.");
            IsDone = true;
        }
    }
}
