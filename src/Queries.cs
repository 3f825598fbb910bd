/*
 * Holds the database calls used by the scheduler and the monitors. Each call opens its own
 * connection from the configured connection string and binds the batch id as an integer parameter.
 * IsBatchOwned reads one status value, GetStepId and GetBatchInformation read rows, and
 * SetBatchToStep writes the step and reads back the changed row in the same statement.
 * IsBatchOwned lets exceptions escape, while the other methods return false with a message in
 * error; each row read requires exactly one matching row.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;

namespace DrariVan
{
    class Queries
    {
        /// <summary>
        /// Returns false only when STATUS reads exactly "1", and true for any other value, also
        /// when the batch row is missing.
        /// </summary>
        internal static bool IsBatchOwned(int batchId)
        {
            try
            {
                // A new connection is made per call and is closed when the using block ends,
                // including when an exception leaves it.
                using (SqlConnection connection = new SqlConnection(DrariVan.Configuration.Settings.ConnectionString))
                {
                    string sql = @"SELECT STATUS FROM PVCAP_BATCH_1 WHERE BATCHID = @BatchId;";
                    connection.Open();

                    using (SqlCommand command = new SqlCommand(sql, connection))
                    {
                        command.Parameters.Add(new SqlParameter { ParameterName = "@BatchId", SqlDbType = System.Data.SqlDbType.Int }).Value = batchId;
                        // Convert.ToString turns a missing row (null) or a NULL column (DBNull)
                        // into an empty string and a numeric 1 into "1", so the comparison works
                        // for either column type.
                        string status = Convert.ToString(command.ExecuteScalar());
                        if (status == "1") // Batch is being modified
                            return false;
                        else
                            return true;
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Looks up the id of the named step in the job the batch belongs to, ignoring deleted
        /// batches; value stays -1 whenever false is returned.
        /// </summary>
        internal static bool GetStepId(int batchId, string stepName, out int value, out string error)
        {
            error = null;
            value = -1;
            try
            {
                using (SqlConnection connection = new SqlConnection(DrariVan.Configuration.Settings.ConnectionString))
                {
                    using (SqlCommand command = connection.CreateCommand())
                    {
                        command.CommandType = CommandType.Text;
                        // The NAME test in WHERE removes rows where the outer join found no step,
                        // so an unknown name or a deleted or missing batch yields zero rows.
                        command.CommandText = @"SELECT PVCAP_JOBSTEP_1.STEPID FROM PVCAP_BATCH_1 LEFT OUTER JOIN PVCAP_JOBSTEP_1 ON PVCAP_BATCH_1.JOBID = PVCAP_JOBSTEP_1.JOBID WHERE (PVCAP_BATCH_1.BATCHID = @BatchId) AND (PVCAP_BATCH_1.ISDELETED = 0) AND (PVCAP_JOBSTEP_1.NAME = @StepName)";
                        command.Parameters.AddWithValue("@StepName", stepName);
                        command.Parameters.Add(new SqlParameter { ParameterName = "@BatchId", SqlDbType = System.Data.SqlDbType.Int }).Value = batchId;
                        connection.Open();

                        DataTable resultTable = new DataTable();
                        SqlDataAdapter adapter = new SqlDataAdapter(command);
                        adapter.Fill(resultTable);
                        connection.Close();
                        // Two steps with the same name in one job give more than one row, and the
                        // lookup is refused rather than picking either one.
                        if (resultTable.Rows.Count > 1)
                        {
                            error = "Error: " + System.Reflection.MethodBase.GetCurrentMethod().Name + Environment.NewLine + " -There was more than one match.";
                            return false;
                        }
                        else if (resultTable.Rows.Count == 0)
                        {
                            error = "Error: " + System.Reflection.MethodBase.GetCurrentMethod().Name + Environment.NewLine + " -Could not find step id for " + stepName + ".";
                            return false;
                        }
                        // The value goes through ToString and int.Parse, so a value that does not
                        // parse throws and is reported through the catch.
                        value = int.Parse(resultTable.Rows[0][0].ToString());
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                error = "Error: " + System.Reflection.MethodBase.GetCurrentMethod().Name + Environment.NewLine + " -" + e.Message + Environment.NewLine + e.StackTrace;
                return false;
            }
        }

        /// <summary>
        /// Reads the batch row and returns STATUS, STEPSTART and LASTUPDATE as strings and STEPID
        /// as an int; all four columns must exist, or the row lookup throws and the method returns
        /// false.
        /// </summary>
        internal static bool GetBatchInformation(int batchId, out int stepId, out string status, out string stepStart, out string lastUpdate, out string error)
        {
            error = null;
            status = null;
            stepStart = null;
            lastUpdate = null;
            stepId = -1;
            try
            {
                using (SqlConnection connection = new SqlConnection(DrariVan.Configuration.Settings.ConnectionString))
                {
                    using (SqlCommand command = connection.CreateCommand())
                    {
                        command.CommandType = CommandType.Text;
                        command.CommandText = @"SELECT * FROM PVCAP_BATCH_1 WHERE PVCAP_BATCH_1.BATCHID = @BatchId";
                        command.Parameters.Add(new SqlParameter { ParameterName = "@BatchId", SqlDbType = System.Data.SqlDbType.Int }).Value = batchId;
                        connection.Open();

                        DataTable resultTable = new DataTable();
                        SqlDataAdapter adapter = new SqlDataAdapter(command);
                        adapter.Fill(resultTable);
                        connection.Close();
                        if (resultTable.Rows.Count > 1)
                        {
                            error = "Error: " + System.Reflection.MethodBase.GetCurrentMethod().Name + Environment.NewLine + " -There was more than one match while updating step id for batch: " + batchId.ToString() + ".";
                            return false;
                        }
                        else if (resultTable.Rows.Count == 0)
                        {
                            error = "Error: " + System.Reflection.MethodBase.GetCurrentMethod().Name + Environment.NewLine + " -Could not find batch id " + batchId.ToString() + " to update step.";
                            return false;
                        }
                        status = resultTable.Rows[0]["STATUS"].ToString();
                        stepStart = resultTable.Rows[0]["STEPSTART"].ToString();
                        // LASTUPDATE is formatted by ToString in the same way as the text
                        // SetBatchToStep returns, so ChangeMonitor's string comparison matches
                        // when the stored value is unchanged.
                        lastUpdate = resultTable.Rows[0]["LASTUPDATE"].ToString();
                        stepId = int.Parse(resultTable.Rows[0]["STEPID"].ToString());
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                error = "Error: " + System.Reflection.MethodBase.GetCurrentMethod().Name + Environment.NewLine + " -" + e.Message + Environment.NewLine + e.StackTrace;
                return false;
            }
        }

        /// <summary>
        /// Used where only success matters; the changed row's STEPSTART and LASTUPDATE are read and
        /// dropped.
        /// </summary>
        internal static bool SetBatchToStep(int batchId, int stepId, out string error)
        {
            string stepStart;
            string lastUpdate;
            return SetBatchToStep(batchId, stepId, out stepStart, out lastUpdate, out error);
        }

        /// <summary>
        /// Sets STEPID for the batch and, through OUTPUT Inserted.*, returns the row as it stands
        /// after the update in the same statement.
        /// </summary>
        internal static bool SetBatchToStep(int batchId, int stepId, out string stepStart, out string lastUpdate, out string error)
        {
            error = null;
            stepStart = null;
            lastUpdate = null;
            try
            {
                using (SqlConnection connection = new SqlConnection(DrariVan.Configuration.Settings.ConnectionString))
                {
                    using (SqlCommand command = connection.CreateCommand())
                    {
                        command.CommandType = CommandType.Text;
                        // OUTPUT emits one row per updated row, so the row count below equals the
                        // number of batches changed.
                        command.CommandText = @"UPDATE PVCAP_BATCH_1 SET STEPID = @StepId OUTPUT Inserted.* WHERE PVCAP_BATCH_1.BATCHID = @BatchId";
                        command.Parameters.Add(new SqlParameter { ParameterName = "@BatchId", SqlDbType = System.Data.SqlDbType.Int }).Value = batchId;
                        command.Parameters.Add(new SqlParameter { ParameterName = "@StepId", SqlDbType = System.Data.SqlDbType.Int }).Value = stepId;
                        connection.Open();

                        DataTable resultTable = new DataTable();
                        SqlDataAdapter adapter = new SqlDataAdapter(command);
                        adapter.Fill(resultTable);
                        connection.Close();
                        // The update has already run when more than one row comes back; false
                        // reports it, but those rows keep the new step.
                        if (resultTable.Rows.Count > 1)
                        {
                            error = "Error: " + System.Reflection.MethodBase.GetCurrentMethod().Name + Environment.NewLine + " -There was more than one match while updating step id for batch: " + batchId.ToString() + ".";
                            return false;
                        }
                        else if (resultTable.Rows.Count == 0)
                        {
                            error = "Error: " + System.Reflection.MethodBase.GetCurrentMethod().Name + Environment.NewLine + " -Could not find batch id " + batchId.ToString() + " to update step.";
                            return false;
                        }
                        // These values seed ChangeMonitor.StepStart and LastUpdate; LastUpdate is
                        // the baseline that later reads are compared with.
                        stepStart = resultTable.Rows[0]["STEPSTART"].ToString();
                        lastUpdate = resultTable.Rows[0]["LASTUPDATE"].ToString();
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                error = "Error: " + System.Reflection.MethodBase.GetCurrentMethod().Name + Environment.NewLine + " -" + e.Message + Environment.NewLine + e.StackTrace;
                return false;
            }
        }
    }
}
