/*
 * Keeps one process-wide, lock-guarded record of model ids and output ids that are treated as
 * pending an update. On first use it seeds that record by asking the job socket for jobs in a
 * pending status and pulling an id out of each job's options. AddModelAndOutputs adds a model id
 * plus every output file linked to it in the database, sorting "Alt_Bin" files into the slice list
 * and all others into the general output list. Callers then query or remove ids as jobs move on.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.FileConversion;
using DraroTra.Logic.TpmSocket;

namespace DraroTra.Logic
{
    public class PendingUpdateHelper
    {
        /// <summary>
        /// Lazy&lt;T&gt; built this way is thread-safe by default, so the constructor, with its
        /// socket and database work, runs once, on the first read of Instance.
        /// </summary>
        private static readonly Lazy<PendingUpdateHelper> lazy =
                new Lazy<PendingUpdateHelper>(() => new PendingUpdateHelper());

        private List<String> _ModelIds;
        private List<String> _SliceOutputIds;
        private List<String> _OutputIds;

        /// <summary>
        /// Each getter copies its list to an array while holding the lock, so callers can enumerate
        /// the result while other threads keep editing.
        /// </summary>
        public String[] ModelIds { get { lock (_EditLock) { return _ModelIds.ToArray(); } } }
        public String[] SliceOutputIds { get { lock (_EditLock) { return _SliceOutputIds.ToArray(); } } }
        public String[] OutputIds { get { lock (_EditLock) { return _OutputIds.ToArray(); } } }

        private Object _EditLock;

        public static PendingUpdateHelper Instance { get { return lazy.Value; } }

        private PendingUpdateHelper()
        {
            _ModelIds = new List<string>();
            _SliceOutputIds = new List<string>();
            _OutputIds = new List<string>();
            _EditLock = new object();

            // A job whose status is not one of these four exact strings is ignored when seeding.
            String[] pendingStatuses = new String[4] { "Uploading", "In Queue", "On Hold", "In Progress" };

            using (SocketConnectionToTpm socCon = new SocketConnectionToTpm())
            {
                // The casts assume "Status" holds a string and "JobId" an int; any other value
                // type in a row throws here.
                int[] pendingJobIds = socCon.GetJobs().Rows.Cast<DataRow>().Where(a => pendingStatuses.Contains((string)a["Status"])).Select(a => (int)a["JobId"]).ToArray();

                // Group 2 captures an 8-4-4-4-12 hex id that follows the word OutputId; at least
                // one whitespace character is required on each side of that word and of the id.
                var regexp = new System.Text.RegularExpressions.Regex(@"(.*)\s+OutputId\s+([0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12})\s+(.*)");

                foreach (int jobId in pendingJobIds)
                {
                    string jobOptions = socCon.GetJobOptions(jobId);
                    var match = regexp.Match(jobOptions);
                    // Jobs whose options do not match the pattern add nothing.
                    if (match.Success)
                    {
                        string outputId = match.Groups[2].Value;
                        AddModelAndOutputs(outputId);
                    }

                }
            }

        }

        public void AddModelId(String modelId)
        {
            lock (_EditLock)
            {
                // The Contains check keeps each list free of duplicates, at the cost of a linear
                // scan per add.
                if (!_ModelIds.Contains(modelId))
                {
                    _ModelIds.Add(modelId);
                }
            }
        }

        public void AddSliceOutputId(String outputId)
        {
            lock (_EditLock)
            {
                if (!_SliceOutputIds.Contains(outputId))
                {
                    _SliceOutputIds.Add(outputId);
                }
            }
        }

        public void AddOutputId(String outputId)
        {
            lock (_EditLock)
            {
                if (!_OutputIds.Contains(outputId))
                {
                    _OutputIds.Add(outputId);
                }
            }
        }

        public void RemoveModelId(String modelId)
        {
            lock (_EditLock)
            {
                if (_ModelIds.Contains(modelId))
                {
                    _ModelIds.Remove(modelId);
                }
            }
        }

        public void RemoveSliceOutputId(String outputId)
        {
            lock (_EditLock)
            {
                if (_SliceOutputIds.Contains(outputId))
                {
                    _SliceOutputIds.Remove(outputId);
                }
            }
        }

        public void RemoveOutputId(String outputId)
        {
            lock (_EditLock)
            {
                if (_OutputIds.Contains(outputId))
                {
                    _OutputIds.Remove(outputId);
                }
            }
        }

        /// <summary>
        /// Each add takes the lock on its own, so another thread can see the model id before its
        /// outputs are added.
        /// </summary>
        public void AddModelAndOutputs(String modelId)
        {
            AddModelId(modelId);
            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                // Joins the link table to OutputFiles through OutputId, so a linked id with no
                // OutputFiles row yields nothing.
                var links = context.ModelOutputFiles.Where(a => a.ModelId == modelId).Select(a => a.OutputId).
                        SelectMany(oi => context.OutputFiles.Where(a => a.Id == oi), (oi, o) => o);
                foreach (OutputFile outFile in links)
                {
                    // Only the exact type "Alt_Bin" goes to the slice list; every other type,
                    // including null, goes to the general output list.
                    if (outFile.Type == "Alt_Bin")
                    {
                        AddSliceOutputId(outFile.Id);
                    }
                    else
                    {
                        AddOutputId(outFile.Id);
                    }
                }
            }
        }

        public bool IsModelPendingUpdate(String modelId)
        {
            // This read does not take _EditLock, unlike the add, remove and property paths.
            if (_ModelIds.Contains(modelId))
            {
                return true;
            }
            return false;
        }

        public bool IsOutputPendingUpdate(String outputId)
        {
            // Only the slice list is consulted; ids added through AddOutputId are not seen here.
            if (_SliceOutputIds.Contains(outputId))
            {
                return true;
            }
            return false;
        }


    }
}
