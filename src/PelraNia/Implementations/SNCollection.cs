/*
 * Serves as the base for server-backed lists. It holds the items and publishes each add or remove
 * as an (item, true/false) pair. A refresh fetches the subclass's URL with its parameters and
 * hands the JSON body to the subclass's merge, which calls Add and Remove. Add, Remove and Observe
 * share one lock. UpdateAsync folds overlapping refreshes into one running task.
 */
using PelraNia.Interfaces;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using PelraNia.Implementations;

namespace PelraNia.Implementations
{
    public abstract class SNCollection<T> : ISNCollection<T>
    {
        protected readonly List<T> _collection = new List<T>();
        readonly Subject<Tuple<T, bool>> _subject = new Subject<Tuple<T, bool>>();
        readonly object _sync = new object();

        /// <summary>
        /// Static fields of a generic class exist once per closed type, so each item type gets its
        /// own scheduler and factory.
        /// </summary>
        private static readonly System.Threading.Tasks.TaskScheduler scheduler = DefaultServices.Instance.NewTaskScheduler(2);
        protected static readonly System.Threading.Tasks.TaskFactory Factory = new TaskFactory(scheduler);
        protected readonly ISNRestApi rest;

        public int Count { get { return _collection.Count; } }

        public SNCollection(ISNRestApi rest, bool useForm = false)
        {
            this.rest = rest;
            this.useForm = useForm;
        }

        public void Add(T item)
        {
            lock (_sync)
            {
                _collection.Add(item);
                // The event is raised inside the lock, so observers run while it is held and see
                // changes in the same order as the list.
                _subject.OnNext(new Tuple<T, bool>(item, true));
            }
        }

        public void Remove(T item)
        {
            lock (_sync)
            {
                _collection.Remove(item);
                _subject.OnNext(new Tuple<T, bool>(item, false));
            }
        }

        public IObservable<Tuple<T, bool>> Observe()
        {
            return Observable.Create<Tuple<T, bool>>(observer =>
            {
                lock (_sync)
                {
                    // Replays the current items as adds, then live changes; replaying and
                    // subscribing under the lock keeps the snapshot consistent with later events.
                    foreach (var it in _collection)
                        observer.OnNext(new Tuple<T, bool>(it, true));
                    return _subject.Subscribe(observer);
                }
            });
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _collection.GetEnumerator();
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _collection.GetEnumerator();
        }

        bool useForm;

        protected abstract string GetUrl();
        protected abstract string[][] GetParams();
        protected abstract void MergeCollection(string json);

        /// <summary>
        /// Override point for subclasses; the merge runs after the awaited request, so a failed
        /// request leaves the list unchanged.
        /// </summary>
        protected virtual async Task UpdateCollectionAsync()
        {
            var url = this.GetUrl();
            var p = this.GetParams();

            var json = await rest.GetRequestAsync(url, p);
            MergeCollection(json);
        }

        Task current;

        public async Task UpdateAsync()
        {
            Task t = null;
            try
            {
                // A second caller arriving while a fetch runs gets the same task, so two
                // overlapping calls cause one GET and share its result or exception.
                lock (_sync)
                    t = current ?? (current = UpdateCollectionAsync());
                await t;
            }
            finally
            {
                // Clearing in finally lets the next call refetch, even after a failure; a caller
                // that finishes late clears only its own update, never a later one.
                lock (_sync)
                    if (current == t)
                        current = null;
            }
        }
    }
}
