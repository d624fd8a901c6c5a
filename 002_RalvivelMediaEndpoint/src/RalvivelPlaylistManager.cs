using Ralvivel.Objects;
using CyreTro.MediaEndpoint.Support;
using CyreTro.Os.App;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

namespace Ralvivel.MediaEndpoint
{
    /// <summary>
    /// Ralvivel playlist manager.
    /// 
    /// Ralvivel playlists are not exposed in the standard object hierarchy, instead they are part of a 
    /// form attached to individual track/superItems.
    /// </summary>
    public class RalvivelPlaylistManager : IRalvivelPlaylistManager
    {
        private const string kNotSupportedByRalvivel = "Not supported by Ralvivel";
        private const string kPlaylistIdKey = "p";
        private const string kNewPlaylistKey = "new";
        private const string kNewPlaylistNameFieldKey = "name";

        private readonly IRalvivelClient client;
        private readonly ITagManager tagManager;
        private readonly Subject<object> observablePlaylistsChanged;
        private readonly CancellationTokenSource cancellationTokenSource;

        private CancellationTokenSource listRequestTokenSource;
        private IMediaMetadata currentItem;
        private string currentItemAddToUrl;

        /// <summary>
        /// Constructs an Ralvivel playlist manager using the supplied client.
        /// </summary>
        /// <param name="serviceId">ServiceId of the Ralvivel account.</param>
        /// <param name="client">Client that can talk to the service.</param>
        /// <param name="tagManager">TagManager that can be used for metadata elements.</param>
        public RalvivelPlaylistManager(string serviceId, IRalvivelClient client, ITagManager tagManager)
        {
            ServiceId = serviceId;
            this.client = client;
            this.tagManager = tagManager;

            observablePlaylistsChanged = new Subject<object>();
            cancellationTokenSource = new CancellationTokenSource();
        }

        /// <summary>
        /// Fires when playlists are changed.
        /// </summary>
        public IObservable<object> WhenPlaylistsChanged => observablePlaylistsChanged;

        /// <summary>
        /// ServiceId of the Ralvivel account.
        /// </summary>
        public string ServiceId { get; }

        /// <summary>
        /// Add tracks/superItems to an existing playlist.
        /// </summary>
        /// <param name="playlist">Playlist datum.</param>
        /// <param name="itemsToAdd">Items to add.</param>
        public async Task<IPlaylistAddResponse> AddItemsToPlaylist(IMediaDatum playlist, IReadOnlyList<IMediaMetadata> itemsToAdd)
        {
            Do.Assert(playlist != null, "Can't add to empty playlist");
            Do.Assert(itemsToAdd != null && itemsToAdd.Count > 0, "Can't add nothing to a playlist.");
            // GetAvailablePlaylists must have completed for the item first. Each listing clears
            // this URL and sets it again only once the form has been validated.
            Do.Assert(!string.IsNullOrEmpty(currentItemAddToUrl), "No endpoint to talk to.");

            // The request carries only the playlist id. The item itself is identified by the
            // add-to URL stored by the last GetAvailablePlaylists call, so with URL U and playlist
            // id "42" this sends "U?p=42". The entries of itemsToAdd are checked for count only.
            var request = currentItemAddToUrl + $"?{kPlaylistIdKey}=" + playlist.Id;

            var response = await client.MakePlaylistRequest(request, cancellationTokenSource.Token);
            // Success means the service answered with the playlist. Any other object type
            // counts as failure, and no notification is sent.
            var success = response.Type == ERalvivelObjectType.Playlist;

            if (success)
            {
                NotifyPlaylistsChanged();
            }
            
            return new AddResponse(success);
        } 

        /// <summary>
        /// Create an Ralvivel playlist containing all of the supplied tracks/superItems.
        /// </summary>
        /// <param name="creationInformation">Metadata for the playlist (title, etc).</param>
        /// <param name="itemsToAdd">Items to add at creation time.</param>
        public async Task<IPlaylistCreateResponse> CreatePlaylist(IMediaMetadata creationInformation, IReadOnlyList<IMediaMetadata> itemsToAdd)
        {
            Do.Assert(creationInformation != null, "Can't create playlist without info");
            Do.Assert(itemsToAdd != null && itemsToAdd.Count > 0, "Can't add nothing to a new playlist with Ralvivel.");
            Do.Assert(!string.IsNullOrEmpty(currentItemAddToUrl), "No endpoint to talk to.");

            var newPlaylistName = creationInformation[tagManager.Playlist.Title]?.Value ?? string.Empty;
            Do.Assert(!string.IsNullOrEmpty(newPlaylistName), "New playlists need a name.");

            // Make the initial form request that upon which we'll make specific play list additions, etc
            var createRequest = currentItemAddToUrl + $"?{kPlaylistIdKey}={kNewPlaylistKey}";

            // The first request asks for the form with p=new. The name is submitted only by the
            // second request, to that form's submit button.
            var formObject = await client.MakePlaylistRequest(createRequest, cancellationTokenSource.Token);
            Do.Assert(formObject.Type == ERalvivelObjectType.Form, $"Expected 'Form' but recieved: {formObject.Type}");

            var form = formObject.AsForm();
            Do.Assert(!form.IsLoginForm(), "Expected playlist form, got login form instead.");

            // SingleOrDefault throws if the form has more than one matching field or button. It
            // returns null when there is none, and the asserts below catch that.
            var nameField = form.FormFields?.SingleOrDefault(x => x.ParameterId == kNewPlaylistNameFieldKey);
            var addNewPlaylistButton = form.FormButtons?.SingleOrDefault(x => x.Type == EFormButtonType.Submit);
            Do.Assert(nameField != null, "Unable to find a suitable field for name");
            Do.Assert(addNewPlaylistButton != null, "Unable to find suitable button to create playlist");

            // The name is escaped as a query value. For example, "Rock & Roll" becomes
            // "name=Rock%20%26%20Roll", so an '&' cannot start a second parameter.
            var url = addNewPlaylistButton.Url + "?" + nameField.ParameterId + "=" + Uri.EscapeDataString(newPlaylistName);

            // Need to escape any funky characters, of which 'name' might well be one...
            var response = await client.MakePlaylistRequest(url, cancellationTokenSource.Token);
            var success = response.Type == ERalvivelObjectType.Playlist;

            if (success)
            {
                NotifyPlaylistsChanged();
            }

            return new CreateResponse(success);
        }

        /// <summary>
        /// Delete the playlist.
        /// </summary>
        /// <param name="playlist">The playlist to delete.</param>
        public async Task<bool> DeletePlaylist(IMediaDatum playlist)
        {
            Do.Assert(playlist != null, "Can't delete a null playlist");

            var deleteFormUrl = playlist[tagManager.Playlist.Delete]?.Value;
            Do.Assert(!string.IsNullOrEmpty(deleteFormUrl), "No delete endpoint to work with");
            
            // Because of ConfigureAwait(false), the notification below may fire on a thread-pool
            // thread rather than the caller's context.
            var result = await client
                .MakePlaylistRequest(deleteFormUrl, cancellationTokenSource.Token)
                .ConfigureAwait(false);

            // Deletion treats any non-null reply as success, unlike add and create, which require
            // the playlist.
            var success = result != null;

            if (success)
            {
                NotifyPlaylistsChanged();
            }

            return success;
        }

        /// <summary>
        /// List of available playlists
        /// </summary>
        public async Task<IReadOnlyList<IMediaDatum>> GetAvailablePlaylists(IMediaMetadata itemToAdd, CancellationToken cancellationToken)
        {
            // State is cleared before anything can fail. A listing that throws then leaves no
            // stale URL for a later add or create to use.
            currentItem = null;
            currentItemAddToUrl = null;

            // Cancels any listing still in flight, so an older request cannot outlive a newer one.
            ResetListRequestTokenSource();

            // Cancelled by Dispose, by a newer listing, or by the caller's token, whichever
            // happens first.
            using (var aggregateCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token, listRequestTokenSource.Token, cancellationToken))
            {
                var cancellationTokenToUse = aggregateCts.Token;

                currentItem = itemToAdd;

                var url = itemToAdd[tagManager.Playlist.AddTo]?.Value ?? string.Empty;
                if (string.IsNullOrEmpty(url))
                {
                    // A missing tag throws outright here, rather than going through Do.Assert.
                    throw new Exception("Item does not have a playlist 'AddTo' tag");
                }

                // Make the request to get the starter form on which we can for playlist listings.
                var formObject = await client.GetContainerContents(url, cancellationTokenToUse);

                Do.Assert(formObject.Type == ERalvivelObjectType.Form, $"Expected 'Form' but recieved: {formObject.Type} instead");

                var form = formObject.AsForm();
                Do.Assert(!form.IsLoginForm(), "Expected playlist form, got login form instead.");

                var playlistTriggerField = form.FormFields?.SingleOrDefault(x => x.ParameterId == kPlaylistIdKey);
                Do.Assert(playlistTriggerField != null, "No playlist form 'p' field for listing playlists");
                Do.Assert(playlistTriggerField.Type == EFormFieldType.Options, "'p' field found, but was of the wrong type");
                Do.Assert(playlistTriggerField.Options != null, "'p' field found, but there were no options");

                var addToPlaylistButton = form.FormButtons?.SingleOrDefault(x => x.Type == EFormButtonType.Submit);
                Do.Assert(addToPlaylistButton != null, "No 'add to' button found as part of form");
                Do.Assert(!string.IsNullOrEmpty(addToPlaylistButton.Url), "'AddTo' button found, but no URL present");

                // Stored only after every form check has passed. This is the endpoint later add
                // and create calls build on.
                currentItemAddToUrl = addToPlaylistButton.Url;

                var playlists = new List<IMediaDatum>(playlistTriggerField.Options.Count);

                foreach (var option in playlistTriggerField.Options)
                {
                    // "new" is the create-a-playlist option that CreatePlaylist requests. It is
                    // not an existing playlist, so it is left out of the list.
                    if (option.Key == kNewPlaylistKey)
                        continue;

                    // The option key becomes the playlist Id, which AddItemsToPlaylist sends back
                    // as the p value.
                    var playlist = new MediaDatum(option.Key, new[] { tagManager.Playlist.Playlist });
                    playlist.Add(tagManager.Container.Title, option.Value);

                    playlists.Add(playlist);
                }

                return playlists;
            }
        }

        /// <summary>
        /// Remove tracks/playlists from containers.
        /// </summary>
        /// <param name="playlist">Playlist.</param>
        /// <param name="itemsToRemove">Items to remove.</param>
        public Task<IPlaylistRemoveResponse> RemoveItemsFromPlaylist(IMediaDatum playlist, IReadOnlyList<IMediaMetadata> itemsToRemove)
        {
            var taskArray = new Task<bool>[itemsToRemove.Count];

            for (var x = 0; x < taskArray.Length; x++)
            {
                var removeFromUrl = itemsToRemove[x][tagManager.Playlist.RemoveFrom]?.Value;

                // Only the per-item RemoveFrom URL is used. The playlist argument plays no part in
                // the request.
                if (string.IsNullOrEmpty(removeFromUrl))
                {
                    // All good, consider this a trivial success, nothing to do.
                    taskArray[x] = Task.FromResult(true);
                    continue;
                }

                taskArray[x] = client
                    .MakePlaylistRequest(removeFromUrl, cancellationTokenSource.Token)
                    .ContinueWith(t => !t.IsFaulted && !t.IsCanceled && t.Result != null, cancellationTokenSource.Token);
            }

            return Task
                .WhenAll(taskArray)
                .ContinueWith<IPlaylistRemoveResponse>(t =>
                {
                    // Report failure immediately if any single removal has failed.
                    if (t.IsFaulted)
                    {
                        return new RemoveResponse(false);
                    }

                    // All-or-nothing: one false makes the whole response false. An empty list
                    // yields true and still notifies.
                    var result = true;
                    foreach (var x in t.Result)
                    {
                        result &= x;
                    }

                    if (result)
                    {
                        NotifyPlaylistsChanged();
                    }

                    return new RemoveResponse(result);
                },
                cancellationTokenSource.Token,
                TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled,
                TaskScheduler.Default);
        }

        /// <summary>Clear playlist is not supported by the Ralvivel Playlist Manager</summary>
        /// <exception cref="NotSupportedException">Is always thrown.</exception>
        public Task<IPlaylistClearResponse> ClearPlaylist(IMediaDatum playlist)
        {
            throw new NotSupportedException(kNotSupportedByRalvivel);
        }

        /// <summary>Modify playlist is not supported by the Ralvivel Playlist Manager</summary>
        /// <exception cref="NotSupportedException">Is always thrown.</exception>
        public Task<IPlaylistModifyResponse> ModifyPlaylistMetadata(IMediaDatum playlist, IMediaMetadata modificationInformation)
        {
            throw new NotSupportedException(kNotSupportedByRalvivel);
        }

        /// <summary>Move playlist items is not supported by the Ralvivel Playlist Manager</summary>
        /// <exception cref="NotSupportedException">Is always thrown.</exception>
        public Task<IPlaylistMoveResponse> MovePlaylistItems(IMediaDatum playlist, IReadOnlyList<IMediaMetadata> itemsToMove, int afterIndex)
        {
            throw new NotSupportedException(kNotSupportedByRalvivel);
        }

        /// <summary>
        /// Version of the add that's not supported by Ralvivel
        /// </summary>
        /// <exception cref="NotSupportedException">Is always thrown.</exception>
        public Task<IPlaylistAddResponse> AddItemsToPlaylist(IMediaDatum playlist, IReadOnlyList<IMediaMetadata> itemsToAdd, int afterIndex)
        {
            throw new NotSupportedException("Not supported by Ralvivel. Use AddItemsToPlaylist(playlist, itemsToAdd) instead.");
        }

        /// <summary>
        /// Version of the create that's not supported by Ralvivel.
        /// </summary>
        /// <exception cref="NotSupportedException">Is always thrown.</exception>
        public Task<IPlaylistCreateResponse> CreatePlaylist(IMediaMetadata creationInformation)
        {
            throw new NotSupportedException("Not supported by Ralvivel. Use CreatePlaylist(info, items) instead.");
        }

        private void NotifyPlaylistsChanged()
        {
            // The payload is always null. Listeners receive only the signal and must list the
            // playlists again themselves.
            observablePlaylistsChanged?.OnNext(null);
        }

        /// <summary>
        /// createNew is false only during disposal, so no new source is left behind.
        /// </summary>
        private void ResetListRequestTokenSource(bool createNew = true)
        {
            if (this.listRequestTokenSource != null)
            {
                this.listRequestTokenSource.Cancel();
                this.listRequestTokenSource.Dispose();
                this.listRequestTokenSource = null;
            }

            if (createNew)
            {
                this.listRequestTokenSource = new CancellationTokenSource();
            }
        }

        /// <summary>
        /// Public dispose from IDisposable.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Standard idisposable pattern.
        /// </summary>
        /// <param name="disposing">Disposing signal.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Cancelling first aborts requests still using this token before its source is
                // disposed.
                cancellationTokenSource.Cancel();
                cancellationTokenSource.Dispose();
                this.ResetListRequestTokenSource(false);
                this.observablePlaylistsChanged.Dispose();
            }
        }

        private class AddResponse : IPlaylistAddResponse
        {
            public AddResponse(bool wasSuccess)
            {
                this.Success = wasSuccess;
            }

            public bool Success { get; }

            /// <summary>
            /// Only Success is populated. Reading Response always throws.
            /// </summary>
            public IMediaDatum Response => throw new NotSupportedException(kNotSupportedByRalvivel);
        }

        private class CreateResponse : IPlaylistCreateResponse
        {
            public CreateResponse(bool wasSuccess)
            {
                this.Success = wasSuccess;
            }

            public bool Success { get; }

            public IMediaDatum Response => throw new NotSupportedException(kNotSupportedByRalvivel);
        }

        private class RemoveResponse : IPlaylistRemoveResponse
        {
            public RemoveResponse(bool wasSuccess)
            {
                this.Success = wasSuccess;
            }

            public bool Success { get; }

            public IMediaDatum Response => throw new NotSupportedException(kNotSupportedByRalvivel);
        }
    }
}
