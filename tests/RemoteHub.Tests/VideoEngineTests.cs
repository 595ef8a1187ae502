using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using RemoteHubAgent;
using Xunit;

namespace RemoteHub.Tests
{
    public class VideoEngineTests
    {
        /// <summary>
        /// The next batch that is not null, with its metadata as the server reads it.
        /// </summary>
        internal static byte[] NextBatch(VideoEngine engine, out Dictionary<string, object> metadata)
        {
            byte[] batch = null;
            object raw = null;
            TestServer.Until(delegate
            {
                // Ping on every poll carries a requested key frame to the encoder.
                engine.Ping();
                batch = engine.Batch(out raw);
                return batch != null;
            });
            var json = new JavaScriptSerializer();
            // A JSON round trip turns the metadata into the numbers, lists and dictionaries the
            // server would read.
            metadata = json.Deserialize<Dictionary<string, object>>(json.Serialize(raw));
            return batch;
        }
        internal static Dictionary<string, object>[] Frames(Dictionary<string, object> metadata)
        {
            return ((IEnumerable)metadata["frames"]).Cast<Dictionary<string, object>>().ToArray();
        }
        [Fact]
        public void ABatchHoldsTheFramesWithTheirDescriptorsTheEpochAndTheSize()
        {
            using (var engine = new VideoEngine(0, "balanced"))
            {
                // The pause lets more than one frame build up before the batch is read.
                Thread.Sleep(200);
                Dictionary<string, object> metadata;
                byte[] batch = NextBatch(engine, out metadata);
                var frames = Frames(metadata);
                Assert.Equal(engine.Epoch, metadata["epoch"]);
                Assert.Equal(new object[] { 1920, 1080 }, new[] { metadata["width"], metadata["height"] });
                Assert.True(frames.Length > 1);
                // The frame lengths add up to the batch's length, so frames are read back by
                // slicing in order.
                Assert.Equal(batch.Length, frames.Sum(x => (int)x["length"]));
                // Sequences start at 1 with no gaps, the first frame is a key frame and the next
                // is not.
                Assert.Equal(Enumerable.Range(1, frames.Length), frames.Select(x => (int)x["sequence"]));
                Assert.Equal(new[] { true, false }, frames.Take(2).Select(x => (bool)x["key"]));
            }
        }
        [Fact]
        public void ARequestedKeyIsCarriedByPingIntoALaterFrame()
        {
            using (var engine = new VideoEngine(0, "fast"))
            {
                Dictionary<string, object> metadata;
                NextBatch(engine, out metadata);
                Thread.Sleep(300);
                engine.RequestKey();
                TestServer.Until(delegate
                {
                    NextBatch(engine, out metadata);
                    return Frames(metadata).Any(x => (bool)x["key"] && (int)x["sequence"] > 1);
                });
            }
        }
        [Fact]
        public void AHelperThatStopsMakesBatchThrow()
        {
            using (var engine = new VideoEngine(0, "fast"))
            {
                Dictionary<string, object> metadata;
                NextBatch(engine, out metadata);
                // The helper process is private and is read by reflection.
                TestServer.Field<Process>(engine, "process").Kill();
                // Batch throws inside the condition, so Until passes the IOException on instead of
                // timing out.
                var error = Assert.Throws<IOException>(() => TestServer.Until(delegate
                {
                    object ignored;
                    engine.Batch(out ignored);
                    return false;
                }));
                Assert.Equal("Video encoder stopped", error.Message);
            }
        }
        [Fact]
        public void TheQualityChangesTheFramesSize()
        {
            var sizes = new[] { "fast", "sharp" }.Select(delegate (string quality)
            {
                using (var engine = new VideoEngine(0, quality))
                {
                    Dictionary<string, object> metadata;
                    NextBatch(engine, out metadata);
                    return new object[] { metadata["width"], Frames(metadata)[0]["length"] };
                }
            });
            // "fast" gives 1280 wide with a 6250-byte first frame; "sharp" gives 1920 wide with
            // 25000 bytes.
            Assert.Equal(new[] { new object[] { 1280, 6250 }, new object[] { 1920, 25000 } }, sizes);
        }
        [Fact]
        public void AStaleBatchIsDroppedAndFramesAreSkippedUntilTheNextKeyFrame()
        {
            long now = 0;
            using (var engine = new VideoEngine(0, "fast", () => now))
            {
                Thread.Sleep(200);
                // The frames were stamped at time 0, so 351 ms later the waiting batch is stale
                // and dropped.
                now = 351;
                object stale;
                Assert.Null(engine.Batch(out stale));
                Dictionary<string, object> metadata;
                NextBatch(engine, out metadata);
                var first = Frames(metadata)[0];
                Assert.True((bool)first["key"]);
                // After a drop, frames are skipped until the next key frame, so the first frame
                // returned has a sequence above 2.
                Assert.True((int)first["sequence"] > 2);
            }
        }
    }
}
