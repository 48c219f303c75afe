/*
 * Picks which of several root URLs to run a request against and learns from the outcome. Each URL
 * holds a state ranked Good, Indeterminate, Checking, Bad; a caller gets the best-ranked URL, and
 * its consumer's success or failure marks that URL Good or Bad for later callers. All reads and
 * writes of the state map happen under one lock, so concurrent downloads share one ranking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using zaldeRia.Setup.Diagnostic;

namespace zaldeRia.Setup.Web
{
    public class BestRootUrlService : IBestRootUrlService
    {
        private static readonly ISetupLogger _logger = SetupLoggerFactory.GetClassLogger("BestRootUrlService");
        private readonly Dictionary<string, RootUrlState> _rootUrlsStateMap;
        private readonly object _syncObject = new object();

        public BestRootUrlService(string[] installerRootUrls)
        {
            // Every URL starts Indeterminate; ToDictionary throws on a duplicate URL before the
            // empty check is reached.
            _rootUrlsStateMap = installerRootUrls.ToDictionary(url => url, _ => RootUrlState.Indeterminate);

            if (_rootUrlsStateMap.Count == 0)
            {
                throw new ArgumentException("installerRootUrls does not have any root url.");
            }
        }

        private string CurrentBestRootUrl
        {
            get
            {
                lock (_syncObject)
                {
                    // when no availble root url or all temporarily unavailable, mark all as indeterminate
                    if (_rootUrlsStateMap.Values.All(state => state == RootUrlState.Bad))
                    {
                        foreach (string rootUrl in _rootUrlsStateMap.Keys.ToArray())
                        {
                            Mark(rootUrl, RootUrlState.Indeterminate);
                        }
                    }

                    // OrderBy is stable, so among equal ranks the first URL in dictionary
                    // enumeration wins; e.g. {A: Bad, B: Checking, C: Indeterminate} yields C.
                    string availableRootUrl = _rootUrlsStateMap
                        .OrderBy(pair => GoodToBadOrder(pair.Value))
                        .FirstOrDefault()
                        .Key;

                    // we are trying to execute against the indeterminate state, meaning that we assume it works
                    // the state will be corrected depending on the execution result
                    // when the execution finishes and the state had been set to indeterminate, checking state

                    if (_rootUrlsStateMap[availableRootUrl] == RootUrlState.Indeterminate)
                    {
                        // Marking Checking drops this URL below any other Indeterminate ones, so a
                        // concurrent caller is steered to an untried URL while this one is in use.
                        // Mark re-enters the lock already held here, which Monitor allows.
                        Mark(availableRootUrl, RootUrlState.Checking);
                    }

                    return availableRootUrl;
                }
            }
        }

        public int RootUrlsCount
        {
            get
            {
                lock (_syncObject)
                {
                    return _rootUrlsStateMap.Count;
                }
            }
        }

        public Task ExecuteWithBestRootUrl(Func<string, Task> rootUrlConsumer)
        {
            string bestRootUrl = CurrentBestRootUrl;

            try
            {
                Task task = rootUrlConsumer(bestRootUrl);

                // Two continuations record the outcome when the task ends: faulted marks Bad,
                // anything else, including cancellation, marks Good. The caller gets the
                // consumer's own task, not the continuations.
                task.ContinueWith(_ => Mark(bestRootUrl, RootUrlState.Good), TaskContinuationOptions.NotOnFaulted);
                task.ContinueWith(_ => Mark(bestRootUrl, RootUrlState.Bad), TaskContinuationOptions.OnlyOnFaulted);

                return task;
            }
            catch (Exception)
            {
                // Reached only when the consumer throws before it returns a task.
                Mark(bestRootUrl, RootUrlState.Bad);

                throw;
            }
        }

        public T ExecuteWithBestRootUrl<T>(Func<string, T> rootUrlConsumer)
        {
            string bestRootUrl = CurrentBestRootUrl;

            try
            {
                T result = rootUrlConsumer(bestRootUrl);

                Mark(bestRootUrl, RootUrlState.Good);

                return result;
            }
            catch (Exception)
            {
                Mark(bestRootUrl, RootUrlState.Bad);

                throw;
            }
        }

        /// <summary>
        /// Ranks a state for sorting; a lower number is preferred.
        /// </summary>
        private static int GoodToBadOrder(RootUrlState state)
        {
            return state switch
            {
                RootUrlState.Good => 0,
                RootUrlState.Indeterminate => 1,
                RootUrlState.Checking => 2,
                RootUrlState.Bad => 3,
                _ => throw new ArgumentOutOfRangeException(nameof(state), state, null),
            };
        }
        
        private void Mark(string rootUrl, RootUrlState state)
        {
            lock (_syncObject)
            {
                // Rejecting unknown URLs keeps the map's key set fixed to the constructor's list.
                if (!_rootUrlsStateMap.Keys.Contains(rootUrl))
                {
                    throw new ArgumentOutOfRangeException(nameof(rootUrl));
                }

                var oldState = _rootUrlsStateMap[rootUrl];
                _rootUrlsStateMap[rootUrl] = state;

                // Logs only real transitions, so repeated Good marks after each success stay
                // quiet.
                if (oldState != state)
                {
                    _logger.Info($"{rootUrl} mark changed {oldState} -> {state}");
                }
            }
        }
    }
}
