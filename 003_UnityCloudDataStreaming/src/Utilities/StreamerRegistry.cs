/*
 * Tracks each registered data streamer together with the stage it currently has. It does this by
 * subscribing to the streamer's stage-created and stage-destroyed events and storing the stage
 * they report in a per-streamer entry. Every AddStreamer needs a matching ReleaseStreamer so those
 * subscriptions are removed.
 */
using System.Collections.Generic;
using System.Linq;
using Unity.Cloud.DataStreaming.Runtime;

namespace Unity.Cloud.DataStreaming.Utilities
{
    static class StreamerRegistry
    {
        class StreamerEntry
        {
            public StreamerEntry(IDataStreamer streamer)
            {
                Streamer = streamer;
            }

            public IDataStreamer Streamer { get; }
            public IStage Stage { get; set; }

            public System.Action<IStage> StageCreatedAction { get; set; }
            public System.Action StageDestroyedAction { get; set; }
        }

        static readonly List<StreamerEntry> k_Streamers = new ();

        /// <summary>
        /// A lazy projection over the live list, so each enumeration shows the current entries.
        /// Stage is null before a stage is created and after it is destroyed.
        /// </summary>
        public static readonly IEnumerable<(IDataStreamer, IStage)> Streamers = k_Streamers.Select(x => (x.Streamer, x.Stage));

        public static void AddStreamer(IDataStreamer streamer)
        {
            var entry = new StreamerEntry(streamer);
            k_Streamers.Add(entry);

            // The handlers are kept on the entry so that ReleaseStreamer can unsubscribe the same
            // delegate instances it subscribed.
            entry.StageCreatedAction = (stage) => entry.Stage = stage;
            entry.StageDestroyedAction = () => entry.Stage = null;

            streamer.StageCreated.Subscribe(entry.StageCreatedAction);
            streamer.StageDestroyed.Subscribe(entry.StageDestroyedAction);
        }

        public static void ReleaseStreamer(IDataStreamer streamer)
        {
            // Matches by reference and takes the first match. An unregistered streamer is ignored,
            // and a streamer added twice needs two releases.
            var index = k_Streamers.FindIndex(x => x.Streamer == streamer);
            if (index == -1)
            {
                return;
            }

            var entry = k_Streamers[index];
            streamer.StageCreated.Unsubscribe(entry.StageCreatedAction);
            streamer.StageDestroyed.Unsubscribe(entry.StageDestroyedAction);

            k_Streamers.RemoveAt(index);
        }
    }
}
