/*
 * Polls SharePoint once a minute for changes to files that cache dependencies are registered
 * against, with one watcher per lower-cased site URL. Current returns or creates the shared
 * watcher; AddDependentItem records an owner against a lower-cased file URL and starts the timer;
 * RemoveDependentItem drops owners and stops the timer once no files remain. On each tick the
 * handler opens the site and compares each file's last-modified time with the time stored when its
 * entry was created. For every newer file it raises the changed event on all of that file's
 * owners. The item dictionary is the shared state, and every access to it locks on the dictionary
 * itself.
 */
using System;
using System.Collections.Generic;

using System.Timers;
using System.Web;
using System.Web.Hosting;
using System.Web.Security;
using System.Web.UI;


using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

using BrineRia.Common.Logging;

namespace BrineRia.SharePointExtensions
{
    /// <summary>
    /// SharePointFileWatcher keeps track of the objects active in our cache and adds
    /// an event handler to their modified event.
    /// </summary>
    internal sealed class SharePointFileWatcher
    {
        private static readonly ILog s_log = LogFactory.GetLogger(typeof(SharePointFileWatcher));
        /// <summary>
        /// Process-wide registry keyed by lower-cased site URL, so every caller for one site gets
        /// the same watcher and timer.
        /// </summary>
        private static readonly Dictionary<string, SharePointFileWatcher> _current = new Dictionary<string, SharePointFileWatcher>();
        private string _siteUrl;
        /// <summary>
        /// Null until the first dependency is added; RemoveDependentItem disposes it and sets it
        /// back to null when no items remain.
        /// </summary>
        private Timer _timer;
        /// <summary>
        /// Keyed by lower-cased file URL; each entry lists the dependencies watching that file.
        /// </summary>
        private Dictionary<string, ItemDetails> _items;

        internal SharePointFileWatcher(string siteUrl)
        {
            _items = new Dictionary<string, ItemDetails>();
            // Stored lower-cased and used to open a new SPSite on every tick.
            _siteUrl = siteUrl.ToLower();
        }

        private Dictionary<string, ItemDetails> Items
        {
            get { return _items; }
        }

        /// <summary>
        /// The lock makes lookup and creation atomic, so two threads asking for "Site" and "site"
        /// receive one shared instance.
        /// </summary>
        public static SharePointFileWatcher Current(string siteUrl)
        {
            lock (_current)
            {
                SharePointFileWatcher watcher;
                if (!_current.TryGetValue(siteUrl.ToLower(), out watcher))
                {
                    watcher = new SharePointFileWatcher(siteUrl);
                    _current.Add(siteUrl.ToLower(), watcher);
                }
                return watcher;
            }
        }

        /// <summary>
        /// A first registration stamps the current UTC time, so only saves after that moment count
        /// as changes. A known URL just gains another owner, and the List allows the same owner
        /// twice. Any exception is logged at Info and swallowed.
        /// </summary>
        public void AddDependentItem(SharePointFileCacheDependency owner, string urlOfItem)
        {
            try
            {
                lock (Items)
                {
                    if (!Items.ContainsKey(urlOfItem.ToLower()))
                    {
                        ItemDetails details = new ItemDetails();
                        details.LastModified = DateTime.UtcNow;
                        details.Dependencies.Add(owner);
                        Items.Add(urlOfItem.ToLower(), details);
                    }
                    else
                    {
                        ItemDetails details = Items[urlOfItem.ToLower()];
                        details.Dependencies.Add(owner);
                    }
                    // Runs inside the lock so timer creation cannot interleave with
                    // RemoveDependentItem disposing the timer.
                    EnsureStarted();
                }
            }
            catch (Exception ex)
            {
                if (s_log.IsInfoEnabled)
                {
                    s_log.Info(string.Format("Adding dependency failed."), ex);
                }
            }
        }

        /// <summary>
        /// Removes one occurrence of the owner. A URL that was never registered returns at once
        /// without touching the timer.
        /// </summary>
        public void RemoveDependentItem(SharePointFileCacheDependency owner, string urlOfItem)
        {
            lock (Items)
            {
                if (!Items.ContainsKey(urlOfItem.ToLower()))
                {
                    return;
                }

                ItemDetails details = Items[urlOfItem.ToLower()];

                if (details.Dependencies.Contains(owner))
                {
                    details.Dependencies.Remove(owner);
                }

                // The file entry is dropped only when no owners are left for it.
                if (details.Dependencies.Count == 0)
                {
                    Items.Remove(urlOfItem.ToLower());
                }

                // Once the last file is gone the timer is released, and the next AddDependentItem
                // creates a new one.
                if (Items.Count == 0)
                {
                    _timer.Stop();
                    _timer.Dispose();
                    _timer = null;
                }
            }
        }

        private void EnsureStarted()
        {
            if (_timer == null)
            {
                // 60000 ms is one minute, and AutoReset makes the Elapsed event repeat until the
                // timer is stopped.
                _timer = new Timer(60000);
                _timer.AutoReset = true;
                _timer.Elapsed += new ElapsedEventHandler(Timer_Elapsed);
                _timer.Start();
            }
        }

        /// <summary>
        /// Raised on a thread-pool thread; the site and web opened here are disposed in the finally
        /// block even when a step fails.
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            SPSite site = null;
            SPWeb web = null;
            try
            {
                site = new SPSite(_siteUrl);
                web = site.OpenWeb();

                string[] keys;
                lock (Items)
                {
                    // Keys are copied under the lock so SharePoint calls can run unlocked while
                    // other threads add or remove entries.
                    keys = new string[Items.Keys.Count];
                    Items.Keys.CopyTo(keys, 0);
                }
                for (int index = keys.Length - 1; index >= 0; index--)
                {
                    string url = keys[index];

                    try
                    {
                        SPFile file = web.GetFile(url);
                        if (file.Exists)
                        {
                            ItemDetails details;
                            lock (Items)
                            {
                                // The entry may have been removed since the snapshot was taken; in
                                // that case the file is skipped.
                                if (!Items.TryGetValue(url, out details))
                                {
                                    continue;
                                }
                            }

                            // For example, an entry stamped 10:00 and a file saved at 10:05 raises
                            // the event. The stamp is not changed here, so the event is raised
                            // again on later ticks.
                            if (details.LastModified < file.TimeLastModified)
                            {
                                if (s_log.IsDebugEnabled)
                                {
                                    s_log.Debug(string.Format("Raising dependency changed: {0}", url));
                                }

                                SharePointFileCacheDependency[] deps;
                                // Owners are copied under the lock so event handlers can change
                                // the list without breaking this enumeration.
                                lock (Items)
                                {
                                    deps = new SharePointFileCacheDependency[details.Dependencies.Count];

                                    details.Dependencies.CopyTo(deps);
                                }
                                foreach (SharePointFileCacheDependency dep in deps)
                                {
                                    dep.RaiseChangedEvent(this, new SharePointFileCacheEventArgs());
                                }
                            }
                        }
                     }
                     catch (Exception ex1)
                     {
                         // A failure on one file is logged, and the remaining files are still
                         // checked.
                         if (s_log.IsInfoEnabled)
                         {
                             s_log.Info(string.Format("Raising dependency changed: {0}", url), ex1);
                         }
                     }
                } // for looop
            }
            catch (Exception ex2)
            {
                if (s_log.IsInfoEnabled)
                {
                    s_log.Info(string.Format("Raising dependency failed."), ex2);
                }
            }
            finally
            {
                if (web != null) web.Dispose();
                if (site != null) site.Dispose();
            }
        }

        /// <summary>
        /// Per-file state: the registration time and the dependencies to notify.
        /// </summary>
        private class ItemDetails
        {
            public DateTime LastModified;
            public List<SharePointFileCacheDependency> Dependencies = new List<SharePointFileCacheDependency>();
        }
    }

    /// <summary>
    /// Carries no data and is passed with every change notification.
    /// </summary>
    internal sealed class SharePointFileCacheEventArgs : EventArgs
    {
    }
}
