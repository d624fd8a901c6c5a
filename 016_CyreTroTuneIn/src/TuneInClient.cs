/*
 * Builds GET and POST requests for the service's .ashx endpoints, sends them through the shared
 * TuneInSession, and turns the replies into snapshots, described objects or success flags. Most
 * browse and search calls pass a request factory to a private snapshot builder. The builder runs
 * ExecuteRequest and returns the caller's existing snapshot on a 304 Not Modified reply. Otherwise
 * it deserializes each item against this client and wraps the list in a ListSnapshot. Every
 * request carries the client-owned cancellation token, which the snapshot builders link with the
 * caller's token, so Dispose cancels outstanding requests before disposing the session.
 */
using CyreTro.MediaEndpoint.Support;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
namespace CyreTro.TuneIn
{
	/// <summary>
	/// Owns the cancellation source and, through Dispose, the session passed in, so one session
	/// should not be shared by clients that are disposed independently.
	/// </summary>
	public class TuneInClient : IDisposable
	{
		public const string kHomeBest = "kHomeBest";
		/// <summary>
		/// Key given to the extra "Trending on TuneIn" entry that GetHomeSnapshot appends to the
		/// home listing.
		/// </summary>
		public const string kHomePopular = "kHomePopular";
		private readonly TuneInSession iTuneInSession;
		/// <summary>
		/// Created per client and cancelled in Dispose; every request token is derived from it, so
		/// disposal stops all requests still in flight.
		/// </summary>
		private readonly CancellationTokenSource iCancellationTokenSource;
		private readonly TuneInSessionOptions iOptions;
		public const string kTuneInCodec = "tunein.com";
		public TuneInClient(TuneInSession aTuneInSession, TuneInSessionOptions aOptions)
		{
			iTuneInSession = aTuneInSession;
			iOptions = aOptions;
			iCancellationTokenSource = new CancellationTokenSource();
		}
		public bool IsAuthenticated
		{
			get
			{
				return iTuneInSession.IsAuthenticated;
			}
		}
		internal CancellationToken CancellationToken
		{
			get
			{
				return iCancellationTokenSource.Token;
			}
		}
		public string Username
		{
			get
			{
				return iTuneInSession.Username;
			}
			set
			{
				iTuneInSession.Username = value;
			}
		}

		/// <summary>
		/// Write-only; the value is stored on the session and is not readable back through this
		/// client.
		/// </summary>
		public string Password
		{
			set
			{
				iTuneInSession.Password = value;
			}
		}

		public Task<ISnapshot<IBody>> BrowseIntoBody(string uri, CancellationToken cancellationToken)
		{
			return GetSnapshot<Body, IBody>(
					() =>
					{
						string strippedLink = uri.Remove(0, iOptions.BaseUri.Length);
						return RestRequest.Get()
							.WithUrl(strippedLink);
					},
					aItem => aItem,
					null,
					cancellationToken);
		}
		public Task<ISnapshot<IChild>> BrowseIntoChild(string uri, CancellationToken cancellationToken)
		{
			return GetSnapshot<Child, IChild>(
						() =>
						{
							// Same prefix stripping as BrowseIntoBody, but the items are
							// deserialized as Child rather than Body.
							string strippedLink = uri.Remove(0, iOptions.BaseUri.Length);
							return RestRequest.Get()
								.WithUrl(strippedLink);
						},
						aItem => aItem,
						null,
						cancellationToken);
		}
		public Task<ISnapshot<IChild>> BrowseWithKey(string link, string key, CancellationToken cancellationToken)
		{
			// Unlike the other browse calls, this returns only the children of the one entry in
			// the reply whose Key or Text equals key.
			return GetSnapshotWithKey(aItem => aItem, null, cancellationToken, link, key);
		}
		public Task<IRadioRoot> DescribeRadio(string id, CancellationToken cancellationToken)
		{
			IRestRequest request =
				RestRequest.Get()
					.WithUrl("Describe.ashx")
					.AddQueryString("id", id);
			// The request is linked only to the client's own token; the caller's token governs
			// just the continuation, which NotOnCanceled skips if the request was cancelled.
			return ExecuteRequest<RadioRoot>(request, CancellationToken)
					.ContinueWith(
						aTask =>
						{
							// If the request faulted, reading Result rethrows its
							// AggregateException, so the returned task faults instead of yielding
							// a partial object.
							RadioRoot p = aTask.Result.Data;
							p.Deserialize(this);
							return (IRadioRoot)p;
						},
						cancellationToken,
						TaskContinuationOptions.NotOnCanceled,
						TaskScheduler.Default);
		}
		public Task<IProgramRoot> DescribeProgram(string id, CancellationToken cancellationToken)
		{
			IRestRequest request =
				RestRequest.Get()
					.WithUrl("Describe.ashx")
					.AddQueryString("id", id);
			// Same endpoint and query as DescribeRadio; only the type the reply is read into, and
			// the interface returned, differ.
			return ExecuteRequest<ProgramRoot>(request, CancellationToken)
					.ContinueWith(
						aTask =>
						{
							ProgramRoot p = aTask.Result.Data;
							p.Deserialize(this);
							return (IProgramRoot)p;
						},
						cancellationToken,
						TaskContinuationOptions.NotOnCanceled,
						TaskScheduler.Default);
		}
		public Task<ISnapshot<IBody>> BrowseHome(CancellationToken cancellationToken)
		{
			// Goes through GetHomeSnapshot so the fixed "Trending" entry is added to the top-level
			// list.
			return GetHomeSnapshot(
					()
						=> RestRequest.Get()
							.WithUrl("Browse.ashx"),
					aItem => aItem,
					null,
					cancellationToken);
		}
		public Task<ISnapshot<IBody>> BrowseById(string id, CancellationToken cancellationToken)
		{
			return BrowseById(id, null, cancellationToken);
		}

		/// <summary>
		/// Passing a previous snapshot lets a 304 Not Modified reply reuse it instead of producing
		/// a new list.
		/// </summary>
		public Task<ISnapshot<IBody>> BrowseById(string id, ISnapshot<IBody> existingSnapshot, CancellationToken cancellationToken)
		{
			return GetSnapshot<Body, IBody>(
					()
						=> RestRequest.Get()
							.WithUrl("Browse.ashx")
							.AddQueryString("id", id),
					aItem => aItem,
					existingSnapshot,
					cancellationToken);
		}

		public Task<ISnapshot<IBody>> BrowseByIdWithFilter(string id, string filter, CancellationToken cancellationToken)
		{
			// Sends both the filter and the id as query parameters on the same Browse.ashx call.
			return GetSnapshot<Body, IBody>(
					() => RestRequest.Get()
							.WithUrl("Browse.ashx")
							.AddQueryString("filter", filter)
							.AddQueryString("id", id),
					aItem => aItem,
					null,
					cancellationToken);
		}

		public Task<ISnapshot<ISchedule>> GetRadioSchedule(string stationId, CancellationToken cancellationToken)
		{
			return GetRadioSchedule(stationId, null, cancellationToken);
		}

		public Task<ISnapshot<ISchedule>> GetRadioSchedule(string stationId, ISnapshot<ISchedule> exisitingSnapshot, CancellationToken cancellationToken)
		{
			// The "c" parameter set to "schedule" selects schedule items for the station, read as
			// Schedule and exposed as ISchedule.
			return GetSnapshot<Schedule, ISchedule>(
						() => 
							RestRequest.Get()
								.WithUrl("Browse.ashx")
								.AddQueryString("c", "schedule")
								.AddQueryString("id", stationId),
						aItem => aItem,
						exisitingSnapshot,
						cancellationToken);
		}

		public Task<ISnapshot<ITopic>> GetProgramTopics(string stationId, CancellationToken cancellationToken)
		{
			return GetProgramTopics(stationId, null, cancellationToken);
		}
		public Task<ISnapshot<ITopic>> GetProgramTopics(string stationId, ISnapshot<ITopic> exisitingSnapshot, CancellationToken cancellationToken)
		{
			// The "c" parameter set to "topics" selects the program's topics, read as Topic.
			return GetSnapshot<Topic, ITopic>(
						() =>
								RestRequest.Get()
									.WithUrl("Browse.ashx")
									.AddQueryString("c", "topics")
									.AddQueryString("id", stationId),
						aItem => aItem,
						exisitingSnapshot,
						cancellationToken);
		}
		public Task<ISnapshot<IBody>> SearchStations(string query, CancellationToken cancellationToken)
		{
			return SearchStations(query , null, cancellationToken);
		}
		public Task<ISnapshot<IBody>> SearchStations(string query, ISnapshot<IBody> exisitingSnapshot, CancellationToken cancellationToken)
		{
			// Raw station results may come back grouped under headings; CleanSearchSnapshot
			// flattens the "stations" group into its children.
			Task<ISnapshot<IBody>> task = GetSearchSnapshot(
						() => RestRequest.Get()
							.WithUrl("Search.ashx")
							.AddQueryString("query", query)
							.AddQueryString("types", "station"),
					aItem => aItem,
					exisitingSnapshot,
					cancellationToken);
			return CleanSearchSnapshot(task, cancellationToken, "stations");
		}
		public Task<ISnapshot<IBody>> SearchShows(string query , CancellationToken cancellationToken)
		{
			return SearchShows(query, null, cancellationToken);
		}
		public Task<ISnapshot<IBody>> SearchShows(string query, ISnapshot<IBody> exisitingSnapshot, CancellationToken cancellationToken)
		{
			// Same as SearchStations with types set to show, and the "shows" heading is the one
			// unwrapped.
			Task<ISnapshot<IBody>> task = GetSearchSnapshot(
						() => RestRequest.Get()
							.WithUrl("Search.ashx")
							.AddQueryString("query", query)
							.AddQueryString("types", "show"),
					aItem => aItem,
					exisitingSnapshot,
					cancellationToken);
			return CleanSearchSnapshot(task, cancellationToken, "shows");
		}
		public Task<ISnapshot<IBody>> SearchByArtist(string query, CancellationToken cancellationToken)
		{
			return SearchByArtist(query, null, cancellationToken);
		}
		public Task<ISnapshot<IBody>> SearchByArtist(string query, ISnapshot<IBody> exisitingSnapshot, CancellationToken cancellationToken)
		{
			// Adds "c" set to "artist". Its result is not passed through CleanSearchSnapshot, so
			// any heading entries are returned as they are.
			return GetSearchSnapshot(
						() => RestRequest.Get()
							.WithUrl("Search.ashx")
							.AddQueryString("query", query)
							.AddQueryString("c", "artist")
							.AddQueryString("types", "station"),
					aItem => aItem,
					exisitingSnapshot,
					cancellationToken);
		}
		/// <summary>
		/// Sends the password as a query parameter on a POST to Account.ashx with "c" set to
		/// "auth".
		/// </summary>
		public Task<bool> VerifyCredentials(string password)
		{
			IRestRequest request =
				RestRequest.Post()
					.WithUrl("Account.ashx")
					.AddQueryString("c", "auth")
					.AddQueryString("password", password);

			// The !IsFaulted check short-circuits, so a failed request yields false rather than a
			// faulted task; a cancelled request cancels the result through NotOnCanceled.
			return iTuneInSession.Execute<Response>(request, CancellationToken)
				.ContinueWith(task => 
						!task.IsFaulted && task.Result.Data.Head.Status == 200,
						CancellationToken,
						TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled,
						TaskScheduler.Default);
		}

		public Task<ISnapshot<IFolder>> UserFolders(CancellationToken cancellationToken)
		{
			return UserFolders(null, cancellationToken);
		}
		
		public Task<ISnapshot<IFolder>> UserFolders(ISnapshot<IFolder> existingSnapshot, CancellationToken cancellationToken)
		{
			return GetSnapshot<Folder, IFolder>(
						()
							=> RestRequest.Get()
								.WithUrl("Preset.ashx")
								.AddQueryString("c", "listFolders"),
						aItem => aItem,
						existingSnapshot,
						cancellationToken);
		}

		public Task<bool> AddUserPreset(string id, CancellationToken cancellationToken)
		{
			// Folder.Empty as the folder id means no folderId parameter is sent, leaving placement
			// to the service.
			return AddUserPreset(Folder.Empty, id, cancellationToken);
		}

		public Task<bool> AddUserPreset(string folderId, string id, CancellationToken cancellationToken)
		{
			IRestRequest request =
				RestRequest.Get()
					.WithUrl("Preset.ashx")
					.AddQueryString("c", "add")
					.AddQueryString("id", id);
			// The cast works on the same request object, so the extra parameter is added to the
			// request that is executed below.
			if (folderId != Folder.Empty)
			{
				((IRestRequestBuilder)request)
					.AddQueryString("folderId", folderId);
			}

			// The true argument marks the call as needing the password, as do all the preset and
			// folder edits below.
			return ExecuteRequest<Response>(request, CancellationToken, true)
					.ContinueWith(aTask =>
					{
						Response r = aTask.Result.Data;
						// Success needs a non-null response and head, and a head status of exactly
						// 200; anything else gives false.
						return r != null && r.Head != null && r.Head.Status == 200;
					},
					cancellationToken,
					TaskContinuationOptions.NotOnCanceled,
					TaskScheduler.Default);
		}

		public Task<bool> RemoveUserPreset(string id, CancellationToken cancellationToken)
		{
			IRestRequest request =
				RestRequest.Get()
					.WithUrl("Preset.ashx")
					.AddQueryString("c", "remove")
					.AddQueryString("id", id);

			return ExecuteRequest<Response>(request, CancellationToken, true)
					.ContinueWith(aTask =>
					{
						Response r = aTask.Result.Data;
						return r != null && r.Head != null && r.Head.Status == 200;
					},
					cancellationToken,
					TaskContinuationOptions.NotOnCanceled,
					TaskScheduler.Default);
		}

		/// <summary>
		/// Succeeds only when the first body entry's text is exactly "Folder added"; an empty body
		/// makes Body[0] throw, which faults the task.
		/// </summary>
		public Task<bool> AddFolder(string name , CancellationToken cancellationToken)
		{
			IRestRequest request =
				RestRequest.Get()
					.WithUrl("Preset.ashx")
					.AddQueryString("c", "addFolder")
					.AddQueryString("name", name);
			return ExecuteRequest<Response>(request, CancellationToken, true)
					.ContinueWith(aTask =>aTask.Result.Data.Body[0].Text == "Folder added",
						cancellationToken,
						TaskContinuationOptions.NotOnCanceled,
						TaskScheduler.Default);
		}

		public Task<bool> RemoveFolder(string folderId, CancellationToken cancellationToken)
		{
			IRestRequest request =
				RestRequest.Get()
					.WithUrl("Preset.ashx")
					.AddQueryString("c", "removeFolder")
					.AddQueryString("folderId", folderId);
			// Success is taken as an empty body; any returned entry counts as failure.
			return ExecuteRequest<Response>(request, CancellationToken, true)
					.ContinueWith(aTask =>aTask.Result.Data.Body.Count == 0,
						cancellationToken,
						TaskContinuationOptions.NotOnCanceled,
						TaskScheduler.Default);
		}

		public Task<bool> RenameFolder(string folderId, string newName, CancellationToken cancellationToken)
		{
			IRestRequest request =
				RestRequest.Get()
					.WithUrl("Preset.ashx")
					.AddQueryString("c", "renameFolder")
					.AddQueryString("folderId", folderId)
					.AddQueryString("name", newName);
			// Like RemoveFolder, an empty body counts as a successful rename.
			return ExecuteRequest<Response>(request, CancellationToken, true)
					.ContinueWith(aTask =>aTask.Result.Data.Body.Count == 0,
						cancellationToken,
						TaskContinuationOptions.NotOnCanceled,
						TaskScheduler.Default);
		}

		/// <summary>
		/// Shared builder for most browse calls. TSource is the concrete type the reply is
		/// deserialized into, and aCastFn maps each item to the interface the snapshot exposes.
		/// </summary>
		private Task<ISnapshot<TDest>> GetSnapshot<TSource, TDest>(Func<IRestRequest> aRequestFn, Func<TSource, TDest> aCastFn, ISnapshot<TDest> aExistingSnapshot, CancellationToken aCancellationToken) where TSource : IDeserializable<TuneInClient>
		{
			IRestRequest request = aRequestFn();

			// OnlyOnRanToCompletion below means a faulted or cancelled request cancels the
			// returned task instead of running this continuation.
			return ExecuteRequest<ExactResponse<TSource>>(request, aCancellationToken)
					.ContinueWith(aTask =>
					{
						if (aTask.Result.StatusCode == HttpStatusCode.NotModified)
						{
							// A 304 reply returns the snapshot passed in, which is null when the
							// caller had none.
							return aExistingSnapshot;
						}
						List<TSource> items = aTask.Result.Data.Body;
						List<TSource> cleanList = new List<TSource>();
						foreach (TSource item in items)
						{
							// Every item is deserialized before filtering, so the IsValid check
							// below sees the filled-in object.
							item.Deserialize(this);
							// Only IBody results are filtered: an item with a null Id is always
							// kept, and one with an Id is kept only if IsValid returns true. All
							// other item types pass through unchanged.
							if (typeof(TDest) == typeof(IBody))
							{
								IBody casted = (IBody)item;
								if (casted.Id != null)
								{
									if (casted.IsValid())
									{
										cleanList.Add(item);
									}
								}
								else
								{
									cleanList.Add(item);
								}
							}
							else
								cleanList.Add(item);
						}
						return (ISnapshot<TDest>)new ListSnapshot<TSource, TDest>(cleanList, aCastFn);
					},
					aCancellationToken, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
		}

		private Task<ISnapshot<IBody>> GetHomeSnapshot(Func<IRestRequest> aRequestFn, Func<Body, IBody> aCastFn, ISnapshot<IBody> aExistingSnapshot, CancellationToken aCancellationToken)
		{
			IRestRequest request = aRequestFn();

			return ExecuteRequest<ExactResponse<Body>>(request, aCancellationToken)
					.ContinueWith(aTask =>
					{
						if (aTask.Result.StatusCode == HttpStatusCode.NotModified)
						{
							return aExistingSnapshot;
						}
						List<Body> items = aTask.Result.Data.Body;
						// Appends a hard-coded entry to the end of the reply's own list before
						// deserialization, so it is deserialized and wrapped like the server's
						// items.
						items.Add(new Body() { Text = "Trending on TuneIn", Key = kHomePopular, Link = "http://opml.radiotime.com/Browse.ashx?c=popular", Type = "outline" });
						foreach (Body item in items)
						{
							item.Deserialize(this);
						}
						
						return (ISnapshot<IBody>)new ListSnapshot<Body, IBody>(items, aCastFn);
					},
					aCancellationToken, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
		}
		private Task<ISnapshot<IBody>> GetSearchSnapshot(Func<IRestRequest> aRequestFn, Func<Body, IBody> aCastFn, ISnapshot<IBody> aExistingSnapshot, CancellationToken aCancellationToken)
		{
			IRestRequest request = aRequestFn();

			return ExecuteRequest<ExactResponse<Body>>(request, aCancellationToken)
					.ContinueWith(aTask =>
					{
						if (aTask.Result.StatusCode == HttpStatusCode.NotModified)
						{
							return aExistingSnapshot;
						}
						List<Body> items = aTask.Result.Data.Body;
						List<Body> cleanList = new List<Body>();
						foreach (Body item in items)
						{
							// Rejected results are skipped before Deserialize, so only kept items
							// are tied to this client.
							if (!item.IsInvalidSearchResult())
							{
								item.Deserialize(this);
								cleanList.Add(item);
							}
						}
						return (ISnapshot<IBody>)new ListSnapshot<Body, IBody>(cleanList, aCastFn);
					},
					aCancellationToken, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
		}
		
		private Task<ISnapshot<IChild>> GetSnapshotWithKey(Func<Child, IChild> aCastFn, ISnapshot<IChild> aExistingSnapshot, CancellationToken aCancellationToken, string aLink, string aKey)
		{
			// Strips the base prefix exactly as BrowseIntoBody does, with the same requirement
			// that aLink starts with it.
			string strippedLink = aLink.Remove(0, iOptions.BaseUri.Length);
			IRestRequest request = RestRequest.Get()
							.WithUrl(strippedLink);
			return ExecuteRequest<ExactResponse<Body>>(request, aCancellationToken)
					.ContinueWith(aTask =>
					{
						if (aTask.Result.StatusCode == HttpStatusCode.NotModified)
						{
							return aExistingSnapshot;
						}
						foreach (Body body in aTask.Result.Data.Body)
						{
							IBody childBody = body;
							// Matches on either Key or Text. The first match wins, and only that
							// body is deserialized before its Children list is wrapped.
							if (childBody.Key == aKey || childBody.Text == aKey)
							{
								body.Deserialize(this);
								return (ISnapshot<IChild>)new ListSnapshot<Child, IChild>(childBody.Children, aCastFn);
							}
						}
						// No matching entry gives an empty snapshot rather than null.
						return (ISnapshot<IChild>)new ListSnapshot<Child, IChild>(new List<Child>(), aCastFn);
					},
					aCancellationToken, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
		}
		private Task<IRestResponse<T>> ExecuteRequest<T>(IRestRequest request, CancellationToken aCancellationToken, bool aPasswordRequired = false) where T : new()
		{
			// The linked source cancels when either the client is disposed or the caller's token
			// fires, so both can stop the request.
			CancellationTokenSource linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(iCancellationTokenSource.Token, aCancellationToken);
			return iTuneInSession.Execute<T>(request, linkedTokenSource.Token, aPasswordRequired);
		}
		private Task<IRestResponse> ExecuteRequest(IRestRequest request, CancellationToken aCancellationToken, bool aPasswordRequired = false)
		{
			CancellationTokenSource linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(iCancellationTokenSource.Token, aCancellationToken);
			return iTuneInSession.Execute(request, linkedTokenSource.Token, aPasswordRequired);
		}

		/// <summary>
		/// Wraps a search snapshot task in a TaskCompletionSource so the result can be replaced by
		/// one heading group's children when the reply is grouped.
		/// </summary>
		private Task<ISnapshot<IBody>> CleanSearchSnapshot(Task<ISnapshot<IBody>> aSnapshotTask, CancellationToken aCancellationToken, string aSearch)
		{
			TaskCompletionSource<ISnapshot<IBody>> tcs = new TaskCompletionSource<ISnapshot<IBody>>();
			// Lower-case heading texts; if any item in the first fragment has one of these as its
			// text, the reply is treated as grouped.
			string[] strings = new string[] { "local stations", "shows", "stations", "all stations", "by genre" };
			ISnapshot<IBody> snapshot = null;
			// A faulted or cancelled search (a failed request cancels it) faults or cancels the
			// returned task.
			aSnapshotTask.ContinueWith(task =>
			{
				if (task.IsFaulted)
				{
					tcs.SetException(task.Exception.GetBaseException());
					return;
				}
				if (task.IsCanceled)
				{
					tcs.SetCanceled();
					return;
				}
				// A 304 with no existing snapshot gives no snapshot; it becomes an empty list.
				if (task.Result == null)
				{
					tcs.SetResult(new ListSnapshot<IBody>(new IBody[0]));
					return;
				}
				// Reads a fragment from the start of the snapshot with 0 and 5 as arguments. Its
				// third callback reports a modified snapshot as SnapshotModifiedException, and
				// errors are passed through to the returned task.
				task.Result.Read(0, 5,
					aCancellationToken,
					aFragment =>
					{
						bool history = false;
						foreach (IBody body in aFragment.Data)
						{
							foreach (string s in strings)
							{
								// Compares case-insensitively through ToLower, so "Stations" and
								// "stations" both mark the fragment as grouped.
								history |= (body.Text.ToLower() == s);
							}
						}
						if (history)
						{
							IBody b;
							try
							{
								// For station searches, either a "stations" or an "all stations"
								// heading is accepted as the group to unwrap.
								if(aSearch == "stations")
									b = aFragment.Data.Single(bo => bo.Text.ToLower() == aSearch || bo.Text.ToLower() == "all stations");
								else
									b = aFragment.Data.Single(bo => bo.Text.ToLower() == aSearch);
							}
							catch
							{
								// Single throws when no heading, or more than one, matches; both
								// cases fall back to an empty group, giving an empty result.
								b = new Body { Children = new List<Child>() };
							}
							// Converts the chosen heading's Child items into an IBody snapshot, so
							// callers get the group's entries instead of the heading.
							snapshot = b.Children.ChildToBody();
						}
						else
						{
							// An ungrouped reply is returned as the original snapshot, unchanged.
							snapshot = task.Result;
						}
							
						// A null snapshot becomes an empty list so callers always get a non-null
						// result.
						if(snapshot != null)
							tcs.SetResult(snapshot);
						else
							tcs.SetResult(new ListSnapshot<IBody>(new IBody[0]));
					},
					ex => tcs.SetException(ex),
					() => tcs.SetException(new SnapshotModifiedException()));
			}, CancellationToken.None,
						TaskContinuationOptions.None,
						TaskScheduler.Default);
			return tcs.Task;
		}
		#region IDisposable
		public void Dispose()
		{
			Dispose(true);
			// Dispose(true) already releases everything, so finalization is suppressed.
			GC.SuppressFinalize(this);
		}

		[SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "Reviewed.")]
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Cancelling first signals every in-flight request through its linked token before
				// the session it runs on is disposed.
				iCancellationTokenSource.Cancel();
				iTuneInSession.Dispose();
			}
		}
		#endregion
	}
}
