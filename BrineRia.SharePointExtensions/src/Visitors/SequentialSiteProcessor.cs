/*
 * Combines several ISiteProcessor instances into one that runs them, in the order they were added,
 * against the same site.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using BrineRia.Common.Logging;
using BrineRia.SharePointExtensions;

namespace BrineRia.SharePointExtensions.Visitors
{
	/// <summary>
	/// Sequencing site processor class.
	/// </summary>
	public sealed class SequentialSiteProcessor : ISiteProcessor, IDisposable {

        /// <summary>
        /// Processors are kept in insertion order; a processor added twice runs twice.
        /// </summary>
        readonly List<ISiteProcessor> processors;

        ILog log;
		bool haltOnError;

		public SequentialSiteProcessor() {
            processors = new List<ISiteProcessor>();
		}

		public SequentialSiteProcessor(ILog log) : this() {
			this.log = log;
		}

		public bool HaltOnError {
			get { return haltOnError; }
			set { haltOnError = value; }
		}

        public void Add(ISiteProcessor processor) {
            processors.Add(processor);
        }

        public void AddRange(IEnumerable<ISiteProcessor> collection) {
            processors.AddRange(collection);
        }

		/// <summary>
		/// Returns the sum of the processors' results. For example, results 3 and 2 around a
		/// processor that throws give 5 when HaltOnError is false. With HaltOnError true, the first
		/// exception is rethrown after logging and later processors are skipped. Failures are
		/// logged only when the ILog constructor was used.
		/// </summary>
		public int Process(SPSite site) {
            int sum = 0;
            foreach (ISiteProcessor processor in processors) {
                try {
                    sum += processor.Process(site);
                } catch (Exception ex) {
                    if (log != null && log.IsErrorEnabled)
                        log.Error(string.Format("Failed to process site {0}", site.Url), ex);
                    if(haltOnError)
                        throw;
                }
            }
            return sum;
		}

        /// <summary>
        /// Disposes only the processors that implement IDisposable; the sites passed to Process are
        /// not touched.
        /// </summary>
        public void Dispose() {
            if (processors != null) {
                foreach (ISiteProcessor processor in processors) {
                    if (processor is IDisposable)
                        ((IDisposable) processor).Dispose();
                }
            }
        }
    }
}
