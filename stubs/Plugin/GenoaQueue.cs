// Stand-in for the agent plug-in common library's upload queue (Torritix.Genoa.Agent.Plugin.Common.GenoaQueue):
// records wait in memory and a thread, on the policy's upload settings, trims, aggregates and sends them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;

namespace Torritix.Genoa.Agent.Plugin.Common.GenoaQueue
{
    public sealed class Watermark
    {
        public int HighWatermark { get; set; }
        public int LowWatermark { get; set; }
    }

    /// <summary>
    /// The upload settings of a queue, as the policy gives them.
    /// </summary>
    public sealed class GenoaQueueSettings
    {
        /// <summary>
        /// The server path the payloads are posted to.
        /// </summary>
        public string Api { get; set; }
        public Watermark Watermark { get; set; }
        public int MemoryThresholdInBytes { get; set; }
        public int UploadIntervalSeconds { get; set; }
    }

    public sealed class GenoaRecord : IDisposable
    {
        public Guid Guid { get; set; } = Guid.NewGuid();
        public DateTime CreatedTimeStamp { get; set; } = DateTime.Now;
        public object Payload { get; set; }

        public void Dispose()
        {
            Payload = null;
        }
    }

    public sealed class GenoaAggregatedPayload
    {
        public List<GenoaRecord> AggregatedRecords { get; } = new List<GenoaRecord>();
        public List<GenoaRecord> BadRecords { get; } = new List<GenoaRecord>();
        public object Payload { get; set; }

        public string GenerateDescription(string prefix)
        {
            return $"{prefix} {AggregatedRecords.Count} record(s) aggregated, {BadRecords.Count} bad; last record " +
                $"{AggregatedRecords.LastOrDefault()?.Guid}; payload length {(Payload as string)?.Length ?? 0}";
        }
    }

    public delegate bool TrimDataCallback(List<GenoaRecord> rawDataList, Watermark queueSize);
    public delegate GenoaAggregatedPayload GeneratePayloadCallback(List<GenoaRecord> rawDataList, int memoryThresholdInBytes);
    public delegate bool HandlePayloadCallback(string api, GenoaAggregatedPayload aggregatedPayload);

    public interface IGenoaQueue
    {
        void Enqueue(GenoaRecord record, bool uploadNow);
        void StartThread(GenoaQueueSettings settings, TrimDataCallback trim, GeneratePayloadCallback generate, HandlePayloadCallback send);
        void StopThread(bool waitForExit);
        void SaveDataToDisk();
        void LoadDataAndDeleteFromDisk();
    }

    public sealed class GenoaQueue : IGenoaQueue
    {
        private readonly List<GenoaRecord> records = new List<GenoaRecord>();
        private readonly ILog log;
        private readonly string filePath;
        private readonly AutoResetEvent wakeUp = new AutoResetEvent(false);
        private CancellationTokenSource stopSource;
        private Thread thread;

        public GenoaQueue(IAgent agent, ILog log, string name)
        {
            this.log = log;
            filePath = Path.Combine(agent.AgentDataDirectory, name + ".json");
        }

        public void Enqueue(GenoaRecord record, bool uploadNow)
        {
            lock (records)
            {
                records.Add(record);
            }
            log?.Trace($"GenoaQueue: enqueued {record.Guid}");
            if (uploadNow)
            {
                wakeUp.Set();
            }
        }

        public void StartThread(GenoaQueueSettings settings, TrimDataCallback trim, GeneratePayloadCallback generate, HandlePayloadCallback send)
        {
            var stop = stopSource = new CancellationTokenSource();
            thread = new Thread(() =>
            {
                while (WaitHandle.WaitAny(new[] { stop.Token.WaitHandle, wakeUp }, settings.UploadIntervalSeconds * 1000) != 0)
                {
                    try
                    {
                        Upload(settings, trim, generate, send);
                    }
                    catch (Exception ex)
                    {
                        log?.Error(ex, "GenoaQueue: upload failed");
                    }
                }
            }) { IsBackground = true, Name = "GenoaQueue" };
            thread.Start();
        }

        private void Upload(GenoaQueueSettings settings, TrimDataCallback trim, GeneratePayloadCallback generate, HandlePayloadCallback send)
        {
            GenoaAggregatedPayload payload;
            lock (records)
            {
                if (records.Count > settings.Watermark.HighWatermark)
                {
                    log?.Trace($"GenoaQueue: {records.Count} records above the high watermark, trimming");
                    trim(records, settings.Watermark);
                }
                if (records.Count == 0)
                {
                    return;
                }
                payload = generate(records, settings.MemoryThresholdInBytes);
                Remove(payload.BadRecords);
            }

            if (payload.Payload != null && send(settings.Api, payload))
            {
                lock (records)
                {
                    Remove(payload.AggregatedRecords);
                }
            }
        }

        private void Remove(List<GenoaRecord> done)
        {
            foreach (var record in done)
            {
                records.Remove(record);
                record.Dispose();
            }
        }

        public void StopThread(bool waitForExit)
        {
            stopSource?.Cancel();
            if (waitForExit)
            {
                thread?.Join();
            }
        }

        public void SaveDataToDisk()
        {
            lock (records)
            {
                File.WriteAllText(filePath, JsonConvert.SerializeObject(records));
                log?.Info($"GenoaQueue: saved {records.Count} record(s) to {filePath}");
            }
        }

        /// <summary>
        /// Records still in memory are not added twice.
        /// </summary>
        public void LoadDataAndDeleteFromDisk()
        {
            if (!File.Exists(filePath))
            {
                return;
            }
            var saved = JsonConvert.DeserializeObject<List<GenoaRecord>>(File.ReadAllText(filePath));
            lock (records)
            {
                records.AddRange(saved.Where(s => !records.Any(r => r.Guid == s.Guid)));
                log?.Info($"GenoaQueue: loaded {saved.Count} record(s) from {filePath}, {records.Count} queued");
            }
            File.Delete(filePath);
        }
    }
}
