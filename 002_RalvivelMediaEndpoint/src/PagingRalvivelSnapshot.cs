/*
 * Serves an ISnapshot of media datums over a paged Ralvivel collection whose first page is already
 * held in collection.Entries. Read dispatches on the paging mode: range mode fills what it can
 * from the held entries, then requests the rest with a start-count URL, while page-based mode
 * works out which numbered pages cover the window, fetches them concurrently and slices the
 * result. Both build request URLs by substituting into the collection's base paging URL and turn
 * each object into a datum through itemFactory with its absolute index. Results and failures are
 * reported through the callbacks, not return values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using CyreTro.MediaEndpoint.Support;
using CyreTro.Os.App;
using Ralvivel.Objects;
using Action = System.Action;

namespace Ralvivel.MediaEndpoint
{
    internal class PagingRalvivelSnapshot : ISnapshot<IMediaDatum>
    {
        public enum Mode { Range, PageBased }
        /// <summary>
        /// Placeholder in the base paging URL, replaced with either a start-count range or a page
        /// number.
        /// </summary>
        private const string kPageParam = ":value:";

        private readonly Mode pagingMode;
        private readonly IRalvivelClient client;
        private readonly IRalvivelObjectCollection collection;
        private readonly Func<IRalvivelObject, int, IMediaDatum> itemFactory;

        public PagingRalvivelSnapshot(IRalvivelClient client, IRalvivelObjectCollection collection, Func<IRalvivelObject, int, IMediaDatum> itemFactory, Mode pagingMode = Mode.Range) {
            this.client = client;
            this.pagingMode = pagingMode;
            this.collection = collection;
            this.itemFactory = itemFactory;

            // Total is the collection's reported size, fixed for the life of the snapshot, not the
            // count of entries already held.
            Total = collection.CollectionDetails.Size;
        }

        public uint Total { get; }
        public string ETag { get => string.Empty; } // Not used for Ralvivel

        public void Read(uint index, uint count,
            CancellationToken cancellationToken,
            Action<IFragment<IMediaDatum>> callback,
            Action<Exception> errorCallback,
            Action modifiedCallback) {
            switch (pagingMode) {
                case Mode.Range: ReadRangeBased(index, count, cancellationToken, callback, errorCallback, modifiedCallback); break;
                // The default label falls into the page-based case, so any unrecognised mode value
                // is read by page.
                default:
                case Mode.PageBased: ReadFromPages(index, count, cancellationToken, callback, errorCallback, modifiedCallback); break;
            }
        }

        /// <summary>
        /// Page size used both for the range cap and to map indexes to 1-based page numbers.
        /// </summary>
        private uint RalvivelPageSize => collection.CollectionDetails.Limit;
        private string BasePagingUrl => collection.Pagination.Details.BaseUrl;
        private IReadOnlyList<uint> AvailablePageNumbers => collection.Pagination.Details.AvailablePages;

        /// <summary>
        /// Serves from held first-page entries first, then requests the remainder by range; when
        /// both happen, callback fires twice with fragments starting at index, first with null
        /// placeholders, then with real items.
        /// </summary>
        private async void ReadRangeBased(uint index, uint count, CancellationToken cancellationToken, Action<IFragment<IMediaDatum>> callback, Action<Exception> errorCallback, Action modifiedCallback) {
            uint startingIndex = index;
            uint requestCount = count;
            List<IMediaDatum> resultingItems = new List<IMediaDatum>((int)requestCount);

            // Caps the request at available pages times page size; for example 3 pages of 50 allow
            // at most 150 items whatever count is.
            uint availableItemCount = ((uint)AvailablePageNumbers.Count * RalvivelPageSize);
            requestCount = Math.Min(requestCount, availableItemCount);

            // Held entries are used first, each given its absolute index, start plus position.
            resultingItems.AddRange(collection.Entries
                .Skip((int)startingIndex)
                .Take((int)count)
                .Select((x, i) => {
                    int actualIndex = i + (int)startingIndex;
                    return itemFactory.Invoke(x, actualIndex);
                }));

            // Example: index 40, count 20 with 50 entries held gives 10 held items, so the service
            // is asked for 10 more starting at 50.
            uint actualStartIndex = startingIndex + (uint)resultingItems.Count;
            uint actualRequestCount = requestCount - (uint)resultingItems.Count;

            int usedNumberOfCachedItems = resultingItems.Count;
            bool usedCachedItems = usedNumberOfCachedItems > 0;
            bool requestNewItems = actualRequestCount != 0;
            if (usedCachedItems) {
                if (requestNewItems) {
                    // The null placeholders pad the first fragment to requestCount entries so the
                    // caller gets held items at once while the rest load.
                    resultingItems.AddRange(Enumerable.Repeat<IMediaDatum>(null, (int)actualRequestCount));
                }
                
                callback.Invoke(new Fragment<IMediaDatum>(index, resultingItems));
            }
            // When held entries covered the whole request, that single callback is the only
            // result.
            if (!requestNewItems) {
                return;
            }

            // In the example above the placeholder becomes 50-10, the start index and remaining
            // count.
            string requestUrl = BasePagingUrl
                .Replace(kPageParam, string.Format("{0}-{1}", actualStartIndex, actualRequestCount));

            try {
                // If we reach this point we need to start requesting pages from the service at specific indexes
                IBrowsableRalvivelObject requestResult = (await client.GetContainerContents(requestUrl, cancellationToken)).AsBrowsable();
                Do.Assert(requestResult != null, "Ralvivel snapshot trying to browse something that isn't browsable.");
                // Missing browse content or entries are reported to errorCallback with the URL
                // rather than thrown.
                if (requestResult.BrowseContent == null || requestResult.BrowseContent.Entries == null) {
                    errorCallback.Invoke(new Exception("Failed to page into: " + requestUrl));
                } else {
                    List<IMediaDatum> resultItems = new List<IMediaDatum>((int)count);

                    // The second fragment starts again at index, so held items go back in front of
                    // the fetched ones to keep positions aligned.
                    if (usedCachedItems) { // If we used cached items need to re-add them in order
                        resultItems.AddRange(resultingItems.Take(usedNumberOfCachedItems));
                    }

                    // Fetched entries are indexed from actualStartIndex, continuing after the held
                    // ones.
                    resultItems.AddRange(requestResult.BrowseContent.Entries.Select((x, i) => {
                        int actualItindex = i + (int)actualStartIndex;
                        return itemFactory.Invoke(x, actualItindex);
                    }));

                    callback.Invoke(new Fragment<IMediaDatum>(index, resultItems));
                }
            } catch (TaskCanceledException) { // Ignore cancelled requests
            } catch (Exception e) {
                // GetBaseException unwraps aggregate wrappers for the caller; a
                // TaskCanceledException above is swallowed with no callback at all.
                errorCallback.Invoke(e.GetBaseException());
            }
        }

        /// <summary>
        /// Maps the window to 1-based page numbers, fetches those pages concurrently and returns
        /// one fragment sliced from their concatenation.
        /// </summary>
        private async void ReadFromPages(uint index, uint count, CancellationToken cancellationToken, Action<IFragment<IMediaDatum>> callback, Action<Exception> errorCallback, Action modifiedCallback) {
            var pagesRequired = new HashSet<uint>();
            // Rounds index down to a page boundary; with page size 50, index 120 and count 40 give
            // start 100 and end 160, so pages 3 and 4 are needed.
            uint pageStartIndex = index - (index % RalvivelPageSize);
            uint pageEndIndex = index + count;

            while (pageStartIndex < pageEndIndex) {
                pagesRequired.Add((pageStartIndex / RalvivelPageSize) + 1);
                pageStartIndex += RalvivelPageSize;
            }
            // Pages the collection does not list as available are dropped, so a window past the
            // end yields fewer items.
            pagesRequired.IntersectWith(AvailablePageNumbers);

            // Perform all the page requests
            int taskIndex = 0;
            var fetchTasks = new Task<IReadOnlyList<IRalvivelObject>>[pagesRequired.Count];
            // Every page fetch is started before any is awaited, so the requests run concurrently.
            foreach (uint pageNumber in pagesRequired) {
                fetchTasks[taskIndex++] = GetFetchTaskFor(pageNumber, cancellationToken);
            }

            try {
                // allow all page requests to complete
                await Task.WhenAll(fetchTasks);

                // Get all of the results as a collection in order
                var collatedResults = new List<IRalvivelObject>();
                // Results are concatenated in fetch array order, the order the page numbers were
                // enumerated from the set.
                for (var fetchTaskIndex = 0; fetchTaskIndex < fetchTasks.Length; fetchTaskIndex++) {
                    collatedResults.AddRange(fetchTasks[fetchTaskIndex].Result);
                }

                // ... Take the values required for this request and convert to datums
                callback.Invoke(new Fragment<IMediaDatum>(index, collatedResults.Skip((int)(index % RalvivelPageSize)).Take((int)count).Select((x, i) => {
                    // Each datum's index is index plus its slice position; the slice skips index
                    // modulo page size, so index 120 skips the first 20 entries of page 3.
                    int actualIndex = i + (int)index;
                    return itemFactory.Invoke(x, actualIndex);
                })));
            } catch (Exception e) {
                // Any page fault, including a cancelled page task surfacing through WhenAll,
                // reaches errorCallback as its base exception.
                errorCallback.Invoke(e.GetBaseException());
            }
        }

        // Helper to get a task from the index
        private Task<IReadOnlyList<IRalvivelObject>> GetFetchTaskFor(uint pageNumber, CancellationToken cancellationToken) {
            // The 1st page is already loaded
            if (pageNumber == 1) {
                // Page 1 is served from the entries already held, without a request.
                return Task.FromResult(collection.Entries);
            }

            // ... Derive the url for the page that needs to be requested
            string pageUrl = BasePagingUrl.Replace(kPageParam, pageNumber.ToString());

            // Request and return the entries
            return client.GetContainerContents(pageUrl, cancellationToken).ContinueWith(t => {
                // Rethrows the request's underlying exception so this page's task faults with it.
                if (t.IsFaulted) {
                    throw t.Exception.GetBaseException();
                }

                IBrowsableRalvivelObject requestResult = t.Result.AsBrowsable();
                Do.Assert(requestResult != null, "Ralvivel snapshot trying to browse something that isn't browsable.");
                // Missing content is thrown, faulting this page's task and, through WhenAll, the
                // whole read.
                if (requestResult.BrowseContent == null || requestResult.BrowseContent.Entries == null) {
                    throw new Exception("Failed to page into: " + pageUrl);
                }
                // With NotOnCanceled, a cancelled request or token cancels this task instead of
                // running the continuation.
                return requestResult.BrowseContent.Entries;
            }, cancellationToken, TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled, TaskScheduler.Default);
        }
    }
}
