/*
 * Estimates whether a media container's items mostly carry artwork. It browses the container in a
 * fresh endpoint session and reads up to a fixed number of its first items. The answer goes to a
 * callback: true only when no sampled item is a track and at least half of the requested count
 * have artwork. When cancellation is seen before the read, the session is disposed and the method
 * returns without calling back.
 */
using System;
using System.Threading;
using MvvmCross.Platform;
using CyreTro.Os.App;

namespace Kazoo.Core.SnapshotHelpers
{
    public class ContainerArtworkSampler
    {
        private readonly IModel iModel;
        private readonly uint iSampleCount;
        private const double kDefaultThreshold = 0.5;

        public ContainerArtworkSampler(IModel aModel, uint aSampleCount)
        {
            iModel = aModel;
            iSampleCount = aSampleCount;
        }

        public void Sample(IProxyMediaEndpoint aMediaEndpoint, IMediaDatum aContainer, CancellationToken aCancellationToken, Action<bool> aCallback)
        {
            // Opens a session tagged with a name and the current language from the localised text
            // provider; all further work happens in its callback.
            aMediaEndpoint.CreateSession("ContainerArtworkSampler", session =>
            {
                if (aCancellationToken.IsCancellationRequested)
                {
                    session?.Dispose();
                    session = null;
                    return;
                }

                session.Browse(aContainer, () =>
                {
                    if (aCancellationToken.IsCancellationRequested)
                    {
                        session?.Dispose();
                        session = null;
                        return;
                    }

                    var snapshot = session.Snapshot;

                    if (snapshot.Total > 0)
                    {
                        // Samples at most iSampleCount items. Example: sample count 10 and
                        // container total 4 reads 4 items.
                        var count = Math.Min(iSampleCount, snapshot.Total);

                        var calledBack = false;
                        // Disposes the session on cancellation only while the read has not called
                        // back yet, since the read callback disposes the session itself.
                        aCancellationToken.Register(() =>
                        {
                            if (!calledBack)
                            {
                                session?.Dispose();
                                session = null;
                            }
                        });
                        snapshot.Read(0, count, aCancellationToken, fragment =>
                        {
                            calledBack = true;
                            var artCount = 0.0;
                            var isTrackList = false;

                            // A single track among the items read stops the scan and makes the
                            // result false, whatever the artwork count.
                            foreach (var mediaDatum in fragment.Data)
                            {
                                if (iModel.TagManager.IsTrack(mediaDatum))
                                {
                                    isTrackList = true;
                                    break;
                                }
                                else if (iModel.TagManager.HasArtwork(mediaDatum))
                                {
                                    artCount++;
                                }
                            }

                            // Divides by the requested count. Example: 4 items requested, 2 with
                            // artwork gives 2 / 4 = 0.5, which meets the 0.5 threshold, so the
                            // result is true.
                            aCallback(!isTrackList && artCount / count >= kDefaultThreshold);
                            session?.Dispose();
                            session = null;
                        });
                        return;
                    }

                    // An empty container closes the session and reports false.
                    session?.Dispose();
                    session = null;

                    aCallback(false);
                });
            }, new string[] { Mvx.Resolve<ILocalisedTextProvider>().Language });
        }
    }
}
