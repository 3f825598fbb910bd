using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace DrariVan.Tests
{
    /// <summary>
    /// Each test starts the SQL Server stand-in on a free loopback port with a new database, and
    /// writes a configuration that points at it. Batch ids differ between tests, since the change
    /// monitors of an earlier test go on polling.
    /// </summary>
    public class SchedulingTests
    {
        /// <summary>
        /// These ids match the PVCAP_JOBSTEP_1 rows inserted below. The configuration names steps
        /// by NAME, and the database refers to them by STEPID.
        /// </summary>
        private const int CaptureStep = 10, AutocreateStep = 11, InactiveStep = 12;
        /// <summary>
        /// The weekday as one digit, 0 for Sunday to 6 for Saturday, which is the form Timer.Days
        /// holds. On a Wednesday this is "3".
        /// </summary>
        private static readonly string Today = ((int)DateTime.Now.DayOfWeek).ToString();
        /// <summary>
        /// Three days before today at 07:30:15, so every timer is already overdue when Start runs.
        /// </summary>
        private static readonly DateTime Passed = DateTime.Today.AddDays(-3).AddHours(7).AddMinutes(30).AddSeconds(15);

        private string _connectionString;

        private void StartStandIn(params Batch[] batches)
        {
            string folder = Fresh.ConfigurationFolder();
            Directory.CreateDirectory(folder);
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            string database = Path.Combine(folder, "capture.db");
            new Thread(() => SqlServerStandIn.Program.Main(new[] { port.ToString(), database })) { IsBackground = true }.Start();
            _connectionString = "Data Source=127.0.0.1," + port + ";User ID=sa;Password=none";
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    Sql("INSERT INTO PVCAP_JOBSTEP_1 (STEPID, JOBID, NAME) VALUES (@p0, 1, 'CAPTURE'), (@p1, 1, 'AUTOCREATE'), (@p2, 1, 'INACTIVE')",
                        CaptureStep, AutocreateStep, InactiveStep);
                    break;
                }
                catch (SqlException) when (attempt < 50)
                {
                    Thread.Sleep(100);
                }
            }

            // The settings are written to the file because Execute.Start reads its configuration
            // from there.
            Configuration.Settings.ConnectionString = _connectionString;
            Configuration.Settings.Batches.AddRange(batches);
            Exception exc;
            Assert.True(Configuration.Settings.WriteConfigurationSettings(out exc));
        }

        private void AddBatch(int batchId, int status)
        {
            Sql("INSERT INTO PVCAP_BATCH_1 (BATCHID, JOBID, STEPID, STATUS, STEPSTART, LASTUPDATE, ISDELETED) VALUES (@p0, 1, @p1, @p2, '2026-12-01 08:00:00', '2026-12-01 08:00:00', 0)",
                batchId, CaptureStep, status);
        }

        private int StepOf(int batchId)
        {
            return int.Parse(Sql("SELECT STEPID FROM PVCAP_BATCH_1 WHERE BATCHID = @p0", batchId));
        }

        /// <summary>
        /// Runs a statement with its values as parameters @p0, @p1, ... and returns the first
        /// column of the first row as a string.
        /// </summary>
        private string Sql(string sql, params object[] values)
        {
            using (SqlConnection connection = new SqlConnection(_connectionString))
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                connection.Open();
                return Convert.ToString(command.ExecuteScalar());
            }
        }

        private static Batch NewBatch(int batchId, string autocreateStep, string days)
        {
            return new Batch
            {
                BatchId = batchId,
                AutocreateStep = autocreateStep,
                InactiveStep = "INACTIVE",
                Timers = new List<Timer> { new Timer { Days = days, Start = Passed } }
            };
        }

        private static List<ChangeMonitor> ChangeMonitors()
        {
            return (List<ChangeMonitor>)Fresh.GetField(typeof(Execute), "_changeMonitorList");
        }

        private static Timer SavedTimer(int batchId)
        {
            Exception exc;
            Assert.True(Configuration.Settings.ReadConfigurationSettings(out exc));
            return Assert.Single(Configuration.Settings.Batches.Find(batch => batch.BatchId == batchId).Timers);
        }

        [Fact]
        public void DueBatchMovesToAutocreateStepAndItsTimerToTomorrow()
        {
            StartStandIn(NewBatch(1, "AUTOCREATE", Today));
            AddBatch(1, 1);

            Execute.Start();

            Assert.Equal(AutocreateStep, StepOf(1));
            // The new start is tomorrow at Passed's time of day, not Passed plus one day.
            Assert.Equal(DateTime.Today.AddDays(1) + Passed.TimeOfDay, SavedTimer(1).Start);
        }

        [Fact]
        public void MissingOwnedUnknownStepAndOtherWeekdayBatchesAreLeftAlone()
        {
            // All weekday digits except today's. On a Wednesday this gives "012456".
            string otherDays = "0123456".Replace(Today, "");
            // Batch 9 has no database row, batch 2 has status 2, batch 3 names a step that does
            // not exist, and batch 4 is not due today. None of them may move.
            StartStandIn(NewBatch(9, "AUTOCREATE", Today), NewBatch(2, "AUTOCREATE", Today), NewBatch(3, "NO SUCH STEP", Today), NewBatch(4, "AUTOCREATE", otherDays));
            AddBatch(2, 2);
            AddBatch(3, 1);
            AddBatch(4, 1);

            Execute.Start();

            for (int batchId = 2; batchId <= 4; batchId++)
            {
                Assert.Equal(CaptureStep, StepOf(batchId));
                Assert.Equal(Passed, SavedTimer(batchId).Start);
            }
            Assert.Equal(Passed, SavedTimer(9).Start);
        }

        [Fact]
        public void FailedSaveStillMonitorsTheMovedBatchAndGoesOn()
        {
            StartStandIn(NewBatch(6, "AUTOCREATE", Today), NewBatch(7, "AUTOCREATE", Today));
            AddBatch(6, 1);
            AddBatch(7, 1);

            // Another program holds the file open for reading, so it can be read but not saved.
            using (new FileStream(Configuration.ConfigurationFilename, FileMode.Open, FileAccess.Read, FileShare.Read))
                Execute.Start();

            Assert.Equal(AutocreateStep, StepOf(6));
            Assert.Equal(AutocreateStep, StepOf(7));
            // Both moved batches are monitored, in batch order, even though the configuration
            // could not be saved.
            Assert.Equal(new[] { 6, 7 }, ChangeMonitors().ConvertAll(monitor => monitor.BatchId));
        }

        [Fact]
        public void ChangeMonitorMovesUpdatedBatchToInactiveStep()
        {
            StartStandIn(NewBatch(5, "AUTOCREATE", Today));
            AddBatch(5, 1);
            Execute.Start();
            ChangeMonitor monitor = Assert.Single(ChangeMonitors());

            // With LASTUPDATE unchanged, the monitor must still be waiting after six seconds and
            // the batch must stay in the autocreate step.
            Thread.Sleep(6000);
            Assert.False(monitor.IsDone);
            Assert.Equal(AutocreateStep, StepOf(5));

            // A LASTUPDATE different from the one AddBatch wrote counts as a change. The monitor
            // is polled for up to 15 seconds (30 × 500 ms).
            Sql("UPDATE PVCAP_BATCH_1 SET LASTUPDATE = '2026-12-01 09:00:00', STATUS = 1 WHERE BATCHID = @p0", 5);
            for (int poll = 0; poll < 30 && !monitor.IsDone; poll++)
                Thread.Sleep(500);

            Assert.True(monitor.IsDone);
            Assert.Equal(InactiveStep, StepOf(5));
        }

        [Fact]
        public void ChangeMonitorGivesUpOnADeletedBatch()
        {
            StartStandIn(NewBatch(8, "AUTOCREATE", Today));
            AddBatch(8, 1);
            Execute.Start();
            ChangeMonitor monitor = Assert.Single(ChangeMonitors());

            Sql("DELETE FROM PVCAP_BATCH_1 WHERE BATCHID = @p0", 8);
            // The monitor is given up to 30 seconds (60 × 500 ms) to notice that the row is gone.
            for (int poll = 0; poll < 60 && !monitor.IsDone; poll++)
                Thread.Sleep(500);

            Assert.True(monitor.IsDone);
        }
    }
}
